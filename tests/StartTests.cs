/*
 * Starts the application through its non-public static Main on an STA thread and checks the window
 * it shows, then checks how command-line arguments are parsed into an update endpoint and a direct
 * flag. A WinForms timer created on that same thread ticks inside the message loop that Main runs.
 * Once a visible UnifiedForm exists, the timer copies the grid headers, the run button text and
 * where the option boxes sit into captured locals, then closes the form so that Main returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrilaVia.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowStartsThroughMainWithItsGridRunButtonAndOptions()
        {
            // Main is found by reflection because it is non-public, and it is invoked with an
            // empty argument array, so this is a start with no command-line options.
            var main = typeof(UnifiedForm).Assembly.GetType("PrilaVia.UnifiedProgram")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            int exit = -1;
            string columns = null, run = null;
            bool options = false;
            // The start writes its tool-update log under LocalApplicationData: a temporary one here.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string temp = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));
            // On non-Windows runtimes XDG_DATA_HOME decides where LocalApplicationData points. The
            // previous value is put back in finally, even when the join assertion fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 300 };
                timer.Tick += delegate
                {
                    var form = Application.OpenForms.OfType<UnifiedForm>().FirstOrDefault();
                    // Ticks that come before the form exists or is shown just return, so the timer
                    // keeps polling every 300 ms.
                    if (form == null || !form.Visible) return;
                    timer.Stop();
                    columns = string.Join("|", form.Results.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                    run = form.RunButton.Text;
                    options = form.Options.Controls.Contains(form.NoDnsBox) && form.Options.Controls.Contains(form.DirectBox);
                    form.Close();
                };
                timer.Start();
                exit = (int)main.Invoke(null, new object[] { new string[0] });
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The 60-second join keeps the test from hanging if the form never appears or never
            // closes.
            try { Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the window did not close"); }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
            Assert.Equal(0, exit);
            Assert.Equal("ردیف|بخش|وضعیت|نتیجه بررسی", columns);
            Assert.Equal("اجرا", run);
            Assert.True(options);
        }

        [Fact]
        public void BadUpdateEndpointIsRefusedAndAGoodOneRead()
        {
            // An ftp scheme, or text that is not a URL, throws InvalidDataException even when
            // other arguments come first. Without the option the result is null, not a default
            // endpoint.
            Assert.Throws<InvalidDataException>(() => UnifiedUpdate.EndpointFromArguments(new[] { "--run", "--update-endpoint=ftp://example.test/x" }));
            Assert.Throws<InvalidDataException>(() => UnifiedUpdate.EndpointFromArguments(new[] { "--update-endpoint=not a url" }));
            Assert.Null(UnifiedUpdate.EndpointFromArguments(new[] { "--run" }));
            Assert.Equal("http://127.0.0.1:8080/api/version", UnifiedUpdate.EndpointFromArguments(new[] { "--update-endpoint=http://127.0.0.1:8080/api/version" }));
        }

        [Fact]
        public void DirectArgumentRoundTripsThroughFromArguments()
        {
            Assert.True(UnifiedDirect.FromArguments(new[] { "--run", UnifiedDirect.Argument(true) }));
            Assert.False(UnifiedDirect.FromArguments(new[] { "--run", UnifiedDirect.Argument(false) }));
        }
    }
}
