/*
 * Maps a transfer-mode string to a canonical name and stores the matching number of extra uplink
 * copies in shared static state.
 */
using System.Net.Sockets;

namespace Solsarix.Network.Booster.Client.Booster
{
    public static class TransferMode
    {
        public static int ExtraUplinkCopies { get; private set; }

        public static string Normalize(string? mode)
        {
            // Matching is exact and case-sensitive, so null, "Lossless" or any unknown word all
            // become "fast".
            return mode is "stable" or "lossless" ? mode! : "fast";
        }

        public static void Apply(string? mode)
        {
            // Only "lossless" sends one extra copy of each uplink packet; "stable" and "fast" both
            // give 0.
            ExtraUplinkCopies = Normalize(mode) == "lossless" ? 1 : 0;
        }
    }
}
