using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>
    /// Content of one message or confirmation dialog, shown by MilelixDialogs.Show.
    /// </summary>
    internal sealed class MilelixDialogModel
    {
        internal string Title;
        internal DialogTone Tone = DialogTone.Info;
        internal string Summary;
        /// <summary>A highlighted note under the summary.</summary>
        internal string Notice;
        /// <summary>Technical text behind a details area.</summary>
        internal string Details;
        /// <summary>True for a yes/no question (PrimaryText / CancelText); false for an OK message.</summary>
        internal bool Confirmation;
        internal string PrimaryText;
        internal string CancelText;
        internal List<DialogFact> Facts = new List<DialogFact>();
    }
}
