/*
 * A process-wide traffic total held in one mutable static field.
 */
namespace Solsarix.Network.Booster.Client.Utils;

public static class TrafficStat
{
    public static long Traffic;
}
