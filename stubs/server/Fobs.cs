// Stand-in for the management server's fob service (not part of the product): the calls of the
// client's FobServerClient under /CyberAuditWeb/services/comm-direct/fob/ (version, initialize,
// lookup, reportStatus, add, reportConfig, reportFirmware), answered from the "fobs" key of the
// data file:
//   "enabled"       false: the account may not sync fobs;
//   "firmware"      the fob firmware (major.minor) offered to fobs that run an older one;
//   "systemCode", "configId", "accessCode" { "key", "value" } (base64), "files" [{ "slot", "text" }]:
//                   the configuration every fob gets; "clockReported", "utcOffset" (minutes) its clock;
//   "logins"        the login numbers: { "number", "name", "mayAdd": true (may add fobs and locks) };
//   "known"         the fobs: "id" (the 8 hex digits of its serial), "holder", and set here: "configId"
//                   (the one it holds), "firmware", "events" (uploaded in all); a tester sets
//                   "delete": true to have the next sync delete it from the fob and then from here,
//                   and "oldAccessCode" { "key", "value" } (base64) to send it as the old code that a
//                   fob of another system opens with; "refuseStatus" a text the next status reports of
//                   that fob are refused with.
// The client names a fob by its whole id (16 hex digits: product, firmware, features, serial).
// Replies are JSON; a refusal has "reason" (missing_fob: an unknown fob) and "detail".
using System.Text;
using System.Text.Json.Nodes;

static partial class Program
{
    const string FobPath = "/CyberAuditWeb/services/comm-direct/fob/";

    static void MapFobs(WebApplication app)
    {
        void Map(string op, string method, Func<JsonObject, Fields, byte[], (IResult, bool)> handle)
        {
            app.MapMethods(FobPath + op, new[] { method }, async ctx =>
            {
                var f = await Fields.Read(ctx);
                MemoryStream body = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(body);
                await data.Use(root => Authorized(root, f) is IResult refused ? (refused, false) : handle(root["fobs"].AsObject(), f, body.ToArray())).ExecuteAsync(ctx);
            });
        }
        app.MapGet(FobPath + "version", () => Results.Json(new { version = 1 }));
        Map("initialize", "POST", (fobs, f, body) => ((bool?)fobs["enabled"] == false ? FobRefusal(403, "no_permission", "This account may not sync fobs.") : FobReply(new JsonObject()), false));
        Map("lookup", "GET", (fobs, f, body) => KnownFob(fobs, f, fob =>
        {
            JsonObject reply = new JsonObject { ["fob"] = new JsonObject { ["description"] = fob["holder"] == null ? "not issued" : "issued to " + (string)fob["holder"] } };
            string[] offered = ((string)fobs["firmware"]).Split('.');
            byte[] id = Convert.FromHexString(f.Text("serial"));
            if (id[1] * 256 + id[2] < int.Parse(offered[0]) * 256 + int.Parse(offered[1]))
            {
                byte[] image = new byte[2048];
                Encoding.ASCII.GetBytes("FOB-FIRMWARE " + (string)fobs["firmware"] + "\n").CopyTo(image, 0);
                reply["firmware"] = new JsonArray(new JsonObject { ["type"] = "fob", ["data"] = Convert.ToBase64String(image) });
            }
            return (FobReply(reply), false);
        }));
        Map("reportStatus", "POST", (fobs, f, body) => KnownFob(fobs, f, fob => fob["refuseStatus"] != null
            ? (FobRefusal(503, "unavailable", (string)fob["refuseStatus"]), false) : FobStatus(fobs, f, body, fob)));
        Map("add", "POST", AddFob);
        Map("reportConfig", "POST", (fobs, f, body) => KnownFob(fobs, f, fob =>
        {
            if (fob["delete"] != null && (bool)fob["delete"] && f.Text("fobConfigId") == "0")
            {
                fobs["known"].AsArray().Remove(fob);
                Log("fob " + (string)fob["id"] + " deleted");
            }
            else
            {
                fob["configId"] = long.Parse(f.Text("fobConfigId"));
                Log("fob " + (string)fob["id"] + " holds config " + f.Text("fobConfigId"));
            }
            return (FobReply(new JsonObject()), true);
        }));
        Map("reportFirmware", "POST", (fobs, f, body) => KnownFob(fobs, f, fob =>
        {
            Log("fob " + (string)fob["id"] + " firmware " + f.Text("firmware") + " upgraded to " + (string)fobs["firmware"]);
            fob["firmware"] = (string)fobs["firmware"];
            return (FobReply(new JsonObject()), true);
        }));
    }

