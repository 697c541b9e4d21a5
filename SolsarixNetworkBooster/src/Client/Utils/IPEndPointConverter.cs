/*
 * A Newtonsoft.Json converter that writes an IPEndPoint as "address:port" text and parses it back,
 * reading a JSON null as null.
 */
using System.Net;
using Newtonsoft.Json;

namespace Solsarix.Network.Booster.Client.Utils;

public class IPEndPointConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(IPEndPoint);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var str = reader.Value?.ToString();
        // A null endpoint (a flow that goes direct has no relay) reads back as null.
        if (str == null)
            return null;

        var parts = str.Split(':');
        if (parts.Length == 2)
        {
            var address = IPAddress.Parse(parts[0]);
            var port = int.Parse(parts[1]);
            return new IPEndPoint(address, port);
        }

        throw new JsonSerializationException("Invalid IPEndPoint format.");
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        var ipEndPoint = (IPEndPoint)value;
        var str = $"{ipEndPoint.Address}:{ipEndPoint.Port}";
        writer.WriteValue(str);
    }
}
