namespace PrilaVia
{
    /// <summary>
    /// Colour and icon of a dialog.
    /// </summary>
    internal enum DialogTone
    {
        Info,
        Success,
        Warning,
        Error
    }
}
