namespace Solsarix.Network.Booster.Client.Booster
{
    /// <summary>
    /// The default members keep implementations that only supply GetToken() valid: every channel
    /// gets the default token and pin calls do nothing.
    /// </summary>
    public interface IAuthenticator
    {
        public uint GetToken();

        /// <summary>
        /// Per-channel token. Channels not pinned fall
        /// back to the connection default GetToken().
        /// </summary>
        public uint GetToken(ushort channel) => GetToken();

        /// <summary>
        /// Sets one channel's token; 0 revokes it.
        /// </summary>
        public void SetChannelToken(ushort channel, uint token) { }

        /// <summary>Drop all pinned channel tokens.</summary>
        public void ClearChannelTokens() { }
    }
}