    /// <summary>
    /// Takes the fob's events (16 bytes each); tells it the time, and the configuration when it
    /// holds another one or is to be deleted.
    /// </summary>
    static (IResult, bool) FobStatus(JsonObject fobs, Fields f, byte[] events, JsonObject fob)
    {
        int count = events.Length / 16;
        fob["events"] = ((int?)fob["events"] ?? 0) + count;
        fob["configId"] = long.Parse(f.Text("configId"));
        bool delete = fob["delete"] != null && (bool)fob["delete"];
        Log("fob " + (string)fob["id"] + ": " + count + " events, " + f.Text("batteryMillivolts") + " mV, config " + f.Text("configId"));
        DateTime now = DateTime.UtcNow;
        JsonObject reply = new JsonObject
        {
            ["status"] = new JsonObject { ["summary"] = count + " events uploaded (" + (int)fob["events"] + " in all)" },
            ["date_time"] = new JsonObject { ["year"] = now.Year, ["month"] = now.Month, ["day"] = now.Day, ["hour"] = now.Hour, ["minute"] = now.Minute, ["second"] = now.Second },
            ["utc_offset"] = (int?)fobs["utcOffset"] ?? 0,
            ["dst_offset"] = 0,
            ["clock_reported"] = (bool?)fobs["clockReported"] ?? false,
            ["want_reset"] = delete,
        };
        if (delete || (long)fob["configId"] != (long)fobs["configId"])
        {
            reply["config"] = new JsonObject
            {
                ["system_code"] = (string)fobs["systemCode"],
                ["config_id"] = (long)fobs["configId"],
                ["account_enabled"] = true,
                ["key_enabled"] = !delete,
                ["access_code_key"] = (string)fobs["accessCode"]["key"],
                ["access_code_value"] = (string)fobs["accessCode"]["value"],
                ["old_access_code_key"] = (string)fob["oldAccessCode"]?["key"],
                ["old_access_code_value"] = (string)fob["oldAccessCode"]?["value"],
                ["delete"] = delete,
                ["files"] = new JsonArray(fobs["files"].AsArray().Where(file => !delete).Select(file => (JsonNode)new JsonObject
                {
                    ["slot"] = (int)file["slot"],
                    ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)file["text"])),
                }).ToArray()),
            };
        }
        return (FobReply(reply), true);
    }

    static (IResult, bool) AddFob(JsonObject fobs, Fields f, byte[] body)
    {
        string number = f.Text("loginNumber");
        JsonNode login = fobs["logins"].AsArray().FirstOrDefault(l => (string)l["number"] == number);
        if (login == null)
        {
            return (FobRefusal(404, "add_refused", "555 Login number " + number + " does not exist."), false);
        }
        if ((bool?)login["mayAdd"] != true)
        {
            return (FobRefusal(403, "add_refused", "434 Login number " + number + " may not add fobs."), false);
        }
        string id = FobId(f);
        if (fobs["known"].AsArray().All(k => (string)k["id"] != id))
        {
            fobs["known"].AsArray().Add(new JsonObject { ["id"] = id, ["holder"] = (string)login["name"], ["configId"] = 0 });
            Log("fob " + id + " added for " + (string)login["name"]);
        }
        return (FobReply(new JsonObject()), true);
    }

    static (IResult, bool) KnownFob(JsonObject fobs, Fields f, Func<JsonObject, (IResult, bool)> found)
    {
        string id = FobId(f);
        JsonObject fob = fobs["known"].AsArray().Select(k => k.AsObject()).FirstOrDefault(k => (string)k["id"] == id);
        return fob == null ? (FobRefusal(404, "missing_fob", null), false) : found(fob);
    }

    /// <summary>
    /// The fob's serial: the last 8 of the 16 hex digits the client names it by.
    /// </summary>
    static string FobId(Fields f)
    {
        string serial = f.Text("serial") ?? "";
        return serial.Length == 16 ? serial.Substring(8).ToUpperInvariant() : serial;
    }

    static IResult FobReply(JsonObject reply)
    {
        reply["success"] = true;
        return Results.Text(reply.ToJsonString(), "application/json");
    }

    static IResult FobRefusal(int status, string reason, string detail)
    {
        return Results.Text(new JsonObject { ["success"] = false, ["reason"] = reason, ["detail"] = detail }.ToJsonString(), "application/json", null, status);
    }
}
