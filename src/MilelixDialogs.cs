using System;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Builds and shows the tool's dialogs from a MilelixDialogModel.
    /// </summary>
    internal static class MilelixDialogs
    {
        /// <summary>
        /// Shows the dialog modally over owner. A confirmation answers Yes for its primary button;
        /// anything else (cancel, close) is not Yes.
        /// </summary>
        internal static DialogResult Show(IWin32Window owner, MilelixDialogModel model)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The confirmation before a reinstall from plan; resetId words it for a new identity.
        /// </summary>
        internal static MilelixDialogModel Reinstall(MilelixUpdatePlan plan, bool resetId)
        {
            throw new NotImplementedException();
        }
    }
}
