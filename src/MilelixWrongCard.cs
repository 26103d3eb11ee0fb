using System;

namespace PrilaVia
{
    // Finds the app service connecting to the server from the wrong network card and repairs its setting.
    internal static class MilelixWrongCard
    {
        internal static WrongCardOutcome Run(IWrongCardOps ops)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Splits "host" or "host:port" into host and port; false when the text is not a server address.
        /// </summary>
        internal static bool TryParseServer(string text, out string host, out int port)
        {
            throw new NotImplementedException();
        }
    }
}
