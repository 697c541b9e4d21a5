// Stand-in for the native helper programs, which drive Windows drivers and cannot be had here.
// It acts by the name it is started under:
// - pomelo-wsk-host-*, pomelo-wfp-host-*, pomelo-ndis-host-*: speaks the hosts' stdin/stdout frames
//   (4-byte little-endian length counting the 5-byte header, a type byte, the payload). It sends
//   Ready, answers command 0x01 (Init, or Start for NDIS) with a 4-byte zero result, writes each
//   command it receives to stderr as "<type> <payload hex>", and on Shutdown sends Exiting and exits.
// - pomelocli*: writes each line it reads from stdin to "<its name>.log" beside it.
// - pomeloinst*: writes its arguments to "<its name>.log" beside it and exits 0.
using System.Buffers.Binary;

namespace Solsarix.Network.Booster.Stubs;

public static class Program
{
    const byte Init = 0x01;
    const byte Ready = 0xFE;
    const byte Shutdown = 0xFF;

    public static int Main(string[] args)
    {
        var self = Environment.ProcessPath!;
        var name = Path.GetFileName(self);
        var log = self + ".log";
        if (name.StartsWith("pomeloinst", StringComparison.OrdinalIgnoreCase))
        {
            File.AppendAllText(log, string.Join(' ', args) + Environment.NewLine);
            return 0;
        }
        if (name.StartsWith("pomelocli", StringComparison.OrdinalIgnoreCase))
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
                File.AppendAllText(log, line + Environment.NewLine);
            return 0;
        }
        RunHost();
        return 0;
    }

    static void RunHost()
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        Send(output, Ready, []);
        var header = new byte[5];
        while (input.ReadAtLeast(header, 5, throwOnEndOfStream: false) == 5)
        {
            var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header) - 5];
            if (input.ReadAtLeast(payload, payload.Length, throwOnEndOfStream: false) < payload.Length)
                break;
            var type = header[4];
            Console.Error.WriteLine($"{type:X2} {Convert.ToHexString(payload)}");
            if (type == Init)
                Send(output, Init, new byte[4]);
            if (type == Shutdown)
            {
                Send(output, Shutdown, []);
                break;
            }
        }
    }

    static void Send(Stream output, byte type, byte[] payload)
    {
        var frame = new byte[5 + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)frame.Length);
        frame[4] = type;
        payload.CopyTo(frame, 5);
        output.Write(frame);
        output.Flush();
    }
}
