/*
 * Keeps one connection-wide token plus optional per-channel overrides in memory, and registers
 * itself as the singleton IAuthenticator. Reads and edits of the override map lock on the map, so
 * channel tokens can be set and read from different threads.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Solsarix.Network.Booster.Client.Booster
{
    public class HashAuthenticator : IAuthenticator
    {
        public uint Token { get; set; } = 0;

        public uint GetToken() { return Token; }

        // --- per-channel tokens. Channels not pinned fall back to the
        // connection default above. ---
        private readonly Dictionary<ushort, uint> _channelTokens = new();

        /// <summary>
        /// A stored override of 0 is treated as missing, though SetChannelToken never stores 0. The
        /// default Token is read outside the lock.
        /// </summary>
        public uint GetToken(ushort channel)
        {
            lock (_channelTokens)
                if (_channelTokens.TryGetValue(channel, out var t) && t != 0) return t;
            return Token;
        }

        public void SetChannelToken(ushort channel, uint token)
        {
            lock (_channelTokens)
            {
                if (token == 0) _channelTokens.Remove(channel); // 0 = revoked
                else _channelTokens[channel] = token;
            }
        }

        public void ClearChannelTokens()
        {
            lock (_channelTokens) _channelTokens.Clear();
        }
    }

    public static class HashAuthenticatorExtensions
    {
        public static IServiceCollection AddHashAuthenticator(this IServiceCollection services)
        {
            // As a singleton, every consumer resolving IAuthenticator shares the same tokens.
            return services.AddSingleton<IAuthenticator, HashAuthenticator>();
        }
    }
}
