/*
 * Builds a WinForms dialog from a MilelixDialogModel and shows it modally. Create stacks controls
 * in one auto-sizing column: a tone-coloured strip, then the title, summary, facts grid, notice,
 * details box and button row, leaving out any blank part. Show wraps Create, runs it with
 * ShowDialog, disposes the form and returns its DialogResult. ToneColor gives the colour shared by
 * the strip and the title. Reinstall fills a model with the reinstall confirmation's wording and
 * facts, taken from an update plan.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Builds and shows the tool's dialogs from a MilelixDialogModel.
    /// </summary>
    internal static class MilelixDialogs
    {
        /// <summary>
        /// Default captions for when a model leaves PrimaryText or CancelText blank; Reinstall also
        /// uses CancelText for its cancel button.
        /// </summary>
        internal const string YesText = "بله";
        internal const string CancelText = "انصراف";
        internal const string OkText = "باشه";
        /// <summary>
        /// Pixel width at which labels wrap and which the strip and details box span; fact values
        /// wrap at TextWidth - 200 = 340 so the label and the value fit side by side.
        /// </summary>
        private const int TextWidth = 540;

        /// <summary>
        /// Shows the dialog modally over owner. A confirmation answers Yes for its primary button;
        /// anything else (cancel, close) is not Yes.
        /// </summary>
        internal static DialogResult Show(IWin32Window owner, MilelixDialogModel model)
        {
            // The using block disposes the form and its controls after ShowDialog has returned its
            // result, so each call builds a fresh form.
            using (Form form = Create(model))
            {
                return form.ShowDialog(owner);
            }
        }

        /// <summary>The colour of a tone, the same ones the window uses for its row states.</summary>
        internal static Color ToneColor(DialogTone tone)
        {
            switch (tone)
            {
                case DialogTone.Success: return Color.DarkGreen;
                case DialogTone.Warning: return Color.DarkOrange;
                case DialogTone.Error: return Color.Firebrick;
                // Info and any tone not listed here fall back to the theme's accent text colour.
                default: return MilelixTheme.AccentText;
            }
        }

        /// <summary>
        /// Builds the dialog without showing it: title in the tone's colour, summary, the facts as
        /// label/value lines, the notice, the details box, then Yes/Cancel for a question (a
        /// Confirmation or a PrimaryText) or a single OK. Blank parts are left out; the form sizes
        /// itself to what is there.
        /// </summary>
        internal static Form Create(MilelixDialogModel model)
        {
            // A non-blank PrimaryText alone makes the dialog a question, so a model with
            // Confirmation false but a PrimaryText still gets Yes and Cancel buttons.
            bool asks = model.Confirmation || !string.IsNullOrWhiteSpace(model.PrimaryText);
            // A blank Title puts a fixed caption in the window bar, and the title label is then
            // left out of the body; GrowAndShrink lets the fixed-border form take the size of the
            // layout.
            var form = new Form
            {
                Text = string.IsNullOrWhiteSpace(model.Title) ? "dalmeza" : model.Title,
                StartPosition = FormStartPosition.CenterParent,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                Font = MilelixTheme.UiFont(10f),
                MaximizeBox = false,
                MinimizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ShowInTaskbar = false,
                BackColor = MilelixTheme.Page,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(18, 14, 18, 12)
            };
            // A single AutoSize column makes the table as wide as its widest child, normally the
            // TextWidth-wide strip or details box.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The strip and the title carry the tone, so a warning reads as one before any text.
            layout.Controls.Add(new Panel { Name = "Tone", Height = 4, Width = TextWidth, BackColor = ToneColor(model.Tone), Margin = new Padding(3, 0, 3, 8) });
            if (!string.IsNullOrWhiteSpace(model.Title))
                layout.Controls.Add(Text("Title", model.Title, MilelixTheme.UiFont(12f, FontStyle.Bold), ToneColor(model.Tone)));
            if (!string.IsNullOrWhiteSpace(model.Summary))
                layout.Controls.Add(Text("Summary", model.Summary, null, MilelixTheme.Ink));
            // A null or empty Facts list adds no grid at all, not an empty card.
            if (model.Facts != null && model.Facts.Count > 0)
            {
                var facts = new TableLayoutPanel
                {
                    Name = "Facts",
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 2,
                    BackColor = MilelixTheme.Card,
                    Padding = new Padding(10, 6, 10, 6),
                    Margin = new Padding(3, 4, 3, 8)
                };
                // With two AutoSize columns, the controls added in pairs below fill each row as
                // label then value, so each fact takes one row.
                facts.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                facts.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                foreach (DialogFact fact in model.Facts)
                {
                    // A null fact is skipped whole, so the pairs stay in step and no value slides
                    // into the label column.
                    if (fact == null) continue;
                    facts.Controls.Add(new Label { AutoSize = true, Text = (fact.Label ?? "") + ":", ForeColor = MilelixTheme.Muted, Margin = new Padding(3, 3, 3, 3) });
                    facts.Controls.Add(new Label
                    {
                        AutoSize = true,
                        MaximumSize = new Size(TextWidth - 200, 0),
                        Text = fact.Value ?? "",
                        ForeColor = fact.Emphasis ? MilelixTheme.AccentText : MilelixTheme.Ink,
                        Font = MilelixTheme.UiFont(10f, fact.Emphasis ? FontStyle.Bold : FontStyle.Regular),
                        Margin = new Padding(3, 3, 3, 3)
                    });
                }
                layout.Controls.Add(facts);
            }
            if (!string.IsNullOrWhiteSpace(model.Notice))
            {
                Label notice = Text("Notice", model.Notice, null, MilelixTheme.AccentText);
                notice.BackColor = MilelixTheme.AccentSoft;
                notice.Padding = new Padding(8, 6, 8, 6);
                notice.MaximumSize = new Size(TextWidth + 6, 0);
                layout.Controls.Add(notice);
            }
            if (!string.IsNullOrWhiteSpace(model.Details))
            {
                // Technical text (paths, stages, log lines) reads left to right.
                string details = model.Details.Replace("\r\n", "\n").Replace("\n", "\r\n");
                // Counting lines sets the box height: 3 lines give 10 + 16 × 3 = 58 px, and 7
                // lines would give 122, which is capped at 110.
                int lines = details.Split('\n').Length;
                layout.Controls.Add(new TextBox
                {
                    Name = "Details",
                    Text = details,
                    Multiline = true,
                    ReadOnly = true,
                    // Not in the tab order, so the first focus (and Enter) stays on the buttons.
                    TabStop = false,
                    ScrollBars = ScrollBars.Vertical,
                    RightToLeft = RightToLeft.No,
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = MilelixTheme.UiFont(9f),
                    // Up to about seven lines show at once; longer text scrolls.
                    Size = new Size(TextWidth, Math.Min(110, 10 + 16 * lines)),
                    Margin = new Padding(3, 4, 3, 8)
                });
            }
            // With RightToLeft set, this LeftToRight flow runs from the right, so the first
            // button (the primary one) sits on the right.
            var buttons = new FlowLayoutPanel
            {
                Name = "Buttons",
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0)
            };
            if (asks)
            {
                // The primary button returns DialogResult.Yes, which is the only answer Show's
                // callers count as a yes.
                Button yes = Button("Yes", string.IsNullOrWhiteSpace(model.PrimaryText) ? YesText : model.PrimaryText, DialogResult.Yes, true);
                Button cancel = Button("Cancel", string.IsNullOrWhiteSpace(model.CancelText) ? CancelText : model.CancelText, DialogResult.Cancel, false);
                buttons.Controls.Add(yes);
                buttons.Controls.Add(cancel);
                // Enter is Yes, Esc is Cancel; closing the window is Cancel too.
                form.AcceptButton = yes;
                form.CancelButton = cancel;
            }
            else
            {
                // A message has only OK, and it is both the accept and the cancel button, so Enter
                // and Esc both press it.
                Button ok = Button("OK", OkText, DialogResult.OK, true);
                buttons.Controls.Add(ok);
                form.AcceptButton = ok;
                form.CancelButton = ok;
            }
            layout.Controls.Add(buttons);
            // The layout is added to the form only after all its children exist, so the auto-sized
            // form measures the finished content.
            form.Controls.Add(layout);
            return form;
        }

        /// <summary>
        /// Shared label factory that wraps at TextWidth; a null font leaves the label on the form's
        /// inherited 10-point UI font.
        /// </summary>
        private static Label Text(string name, string text, Font font, Color color)
        {
            var label = new Label
            {
                Name = name,
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(TextWidth, 0),
                ForeColor = color,
                Margin = new Padding(3, 2, 3, 8)
            };
            if (font != null) label.Font = font;
            return label;
        }

        /// <summary>
        /// The primary button is filled with the accent colour and white text, and the other is
        /// white with a border. MinimumSize keeps short captions at 120×36, and AutoSize lets
        /// longer ones, such as Reinstall's primary text, grow.
        /// </summary>
        private static Button Button(string name, string text, DialogResult result, bool primary)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                DialogResult = result,
                AutoSize = true,
                MinimumSize = new Size(120, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? MilelixTheme.Accent : Color.White,
                ForeColor = primary ? Color.White : MilelixTheme.Ink,
                Cursor = Cursors.Hand,
                Margin = new Padding(6, 0, 0, 0)
            };
            button.FlatAppearance.BorderColor = primary ? MilelixTheme.Accent : MilelixTheme.Border;
            return button;
        }

        /// <summary>
        /// The confirmation before a reinstall from plan; resetId words it for a new identity.
        /// </summary>
        internal static MilelixDialogModel Reinstall(MilelixUpdatePlan plan, bool resetId)
        {
            // Warning tone plus Confirmation makes this a Yes/Cancel question whose primary button
            // carries the reinstall wording instead of the default YesText.
            var model = new MilelixDialogModel
            {
                Title = resetId ? "تغییر شناسه" : "نصب دوبارهٔ dalmeza‌دسک",
                Tone = DialogTone.Warning,
                Confirmation = true,
                PrimaryText = resetId ? "نصب دوباره و ساختن شناسهٔ تازه" : "نصب دوباره",
                CancelText = CancelText,
                Summary = resetId
                    ? "dalmeza‌دسک حذف و دوباره نصب می‌شود و فایل‌های شناسهٔ آن پاک می‌شود تا این رایانه شناسهٔ تازه بگیرد. شناسهٔ فعلی دیگر به این رایانه نمی‌رسد."
                    : "dalmeza‌دسک حذف و دوباره نصب می‌شود.",
                Notice = "پیش از حذف، تنظیمات و اتصال‌های ذخیره‌شده پشتیبان‌گیری می‌شوند و پس از نصب برمی‌گردند" +
                    (resetId ? " (به‌جز فایل‌های شناسه)." : ".") + " در این مدت اتصال‌های باز dalmeza‌دسک قطع می‌شود.",
                Details = "Installer: " + plan.InstallerUrl +
                    "\r\nFile: " + plan.InstallerFileName +
                    "\r\nInstalled: " + (plan.DetectedVersion ?? "-") +
                    "\r\nRequired: " + (plan.MinimumVersion == null ? "-" : plan.MinimumVersion.ToString()) +
                    "\r\nArchitecture: " + plan.ArchitectureLabel +
                    "\r\nSource: " + (plan.SiteRelease ? "site release" : "version server") +
                    (resetId ? "\r\nNew random ID: " + plan.ResetRandomId : "")
            };
            // The version fact is the only emphasised one; a null MinimumVersion shows the
            // latest-release wording instead of a number.
            model.Facts.Add(new DialogFact("نسخه‌ای که نصب می‌شود",
                plan.MinimumVersion == null ? "آخرین نسخهٔ منتشرشده" : plan.MinimumVersion.ToString(), true));
            if (!string.IsNullOrWhiteSpace(plan.ArchitectureLabel))
                model.Facts.Add(new DialogFact("معماری", plan.ArchitectureLabel, false));
            model.Facts.Add(new DialogFact("دریافت از", (plan.SiteRelease ? "سایت dalmeza: " : "") + plan.InstallerUrl, false));
            // With no listed old installations, one removal fact is built from DetectedVersion, or
            // a not-found note when that is blank. Otherwise each old installation adds its own
            // fact, using DisplayText or else the product name plus DisplayVersion, trimmed.
            if (plan.OldInstallations.Count == 0)
                model.Facts.Add(new DialogFact("حذف می‌شود",
                    string.IsNullOrWhiteSpace(plan.DetectedVersion) ? "نسخهٔ نصب‌شده‌ای در فهرست برنامه‌ها پیدا نشد"
                        : "dalmeza‌دسک " + plan.DetectedVersion, false));
            foreach (MilelixInstallationInfo old in plan.OldInstallations)
                model.Facts.Add(new DialogFact("حذف می‌شود",
                    (old.DisplayText ?? ("dalmeza‌دسک " + old.DisplayVersion)).Trim(), false));
            return model;
        }
    }
}
