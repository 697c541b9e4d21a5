/*
 * Plain data holders for one lookup result: the queried address, the first and last address of the
 * matching range as text, and location fields.
 */
namespace Solsarix.Network.Booster.Client.Geo;

public class IpLocationRange
{
    public string From { get; set; }
    public string To { get; set; }
}

public class IpLocation
{
    public string Address { get; set; }
    public IpLocationRange Range { get; set; }

    public string Country { get; set; }
    public string State { get; set; }
    public string City { get; set; }

    public double Latitude { get; set; }
    public double Longitude { get; set; }
}
