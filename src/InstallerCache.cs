/*
 * Fetches the installer through MilelixDownloadPolicy.Follow and maps the final address to a cache
 * folder named by its hash. A cached copy is reused only when its record matches and a fresh copy
 * written to the destination hashes the same; otherwise the response body is saved and hashed.
 * Either way an InstallerAcquisition holds the file open. Once the package is validated, it calls
 * Store, which writes a .part file, checks it against the record, moves it into place, writes the
 * record last and prunes old folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace PrilaVia
{
    /// Fetches the installer, reusing a validated copy from the local installer cache when one matches.
    internal static class InstallerCache
    {
        /// <summary>
        /// The record holds three lines: the final address, the length in bytes and the lowercase
        /// hex SHA-256. ReadRecord rejects fewer lines or a length that does not parse.
        /// </summary>
        const string RecordName = "record.txt";
        /// <summary>
        /// Store keeps the three most recently written entry folders under root and deletes the
        /// rest.
        /// </summary>
        const int KeptEntries = 3;

        /// The folder that holds cached installers.
        internal static string DefaultRoot
        {
            get { return Path.Combine(MilelixDataFiles.DiagnosticFolder, "InstallerCache"); }
        }

        /// Puts the installer at destination, from the cache under root or downloaded from url.
        internal static InstallerAcquisition Acquire(string url, string destination, string root, InstallerHttpTransport transport, Action<int, string> progress, Action<string> log)
        {
            // Passes the transport's no-redirect opener, so that redirects are followed one hop at
            // a time by the download policy.
            return Acquire(url, destination, root, transport.OpenWithoutRedirect, progress, log);
        }

        /// The same, one HTTP hop at a time through open. Only addresses the download policy allows
        /// are requested; network faults stay WebException / IOException.
        internal static InstallerAcquisition Acquire(string url, string destination, string root, Func<string, InstallerHttpResponse> open, Action<int, string> progress, Action<string> log)
        {
            // Missing callbacks become no-ops, so Save and the logging below can call them without
            // null checks.
            progress = progress ?? delegate { };
            log = log ?? delegate { };
            using (InstallerHttpResponse response = MilelixDownloadPolicy.Follow(url, open))
            {
                // Any status other than 200 from the final address throws before anything is
                // written, for example a 404.
                if (response.Status != 200)
                    throw new WebException("دانلود فایل نصب انجام نشد: پاسخ HTTP " + response.Status + " از " + response.FinalAddress, WebExceptionStatus.ProtocolError);
                // The folder name is the first 8 bytes of the SHA-256 of the final address, as 16
                // hex characters. The file name comes from the address path.
                string entry = Path.Combine(root, Key(response.FinalAddress));
                string cachedFile = Path.Combine(entry, FileName(response.FinalAddress));
                InstallerDownloadRecord cached = ReadRecord(entry);
                // The same final address names the same release file; it is reused only when the
                // copy still has the length and SHA-256 recorded when it was validated.
                if (cached != null && cached.FinalAddress == response.FinalAddress && File.Exists(cachedFile)
                    && (response.ContentLength < 0 || response.ContentLength == cached.Length))
                {
                    // An unknown ContentLength (-1) does not block reuse. The cached file is
                    // copied to the destination and rehashed, so a copy altered since Store fails
                    // the check below.
                    InstallerDownloadRecord copied;
                    using (Stream source = File.OpenRead(cachedFile)) copied = Save(source, destination, cached.FinalAddress, cached.Length, progress);
                    if (copied.Length == cached.Length && copied.Sha256 == cached.Sha256)
                    {
                        log("Installer cache: validated copy reused from " + cachedFile);
                        return new InstallerAcquisition(destination, root, copied, true);
                    }
                    // The response body has not been read yet, so it can still be downloaded from
                    // this same response.
                    log("Installer cache: " + cachedFile + " no longer matches its record; downloading again");
                }
                if (response.Body == null) throw new IOException("پاسخ دانلود فایل نصب بدنه نداشت.");
                InstallerDownloadRecord record = Save(response.Body, destination, response.FinalAddress, response.ContentLength, progress);
                // When the server declared a length, a short body throws: for example, 900 bytes
                // received out of 1000. When the length is unknown, only an empty file is rejected
                // below.
                if (response.ContentLength >= 0 && record.Length != response.ContentLength)
                    throw new IOException("دانلود فایل نصب ناقص ماند: " + record.Length + " از " + response.ContentLength + " بایت دریافت شد.");
                if (record.Length == 0) throw new IOException("فایل نصب دریافت‌شده خالی است.");
                log("Installer downloaded from " + record.FinalAddress + "; bytes=" + record.Length);
                // Because Reused is false, CommitValidated will later store this file in the
                // cache.
                return new InstallerAcquisition(destination, root, record, false);
            }
        }

        /// Writes the stream to destination, hashing exactly the bytes written.
        static InstallerDownloadRecord Save(Stream source, string destination, string finalAddress, long expected, Action<int, string> progress)
        {
            var record = new InstallerDownloadRecord { FinalAddress = finalAddress };
            byte[] buffer = new byte[81920];
            // Starts at -1 so the first computed percent always differs and is reported.
            int lastPercent = -1;
            using (var sha = SHA256.Create())
            using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    record.Length += read;
                    // The download fills 5..45 of the install's progress.
                    int percent = expected > 0 ? (int)Math.Min(100, record.Length * 100 / expected) : 0;
                    // Progress is reported only when the length is known and the percent changes.
                    // With 2000 bytes expected and 500 read, percent is 25 and the install
                    // progress is 5 + 25*40/100 = 15. Math.Min caps percent at 100 if extra bytes
                    // arrive.
                    if (percent != lastPercent && expected > 0)
                    {
                        lastPercent = percent;
                        progress(5 + percent * 40 / 100, "در حال دریافت فایل نصب درسان‌دسک... " + UnifiedSummary.Fa(percent) + "٪");
                    }
                }
                // Closes the hash with an empty final block after the loop has fed it every chunk.
                sha.TransformFinalBlock(buffer, 0, 0);
                // Uses the same lowercase format without dashes as the record file, so plain
                // string comparison works.
                record.Sha256 = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
            return record;
        }

        /// Puts a validated package into the cache under root, with its record, and keeps only the
        /// newest few entries.
        internal static void Store(string root, Stream package, InstallerDownloadRecord record)
        {
            string entry = Path.Combine(root, Key(record.FinalAddress));
            Directory.CreateDirectory(entry);
            string file = Path.Combine(entry, FileName(record.FinalAddress));
            string part = file + ".part";
            // The record goes last: an entry without one is never reused.
            File.Delete(Path.Combine(entry, RecordName));
            // Rehashes the package stream (the held file, rewound by CommitValidated) into a .part
            // file, with no expected length and no progress reporting.
            InstallerDownloadRecord stored = Save(package, part, record.FinalAddress, -1, delegate { });
            // On a mismatch the entry is left without a record, so ReadRecord returns null and
            // nothing is reused.
            if (stored.Sha256 != record.Sha256 || stored.Length != record.Length) { File.Delete(part); throw new IOException("نسخهٔ ذخیره‌شدهٔ فایل نصب با فایل کنترل‌شده یکسان نیست."); }
            // File.Move throws when the target exists, so an older copy is removed first.
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
            File.WriteAllText(Path.Combine(entry, RecordName), record.FinalAddress + "\n" + record.Length + "\n" + record.Sha256 + "\n", Encoding.UTF8);
            // Orders folders by last write time. With five folders, the two oldest are deleted; a
            // folder that cannot be deleted is skipped.
            foreach (DirectoryInfo old in new DirectoryInfo(root).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).Skip(KeptEntries))
            {
                try { old.Delete(true); } catch (Exception) { }
            }
        }

        static InstallerDownloadRecord ReadRecord(string entry)
        {
            try
            {
                // A missing or unreadable record, or one that does not parse, yields null and is
                // treated as no cache.
                string[] lines = File.ReadAllLines(Path.Combine(entry, RecordName), Encoding.UTF8);
                long length;
                if (lines.Length < 3 || !long.TryParse(lines[1], out length)) return null;
                return new InstallerDownloadRecord { FinalAddress = lines[0], Length = length, Sha256 = lines[2] };
            }
            catch (Exception) { return null; }
        }

        /// One folder per final address.
        static string Key(string finalAddress)
        {
            // Only the first 8 hash bytes are used, giving a 16-character folder name.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(finalAddress)), 0, 8).Replace("-", "").ToLowerInvariant();
        }

        static string FileName(string finalAddress)
        {
            // Takes the unescaped last segment of the path, so "setup%20x64.exe" becomes "setup
            // x64.exe". An empty name, such as a path ending in "/", or one with invalid
            // characters becomes package.bin.
            string name = Path.GetFileName(Uri.UnescapeDataString(new Uri(finalAddress).AbsolutePath));
            return string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? "package.bin" : name;
        }
    }
}
