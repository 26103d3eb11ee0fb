/*
 * Builds and shows a modal right-to-left yes/no dialog that asks whether to install the latest
 * version, with wording chosen by whether the product was found installed without a detectable
 * version or not found at all. Create lays out the question, a hint and the button row in a
 * three-row table, and Ask shows the form, disposes it and returns true only for Yes.
 */
using System.Drawing;
using System.IO.Compression;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrilaVia {
    internal static class UnifiedInstallQuestion {
        internal const string InstalledTitle = "نسخهٔ درسان‌دسک پیدا نشد";
        internal const string InstalledText = "درسان‌دسک روی این رایانه نصب است، ولی نسخهٔ آن شناسایی نشد.\r\nآخرین نسخه دوباره نصب شود؟ شناسه و تنظیمات شما حفظ می‌شود.";
        internal const string MissingTitle = "درسان‌دسک نصب نیست";
        internal const string MissingText = "درسان‌دسک روی این رایانه نصب نیست.\r\nآخرین نسخه نصب شود؟";
        internal const string Hint = "با «نه، فقط بررسی» چیزی نصب نمی‌شود و بقیهٔ بررسی‌ها انجام می‌شود.";
        internal const string YesText = "بله، نصب شود";
        internal const string NoText = "نه، فقط بررسی";

        internal static Form Create(bool installed)
        {
            var form = new Form
            {
                Text = installed ? InstalledTitle : MissingTitle,
                ClientSize = new Size(520, 200),
                MinimumSize = new Size(440, 230),
                StartPosition = FormStartPosition.CenterParent,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                Font = MilelixTheme.UiFont(10f, FontStyle.Regular),
                MaximizeBox = false,
                MinimizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ShowInTaskbar = false,
                BackColor = MilelixTheme.Page
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 16, 18, 12),
                ColumnCount = 1,
                RowCount = 3
            };
            // Row 0 takes all the leftover height for the question, row 1 sizes itself to the
            // hint, and row 2 is a fixed 48 pixels for the buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));

            layout.Controls.Add(new Label
            {
                Name = "Question",
                Text = installed ? InstalledText : MissingText,
                Dock = DockStyle.Fill,
                ForeColor = MilelixTheme.Ink
            }, 0, 0);

            layout.Controls.Add(new Label
            {
                Name = "Hint",
                Text = Hint,
                Dock = DockStyle.Fill,
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 0, 3, 8)
            }, 0, 1);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            // Each button carries its own DialogResult, so a click closes the modal form with that
            // result without any handler. MinimumSize keeps each button at least 140×36, and
            // AutoSize lets it grow for longer text.
            var yes = new Button { Name = "Yes", Text = YesText, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(140, 36) };
            var no = new Button { Name = "No", Text = NoText, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(140, 36) };
            buttons.Controls.Add(yes);
            buttons.Controls.Add(no);
            layout.Controls.Add(buttons, 0, 2);
            form.Controls.Add(layout);
            // Enter presses Yes and Escape presses No. Closing the window gives Cancel, which Ask
            // also treats as not Yes.
            form.AcceptButton = yes;
            form.CancelButton = no;
            return form;
        }

        /// <summary>
        /// Returns true only when the dialog ends with Yes. The using block disposes the form after
        /// the modal call returns.
        /// </summary>
        internal static bool Ask(IWin32Window owner, bool installed)
        {
            using (Form form = Create(installed))
            {
                return form.ShowDialog(owner) == DialogResult.Yes;
            }
        }
    }
}
