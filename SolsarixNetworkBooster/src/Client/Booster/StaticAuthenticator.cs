/*
 * An IAuthenticator whose GetToken returns the same constant value on every call.
 */
using Solsarix.Network.Booster.Client.Utils;
using System.Security.Cryptography;

namespace Solsarix.Network.Booster.Client.Booster
{
    public class StaticAuthenticator : IAuthenticator
    {
        public uint GetToken()
        {
            return 0;
        }
    }
}
