/*
 * Starts the tool: it enables TLS 1.2, reads command-line switches into static settings and then
 * either runs the elevated finish helper or shows the main form. It returns 1 when the endpoint or
 * data-user check fails and 0 after the form closes.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;

namespace PrilaVia {
    internal static class UnifiedProgram {
        [STAThread]
        private static int Main(string[] args) {
            // Adds TLS 1.2 to the enabled protocols instead of replacing them; a runtime that
            // lacks it throws NotSupportedException, which is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (NotSupportedException) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unlike the switches below, --no-dns is matched without regard to case.
            var noDns = args.Any(a => string.Equals(a, "--no-dns", StringComparison.OrdinalIgnoreCase));
            UnifiedDns.SkipByUser = noDns;
            var directTransport = UnifiedDirect.FromArguments(args);
            UnifiedDirect.Set(directTransport);
            UnifiedEdition.ReportInScan = true;
            string endpointError = null;
            try {
                var explicitEndpoint = UnifiedUpdate.EndpointFromArguments(args);
                if (explicitEndpoint != null) UnifiedUpdate.Endpoint = explicitEndpoint;
            } catch (System.IO.InvalidDataException ex) {
                // The error is kept rather than shown here so that the elevated helper below can
                // still run.
                endpointError = ex.Message;
            }
            // The elevated helper returns before the endpoint error is reported and before the DNS
            // policy or data-user checks apply.
            if (args.Contains("--finish-service-elevated"))
                return MilelixFinishStep.RunElevatedHelper(args);
            if (endpointError != null) {
                MessageBox.Show(endpointError, "dalmeza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            UnifiedDns.PolicyEnabled = true;
            // Uses only the first matching argument; Substring(16) drops the 16-character prefix
            // and keeps the SID text.
            var dataSid = args.FirstOrDefault(a => a.StartsWith("--data-user-sid="));
            try {
                if (dataSid != null) MilelixDataFiles.RequireSameUser(dataSid.Substring(16));
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "dalmeza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            // These Contains checks need exact, case-sensitive matches of whole arguments.
            using (var form = new UnifiedForm(args.Contains("--run"), noDns, directTransport) {
                AutoRestoreDns = args.Contains("--restore-dns"),
                AutoResetIncoming = args.Contains("--reset-incoming"),
                AutoResetId = args.Contains("--reset-id"),
                AutoSwitch64 = args.Contains("--switch-to-64"),
                ToolUpdateSkip = UnifiedToolUpdate.SkipFor(args, Environment.UserInteractive)
            }) {
                Application.Run(form);
            }
            return 0;
        }

        internal static bool IsAdmin() {
            // Tests the current process token, so under UAC a non-elevated administrator gets
            // false.
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
