using System.Collections.Generic;

namespace PrilaVia
{
    // Machine access used by MilelixWrongCard.Run; NativeWrongCardOps is the Windows implementation.
    internal interface IWrongCardOps
    {
        /// <summary>
        /// The app service's value of MilelixWrongCard.Option; null when absent or when no service settings exist.
        /// </summary>
        string DirectOption();

        /// <summary>
        /// The app service's TCP connections to the server ports, with the local address each one uses.
        /// </summary>
        List<MilelixWrongCard.Link> ServiceLinks();

        /// <summary>
        /// The local address of the card that carries the default route; null when unknown.
        /// </summary>
        string DefaultCard();

        /// <summary>
        /// True when a TCP connect to host:port succeeds from localAddress (null: the card Windows chooses).
        /// </summary>
        bool Reaches(string localAddress, string host, int port);

        /// <summary>
        /// Copies the app's settings into a new private folder and returns the folder.
        /// </summary>
        string Backup();

        /// <summary>
        /// Turns the direct-internet option off in the app's settings.
        /// </summary>
        void TurnOff();

        void Log(string text);
    }
}
