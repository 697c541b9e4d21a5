/*
 * Holds a route's relay and ping values, both as nullable strings.
 */
namespace Solsarix.Network.Booster.Client.Models;

public class RouteViewModel
{
    public string? Relay { get; set; }
    public string? Ping { get; set; }
}
