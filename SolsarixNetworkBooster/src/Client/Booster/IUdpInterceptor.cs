/*
 * Contract for consuming one intercepted UDP packet asynchronously, with cancellation support.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Solsarix.Network.Booster.Client.Booster;

public interface IUdpInterceptor
{
    public ValueTask ReceiveAsync(UdpInterceptorResult receiveResult, CancellationToken cancellationToken);
}
