// Stand-in for the management server (not part of the product): the web station 2 calls of the
// client's KeyServiceClient (nordevel/websta2/*), answered from the
// "websta2" key of the data file:
//   "firmware": the version offered to stations running an older one (the image is made here);
//   "plan": the configuration plan steps { "name", "service", "seq", "text" } ("{name}" in the
//   text becomes the station's name); "stations": [ { "id": serial (8 hex digits), "name", and
//   optionally its own "plan" } ], to which "add" appends and "complete" writes the time.
using System.Text;
using System.Text.Json.Nodes;

static partial class Program
{
    static void MapWebStation2(WebApplication app)
    {
        app.MapMethods("/CyberAuditWeb/endpoint/services/nordevel/websta2/{op}", new[] { "GET", "PUT" }, async (HttpContext ctx, string op) =>
        {
            Fields f = await Fields.Read(ctx);
            string name = ctx.Request.Method == "PUT" ? (string)JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())["name"] : null;
            IResult result = data.Use(root =>
            {
                IResult refused = Authorized(root, f);
                if (refused != null)
                {
                    return (refused, false);
                }
                JsonObject ws = root["websta2"].AsObject();
                string id = (f.Text("StationID") ?? "").Trim();
                JsonObject station = ws["stations"].AsArray().Select(s => s.AsObject()).FirstOrDefault(s => (string)s["id"] == id);
                if (op == "add" && name != null)
                {
                    if (station == null)
                    {
                        station = new JsonObject { ["id"] = id };
                        ws["stations"].AsArray().Add(station);
                    }
                    station["name"] = name;
                    Log("websta2 " + id + " added as \"" + name + "\"");
                    return (Results.Text("OK", "text/plain"), true);
                }
                if (station == null)
                {
                    return (Error(404, "STATION_DOES_NOT_EXIST"), false);
                }
                switch (op)
                {
                    case "checkExists":
                        return (Results.Text("OK", "text/plain"), false);
                    case "getFirmware":
                        return (Firmware(ctx, Convert.FromHexString(f.Text("StationFullID") ?? ""), (string)ws["firmware"]), false);
                    case "getConfigPlan":
                        return (Results.Bytes(Plan((station["plan"] ?? ws["plan"]).AsArray(), (string)station["name"]), "application/octet-stream"), false);
                    case "complete":
                        station["completed"] = DateTime.UtcNow.ToString("o");
                        Log("websta2 " + id + " complete");
                        return (Results.Text("OK", "text/plain"), true);
                }
                return (Results.NotFound(), false);
            });
            await result.ExecuteAsync(ctx);
        });
    }

    /// <summary>
    /// The offered image, "WEBSTA2-FIRMWARE major.minor\n" zero-padded to 10000 bytes (three
    /// chunks), when the station (its full id: [1] major, [2] minor) runs an older version; else
    /// an empty body.
    /// </summary>
    static IResult Firmware(HttpContext ctx, byte[] fullId, string offered)
    {
        int[] v = offered == null ? null : offered.Split('.').Select(int.Parse).ToArray();
        if (v == null || fullId.Length < 3 || fullId[1] * 1000 + fullId[2] >= v[0] * 1000 + v[1])
        {
            return Results.Bytes(new byte[0], "application/octet-stream");
        }
        ctx.Response.Headers["fw-version"] = offered;
        byte[] image = new byte[10000];
        Encoding.ASCII.GetBytes("WEBSTA2-FIRMWARE " + offered + "\n").CopyTo(image, 0);
        return Results.Bytes(image, "application/octet-stream");
    }

    /// <summary>
    /// The plan as UpdatePlan reads it: per step the name length (1 byte), the ASCII name, then
    /// service id, sequence and data length (16 bits, little-endian), then the data.
    /// </summary>
    static byte[] Plan(JsonArray steps, string stationName)
    {
        MemoryStream plan = new MemoryStream();
        foreach (JsonNode step in steps)
        {
            byte[] name = Encoding.ASCII.GetBytes((string)step["name"]);
            byte[] text = Encoding.UTF8.GetBytes(((string)step["text"] ?? "").Replace("{name}", stationName));
            plan.WriteByte((byte)name.Length);
            plan.Write(name);
            foreach (int v in new[] { (int)step["service"], (int)step["seq"], text.Length })
            {
                plan.Write(BitConverter.GetBytes((ushort)v));
            }
            plan.Write(text);
        }
        return plan.ToArray();
    }
}
