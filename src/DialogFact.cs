namespace PrilaVia
{
    /// <summary>
    /// One labelled value in a dialog (e.g. an ID or a card address); Emphasis marks values
    /// shown prominently.
    /// </summary>
    internal sealed class DialogFact
    {
        internal readonly string Label;
        internal readonly string Value;
        internal readonly bool Emphasis;

        internal DialogFact(string label, string value, bool emphasis)
        {
            Label = label;
            Value = value;
            Emphasis = emphasis;
        }
    }
}
