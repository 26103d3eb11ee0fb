namespace PrilaVia
{
    /// The exit code and captured output of one external command, and whether it timed out.
    internal sealed class CommandResult
    {
        internal int ExitCode;
        internal string Output;
        internal bool TimedOut;
    }
}
