namespace PrilaVia
{
    // Where MilelixServerReach.Decide places the block on the path to an unreachable server.
    internal enum BlockPlace
    {
        Unknown,
        ThisPc,
        LocalRouter,
        Beyond,
        Server,
    }
}
