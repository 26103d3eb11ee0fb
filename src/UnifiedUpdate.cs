using System;
using System.IO;

namespace PrilaVia
{
    /// Asks the version API for the newest release and turns its answer into an install plan for this architecture and edition.
    internal static class UnifiedUpdate
    {
        internal const string DefaultEndpoint = "https://api.desk-vendor.example/api/version";

        /// <summary>
        /// The version API address; replaced by --update-endpoint=URL.
        /// </summary>
        internal static string Endpoint = DefaultEndpoint;

        /// <summary>
        /// The package architecture chosen by the last Check or Check64; null before either ran.
        /// </summary>
        internal static bool? TargetX64;

        internal static bool AllowServerEdition;
        internal static bool RequireServerEdition;

        private const string EndpointArgument = "--update-endpoint=";

        /// <summary>
        /// The address given as --update-endpoint=URL (exact, case-sensitive prefix; the first one
        /// counts), or null when the argument is absent. Anything but an absolute http(s) address
        /// throws InvalidDataException.
        /// </summary>
        internal static string EndpointFromArguments(string[] args)
        {
            if (args == null)
            {
                return null;
            }
            foreach (string argument in args)
            {
                if (argument == null || !argument.StartsWith(EndpointArgument, StringComparison.Ordinal))
                {
                    continue;
                }
                string value = argument.Substring(EndpointArgument.Length).Trim();
                Uri uri;
                if (value.Length == 0
                    || !Uri.TryCreate(value, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    || string.IsNullOrEmpty(uri.Host))
                {
                    throw new InvalidDataException("نشانی سرور به\u200Cروزرسانی در گزینهٔ --update-endpoint معتبر نیست: «" + value
                        + "»؛ یک نشانی کامل http یا https لازم است.");
                }
                return value;
            }
            return null;
        }

        internal static UnifiedVersionRequest Request(string version, string osVersion, bool x64)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Posts the request to Endpoint. A skewed clock throws UnifiedClockSkewException, a
        /// rejected answer InvalidDataException.
        /// </summary>
        internal static UnifiedVersionResponse Check(UnifiedVersionRequest request)
        {
            throw new NotImplementedException();
        }

        internal static MilelixUpdatePlan CreatePlan(string current, UnifiedVersionResponse response)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True when the offered release is newer than current (or forced).
        /// </summary>
        internal static bool NeedsUpdate(string current, UnifiedVersionResponse response)
        {
            throw new NotImplementedException();
        }

        internal static string NormalizeVersion(string version)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws InvalidDataException for text that is not a version.
        /// </summary>
        internal static Version ParseVersion(string version)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Persian text for a failed request or download.
        /// </summary>
        internal static string DescribeFailure(Exception error)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True for a failure worth one automatic retry.
        /// </summary>
        internal static bool IsTransient(Exception error)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Whether the package address fits this Windows edition (server/multi-user rules).
        /// </summary>
        internal static bool EditionFits(string url)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Checks the package address against architecture and edition and returns its file
        /// extension; throws InvalidDataException when it does not fit.
        /// </summary>
        internal static string PackageExtension(string url, bool x64, bool allowServerEdition, bool requireServerEdition)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Whether the executable is a 64-bit image; null when there is none or it cannot be read.
        /// </summary>
        internal static bool? ExecutableIs64(string executable)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The package architecture: the installed executable's when known, otherwise Windows'.
        /// </summary>
        internal static bool PackageX64(bool? executable64, bool windows64)
        {
            throw new NotImplementedException();
        }

        internal static bool ServerOs()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Persian note about the server edition after a successful install; null when none applies.
        /// </summary>
        internal static string ServerEditionNote(bool serverOs, bool fresh, string url)
        {
            throw new NotImplementedException();
        }
    }
}
