// Stand-in for the management server (not part of the product): the configuration of web stations
// seen as USB drives (getWebStationConfig / confirmWebStationConfig).
using System.Text;
using System.Text.Json.Nodes;

static partial class Program
{
    /// <summary>
    /// The stations are the data's "webStations": { "serial" (8 hex digits, as the client sends
    /// stationID), "settings" (text, at most 224 bytes), "confirmed" (set here) }.
    /// </summary>
    static void MapStations(WebApplication app)
    {
        app.MapPost(Cellnode + "getWebStationConfig.do", async ctx =>
        {
            var f = await Fields.Read(ctx);
            await data.Read(root => Authorized(root, f) ?? StationResult(root, f, station => Results.Bytes(StationConfig(station), "application/octet-stream"))).ExecuteAsync(ctx);
        });
        app.MapPost(Cellnode + "confirmWebStationConfig.do", async ctx =>
        {
            var f = await Fields.Read(ctx);
            await data.Use(root =>
            {
                IResult refused = Authorized(root, f);
                bool changed = false;
                IResult result = refused ?? StationResult(root, f, station =>
                {
                    if (!ConfirmsConfig(f.Bytes("eventFile") ?? new byte[0], station))
                    {
                        return Refuse(4, "BAD_EVENT_FILE");
                    }
                    station["confirmed"] = DateTime.UtcNow.ToString("o");
                    changed = true;
                    return Results.Text("OK", "text/plain");
                });
                return (result, changed);
            }).ExecuteAsync(ctx);
        });
    }

    static IResult StationResult(JsonObject root, Fields f, Func<JsonObject, IResult> found)
    {
        string serial = (f.Text("stationID") ?? "").Trim();
        JsonObject station = root["webStations"]?.AsArray().Select(s => s.AsObject()).FirstOrDefault(s => string.Equals((string)s["serial"], serial, StringComparison.OrdinalIgnoreCase));
        return station == null ? Refuse(29, "WEB_STATION_NOT_ALLOWED") : found(station);
    }

    /// <summary>
    /// The configuration file: "KCG1", the serial (8 hex digits), zeros to byte 44, then the
    /// settings, zero-padded to 224 bytes.
    /// </summary>
    static byte[] StationConfig(JsonObject station)
    {
        byte[] config = new byte[268];
        Encoding.ASCII.GetBytes("KCG1" + ((string)station["serial"]).ToUpperInvariant()).CopyTo(config, 0);
        byte[] settings = Encoding.UTF8.GetBytes((string)station["settings"] ?? "");
        Array.Copy(settings, 0, config, 44, Math.Min(settings.Length, 224));
        return config;
    }

    /// <summary>
    /// True when the event file is the command packet that applies this station's configuration:
    /// command 32, code 153, a key-file header naming the station, the settings block and a good
    /// CRC-16 (the client's KeyCommandBuilder.BuildCommandPacket).
    /// </summary>
    static bool ConfirmsConfig(byte[] p, JsonObject station)
    {
        if (p.Length < 33 || Crc16(p) != 0 || p[0] != 32 || BitConverter.ToUInt32(p, 1) != 153)
        {
            return false;
        }
        string stationId = Encoding.ASCII.GetString(p, 5 + 8, 16);
        byte[] block = StationConfig(station)[44..];
        return stationId.EndsWith((string)station["serial"], StringComparison.OrdinalIgnoreCase)
            && BitConverter.ToUInt16(p, 29) == block.Length && p.Length == 33 + block.Length && p.AsSpan(31, block.Length).SequenceEqual(block);
    }

    /// <summary>
    /// CRC-16 (0xA001 reflected, start 0xFFFF); 0 over data followed by its own CRC.
    /// </summary>
    static int Crc16(byte[] d)
    {
        int crc = 0xFFFF;
        foreach (byte b in d)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
        }
        return crc;
    }
}
