// Stand-in for the management server (not part of the product): the key calls of the client's
// KeyServiceClient under /CyberAuditWeb/endpoint/services/nordevel/
// and .../wifi/, and the requests keys send through the client's pass-through (from
// stubs/hid/SimulatedKey.cs: POST endpoint/key/events, GET endpoint/key/config), answered from the
// "keyService" key of the data file:
//   "accounts": per account name { "id", "timezone", "disabled" (its keys are denied) };
//   "keyScript": the version of the key script ("key script v<n>"; the CRC is CRC-32, little-endian);
//   "keyFirmware": { "p<product>": [major, minor] }, key firmware, and radio firmware under the
//   product x 10 (getKeyFirmware makes the image: a text header "KEY-FIRMWARE <product>
//   <major>.<minor>", the product's low byte at byte 32, the version at 128 and 129, 4096 bytes in
//   all); "keyFirmwareFiles": { "p<product>": [major, minor] } the version in the image when it is
//   not the one listed (a wrong file); "commPassword": what unlockCyberkey proves
//   (SHA-256 of the challenge and the password, first 16 bytes); "wifiBundle": the version of the
//   Wi-Fi bundle (a 32-byte header "WIFI-BUNDLE v<n>", then 6000 bytes; the header CRC is CRC-32,
//   little-endian); "missing": names of the calls this server lacks (e.g. "checkKeyScript",
//   "unlockCyberkey"), answered 404 as by an older server;
//   "issueNumbers": issue or mission number -> key number; "keyNumbers": { "name", "person",
//   "doors" (the access profile; without it a configuration fails with a message) };
//   "people": { "name", "pin" (none: the next key makes one), "failedPins" (3 and up: a delay) };
//   "keys": per key serial ("K" and 8 hex digits) { "keyNumber" (the key it was issued as), "plan"
//   (a plan set for it, e.g. "DISABLE" or "PLEASE_RETURN_TO_VAULT"), "vault" }.
// Without a plan set, an issued key is configured and another one issued. Configuring issues the
// key number to the key (refused while another key holds it); DISABLE-<serial> takes it back.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static partial class Program
{
    const string KeyPath = "/CyberAuditWeb/endpoint/";

    static void MapKeys(WebApplication app)
    {
        void Map(string path, string method, Func<HttpContext, Fields, JsonObject, JsonObject, (IResult, bool)> handler)
        {
            app.MapMethods(KeyPath + path, new[] { method }, async ctx =>
            {
                Fields f = await Fields.Read(ctx);
                byte[] body = null;
                if (!ctx.Request.HasFormContentType)
                {
                    MemoryStream buffer = new MemoryStream();
                    await ctx.Request.Body.CopyToAsync(buffer);
                    body = buffer.ToArray();
                }
                IResult result = data.Use(root =>
                {
                    IResult refused = Authorized(root, f);
                    if (refused != null)
                    {
                        return (refused, false);
                    }
                    JsonObject ks = root["keyService"].AsObject();
                    JsonObject account = ks["accounts"][ServerData.FindAccount(root, f.Account)["name"].ToString()]?.AsObject();
                    if (account == null)
                    {
                        return (Error(404, "ACCOUNT_NOT_FOUND"), false);
                    }
                    if (ks["missing"] is JsonArray missing && missing.Any(m => (string)m == path.Split('/').Last()))
                    {
                        return (Results.StatusCode(404), false);
                    }
                    ctx.Items["body"] = body;
                    ctx.Items["root"] = root;
                    return handler(ctx, f, ks, account);
                });
                await result.ExecuteAsync(ctx);
            });
        }
        Map("services/nordevel/getServerInfo", "GET", (ctx, f, ks, account) => (Results.Json(new JsonObject
        {
            ["keyScriptVer"] = (int)ks["keyScript"],
            ["keyScriptCRC"] = Convert.ToHexString(Crc((int)ks["keyScript"])),
            ["wifikeyVbunHeaderCrc"] = Convert.ToHexString(BitConverter.GetBytes(Crc32(Bundle((int)ks["wifiBundle"]).Take(32).ToArray()))),
            ["keyFirmwareByProductID"] = (ks["keyFirmware"] ?? new JsonObject()).DeepClone(),
            ["defaultAccountName"] = (string)((JsonObject)ctx.Items["root"])["defaultAccount"],
        }), false));
        Map("services/nordevel/getCommunicatorInfo", "GET", (ctx, f, ks, account) => (Results.Json(new JsonObject
        {
            ["accountId"] = (int)account["id"],
            ["accountGUID"] = (string)ServerData.FindAccount((JsonObject)ctx.Items["root"], f.Account)["guid"],
            ["timezone"] = (string)account["timezone"],
            ["canProgramLocks"] = false,
        }), false));
        Map("services/wifi/dstInfo", "GET", (ctx, f, ks, account) =>
        {
            TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(f.Text("zone"));
            DateTime now = DateTime.UtcNow;
            return (Results.Text("zone=" + zone.Id + ";offset=" + (int)zone.GetUtcOffset(now).TotalMinutes + ";dst=" + (zone.IsDaylightSavingTime(now) ? 1 : 0), "text/plain"), false);
        });
        Map("services/nordevel/reportStatus", "POST", (ctx, f, ks, account) =>
        {
            Log("key status: " + f.Text("json_data"));
            return (Results.Text("OK", "text/plain"), false);
        });
        Map("services/nordevel/getKeyPlan", "GET", (ctx, f, ks, account) =>
        {
            JsonObject key = Key(ks, f.Text("key_serial"));
            int keyAccount = int.Parse(f.Text("key_account_id") ?? "0");
            string plan = (string)key["plan"] ?? (key["keyNumber"] != null ? "CONFIGURE" : "ISSUE");
            if (account["disabled"] != null && (bool)account["disabled"])
            {
                plan = "DENY_ACCOUNT_DISABLED";
            }
            else if (keyAccount != 0 && !ks["accounts"].AsObject().Any(a => (int)a.Value["id"] == keyAccount))
            {
                plan = "DENY_ACCOUNT_NOT_FOUND";
            }
            JsonObject reply = new JsonObject { ["AccountId"] = (int)account["id"], ["Plan"] = plan };
            if (key["vault"] != null)
            {
                reply["vault_name"] = (string)key["vault"];
            }
            return (Results.Json(reply), false);
        });
        Map("services/nordevel/findKeyNumber", "GET", (ctx, f, ks, account) =>
            (Results.Json(new JsonObject { ["Result"] = (string)ks["issueNumbers"][f.Text("digits") ?? ""] }), false));
        Map("services/nordevel/getKeyInfo", "GET", (ctx, f, ks, account) =>
        {
            JsonObject person = Person(ks, f.Text("keyID"), out JsonObject number, out string personId);
            if (person == null)
            {
                return (Error(404, "KEY_NOT_FOUND"), false);
            }
            return (Results.Json(new JsonObject
            {
                ["keyName"] = (string)number["name"],
                ["personId"] = int.Parse(personId),
                ["personName"] = (string)person["name"],
                ["mustVerifyPIN"] = person["pin"] != null,
                ["mustCreateNewPIN"] = person["pin"] == null,
            }), false);
        });
        Map("services/nordevel/getPINDelay", "GET", (ctx, f, ks, account) =>
        {
            JsonObject person = ks["people"][f.Text("personID") ?? ""]?.AsObject();
            JsonObject reply = new JsonObject();
            if (person != null && (int)(person["failedPins"] ?? 0) >= 3)
            {
                reply["Message"] = "Too many wrong PINs for " + person["name"] + ". Ask your administrator to reset the PIN.";
            }
            return (Results.Json(reply), false);
        });
        Map("services/nordevel/verifyPIN", "POST", (ctx, f, ks, account) =>
        {
            JsonObject person = Person(ks, f.Text("keyID"), out _, out _);
            if (person == null || person["pin"] == null)
            {
                return (Error(404, "KEY_NOT_FOUND"), false);
            }
            bool correct = Crc32(Encoding.UTF8.GetBytes((string)person["pin"])).ToString("X8") == f.Text("pinCRCHex");
            person["failedPins"] = correct ? 0 : (int)(person["failedPins"] ?? 0) + 1;
            return (Results.Json(new JsonObject { ["Correct"] = correct }), true);
        });
        Map("services/nordevel/createPIN", "POST", (ctx, f, ks, account) =>
        {
            JsonObject person = Person(ks, f.Text("keyID"), out _, out _);
            if (person == null)
            {
                return (Error(404, "KEY_NOT_FOUND"), false);
            }
            person["pin"] = f.Text("pinDigits");
            person["failedPins"] = 0;
            return (Results.Text("OK", "text/plain"), true);
        });
        Map("services/nordevel/unlockCyberkey", "POST", (ctx, f, ks, account) =>
        {
            byte[] proof = SHA256.HashData(Convert.FromHexString(f.Text("challenge")).Concat(Encoding.UTF8.GetBytes((string)ks["commPassword"] ?? "")).ToArray());
            return (Results.Bytes(proof.Take(16).ToArray(), "application/octet-stream"), false);
        });
        Map("services/nordevel/getKeyFirmware", "GET", (ctx, f, ks, account) =>
        {
            int product = int.Parse(f.Text("productId") ?? "0");
            JsonArray version = (ks["keyFirmwareFiles"]?["p" + product] ?? ks["keyFirmware"]?["p" + product])?.AsArray();
            if (version == null)
            {
                return (Error(404, "NO_KEY_FIRMWARE"), false);
            }
            byte[] image = new byte[4096];
            Encoding.ASCII.GetBytes("KEY-FIRMWARE " + product + " " + version[0] + "." + version[1] + "\n").CopyTo(image, 0);
            image[32] = (byte)product;
            image[128] = (byte)(int)version[0];
            image[129] = (byte)(int)version[1];
            return (Results.Bytes(image, "application/octet-stream"), false);
        });
        Map("services/nordevel/getKeyScript", "GET", (ctx, f, ks, account) =>
            (Results.Bytes(Encoding.ASCII.GetBytes("key script v" + (int)ks["keyScript"]), "application/octet-stream"), false));
        Map("services/nordevel/getWifiKeyVbun", "GET", (ctx, f, ks, account) =>
            (Results.Bytes(Bundle((int)ks["wifiBundle"]), "application/octet-stream"), false));
        Map("services/wifi/checkKeyScript", "GET", (ctx, f, ks, account) =>
        {
            int version = (int)ks["keyScript"];
            if (f.Text("keyScriptVer") == version.ToString() && f.Text("keyBytecodeCRC") == Convert.ToHexString(Crc(version)))
            {
                return (Results.Bytes(new byte[0], "application/octet-stream"), false);
            }
            return (Results.Bytes(BitConverter.GetBytes(version).Concat(Encoding.ASCII.GetBytes("key script v" + version)).ToArray(), "application/octet-stream"), false);
        });
        Map("key/events", "POST", (ctx, f, ks, account) =>
        {
            byte[] upload = (byte[])ctx.Items["body"];
            if (upload.Length < 8 || Encoding.ASCII.GetString(upload, 0, 4) != "KEVT" || upload.Length != 8 + BitConverter.ToUInt16(upload, 4) * BitConverter.ToUInt16(upload, 6))
            {
                return (Results.Text("not an event upload", "text/plain", null, 400), false);
            }
            Log("key " + ctx.Request.Headers["x-key-serial"] + ": " + BitConverter.ToUInt16(upload, 4) + " events for " + ctx.Request.Headers["configurewith"]);
            return (Results.Bytes(new byte[0], "application/octet-stream"), false);
        });
        Map("key/config", "GET", (ctx, f, ks, account) =>
        {
            string serial = ctx.Request.Headers["x-key-serial"];
            string configureWith = ctx.Request.Headers["configurewith"];
            JsonObject key = Key(ks, serial);
            if (configureWith.StartsWith("DISABLE-"))
            {
                key.Remove("keyNumber");
                ctx.Response.Headers["telldisabled"] = "1";
                Log("key " + serial + " disabled");
                return (Results.Json(new JsonObject { ["disabled"] = true }), true);
            }
            string n = configureWith.StartsWith("K") ? (string)Key(ks, configureWith)["keyNumber"] : configureWith;
            JsonObject number = n == null ? null : ks["keyNumbers"][n]?.AsObject();
            if (number == null)
            {
                return (Results.Text("No key number for " + configureWith, "text/plain", null, 404), false);
            }
            string holder = ks["keys"].AsObject().Where(k => k.Key != serial && (string)k.Value["keyNumber"] == n).Select(k => k.Key).FirstOrDefault();
            if (holder != null)
            {
                return (Results.Text("Key number " + n + " is issued to " + holder, "text/plain", null, 409), false);
            }
            if (number["doors"] == null)
            {
                return (Results.Text("Key " + n + " has no access profile.", "text/plain", null, 500), false);
            }
            key["keyNumber"] = n;
            Log("key " + serial + " configured as " + n);
            return (Results.Json(new JsonObject
            {
                ["keyNumber"] = n,
                ["name"] = (string)number["name"],
                ["account"] = (int)account["id"],
                ["doors"] = number["doors"].DeepClone(),
            }), true);
        });
    }

    /// <summary>
    /// The data of the key with that serial, added when new.
    /// </summary>
    static JsonObject Key(JsonObject ks, string serial)
    {
        JsonObject keys = ks["keys"].AsObject();
        if (keys[serial] == null)
        {
            keys[serial] = new JsonObject();
        }
        return keys[serial].AsObject();
    }

    /// <summary>
    /// The person a key number (or the serial of a key issued as one) belongs to, or null.
    /// </summary>
    static JsonObject Person(JsonObject ks, string keyId, out JsonObject number, out string personId)
    {
        string n = keyId != null && keyId.StartsWith("K") ? (string)ks["keys"][keyId]?["keyNumber"] : keyId;
        number = n == null ? null : ks["keyNumbers"][n]?.AsObject();
        personId = number == null ? null : (string)number["person"];
        return personId == null ? null : ks["people"][personId]?.AsObject();
    }

    static IResult Error(int status, string code)
    {
        return Results.Json(new JsonObject { ["Error"] = code }, statusCode: status);
    }

    static byte[] Crc(int scriptVersion)
    {
        return BitConverter.GetBytes(Crc32(Encoding.ASCII.GetBytes("key script v" + scriptVersion)));
    }

    /// <summary>
    /// The Wi-Fi bundle of that version (as stubs/hid/SimulatedKey.cs makes it).
    /// </summary>
    static byte[] Bundle(int version)
    {
        byte[] bundle = new byte[32 + 6000];
        Encoding.ASCII.GetBytes("WIFI-BUNDLE v" + version).CopyTo(bundle, 0);
        for (int i = 32; i < bundle.Length; i++)
        {
            bundle[i] = (byte)(i * 7 + version);
        }
        return bundle;
    }

    static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
            }
        }
        return ~crc;
    }
}
