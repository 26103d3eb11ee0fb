namespace PrilaVia
{
    /// <summary>
    /// Answer to "install the app?" when no installed version is found: install, only check, or
    /// no user to ask.
    /// </summary>
    internal enum InstallChoice
    {
        Install,
        CheckOnly,
        NoUser
    }
}
