namespace Solsarix.Network.Booster.Shared;

/// <summary>
/// Interface for Winsock kernel operations.
/// </summary>
public interface IWinsockKernel : IDisposable
{
    /// <summary>
    /// Starts the Winsock interception.
    /// </summary>
    /// <returns>True if started successfully.</returns>
    bool Start();

    /// <summary>
    /// Stops the Winsock interception.
    /// </summary>
    void Stop();

    /// <summary>
    /// Installs the Winsock driver/service.
    /// </summary>
    void Install();

    /// <summary>
    /// Uninstalls the Winsock driver/service.
    /// </summary>
    void Uninstall();
}
