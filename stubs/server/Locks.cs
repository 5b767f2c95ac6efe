// Stand-in for the management server (not part of the product): the lock-programming calls of
// the client's KeyProgrammingSession (addProgrammerKey,
// getLockProgrammerFirmware, getLockConfig, saveLockStatus, getGen2LockConfigPlan,
// saveGen2LockEvents, finishGen2LockConfig), answered from the "lockProgramming" key of the data:
//   "programmerFirmware": the version of the image offered to lock programmers (none: no image);
//   "programmers": per programmer id (16 hex digits) { "key", "registered" } (set here);
//   "locks": per lock serial (8 hex digits) either { "password" (16 hex digits), "config" (text,
//   the 128-byte configuration) } for a first-generation lock, or { "plan" (JSON object, the
//   configuration a second-generation lock gets) }; what was saved for it is added here.
using System.Text;
using System.Text.Json.Nodes;

static partial class Program
{
    static void MapLocks(WebApplication app)
    {
        void Map(string call, Func<Fields, JsonObject, (IResult, bool)> handler)
        {
            app.MapPost(Cellnode + call, async ctx =>
            {
                Fields f = await Fields.Read(ctx);
                await data.Use(root => Authorized(root, f) is IResult refused ? (refused, false) : handler(f, root["lockProgramming"].AsObject())).ExecuteAsync(ctx);
            });
        }

        // The programmer gets a key id: product code 0x50, then its own serial.
        Map("addProgrammerKey.do", (f, lp) =>
        {
            string hw = (f.Text("hwSerial") ?? "").ToUpperInvariant();
            if (hw.Length != 16)
            {
                return (Refuse(4, "BAD_REQUEST"), false);
            }
            string key = "50000000" + hw[8..];
            lp["programmers"][hw] = new JsonObject { ["key"] = key, ["registered"] = DateTime.UtcNow.ToString("o") };
            Log("lock programmer " + hw + " registered, key " + key);
            return (Results.Bytes(Convert.FromHexString(key), "application/octet-stream"), true);
        });

        // The image: 131586 bytes, [63][1][67][major][minor], then a filler pattern.
        Map("getLockProgrammerFirmware.do", (f, lp) =>
        {
            byte[] image = new byte[0];
            if (lp["programmerFirmware"] != null)
            {
                string[] version = ((string)lp["programmerFirmware"]).Split('.');
                image = new byte[131586];
                for (int i = 5; i < image.Length; i++)
                {
                    image[i] = (byte)i;
                }
                new byte[] { 63, 1, 67, byte.Parse(version[0]), byte.Parse(version[1]) }.CopyTo(image, 0);
            }
            return (Results.Bytes(image, "application/octet-stream"), false);
        });

        // [password 8][8 zeros][configuration 128]; only a registered programmer with its key asks.
        Map("getLockConfig.do", (f, lp) =>
        {
            JsonObject programmer = lp["programmers"][(f.Text("hwSerial") ?? "").ToUpperInvariant()]?.AsObject();
            if (programmer == null || !string.Equals((string)programmer["key"], f.Text("keySerial"), StringComparison.OrdinalIgnoreCase))
            {
                return (Refuse(8, "PROGRAMMING_JOB_NOT_FOUND"), false);
            }
            JsonObject found = FindLock(lp, f.Text("lockSerial"));
            if (found == null || found["password"] == null)
            {
                return (Refuse(23, "LOCK_ADDITION_DENIED"), false);
            }
            byte[] record = new byte[144];
            Convert.FromHexString((string)found["password"]).CopyTo(record, 0);
            byte[] config = Encoding.UTF8.GetBytes((string)found["config"] ?? "");
            Array.Copy(config, 0, record, 16, Math.Min(config.Length, 128));
            Log("lock " + f.Text("lockSerial") + " configuration sent");
            return (Results.Bytes(record, "application/octet-stream"), false);
        });

        // The 49-byte status (serial at 1..4), then the 7-byte event records up to the end record.
        Map("saveLockStatus.do", (f, lp) =>
        {
            byte[] status = f.Bytes("lockStatus") ?? new byte[0];
            JsonObject found = status.Length >= 56 ? FindLock(lp, Convert.ToHexString(status, 1, 4)) : null;
            if (found == null)
            {
                return (Refuse(4, "BAD_LOCK_STATUS"), false);
            }
            int events = (status.Length - 49) / 7 - 1;
            found["status"] = Convert.ToHexString(status, 0, 49);
            found["eventsSaved"] = ((int?)found["eventsSaved"] ?? 0) + events;
            Log("lock " + Convert.ToHexString(status, 1, 4) + " status saved, " + events + " events");
            return (Results.Text("OK", "text/plain"), true);
        });

        // The plan: the lock's "plan" object with its serial, as JSON text.
        Map("getGen2LockConfigPlan.do", (f, lp) =>
        {
            JsonObject found = Gen2Lock(lp, f);
            if (found == null || found["plan"] == null)
            {
                return (Refuse(23, "LOCK_ADDITION_DENIED"), false);
            }
            JsonObject plan = found["plan"].DeepClone().AsObject();
            plan["lock"] = Convert.ToHexString(f.Bytes("lockPublicInfo"), 4, 4);
            return (Results.Bytes(Encoding.UTF8.GetBytes(plan.ToJsonString()), "application/octet-stream"), false);
        });

        // 10-byte events.
        Map("saveGen2LockEvents.do", (f, lp) =>
        {
            JsonObject found = Gen2Lock(lp, f);
            byte[] events = f.Bytes("eventData") ?? new byte[0];
            if (found == null || events.Length % 10 != 0)
            {
                return (Refuse(4, "BAD_LOCK_EVENTS"), false);
            }
            found["eventsSaved"] = ((int?)found["eventsSaved"] ?? 0) + events.Length / 10;
            Log("lock " + Convert.ToHexString(f.Bytes("lockPublicInfo"), 4, 4) + " events saved, " + events.Length / 10 + " from " + f.Text("downloaderSerial"));
            return (Results.Text("OK", "text/plain"), true);
        });

        Map("finishGen2LockConfig.do", (f, lp) =>
        {
            JsonObject found = Gen2Lock(lp, f);
            if (found == null)
            {
                return (Refuse(23, "LOCK_ADDITION_DENIED"), false);
            }
            found["configured"] = DateTime.UtcNow.ToString("o");
            Log("lock " + Convert.ToHexString(f.Bytes("lockPublicInfo"), 4, 4) + " configuration finished by " + f.Text("programmerID"));
            return (Results.Text("OK", "text/plain"), true);
        });
    }

    static JsonObject FindLock(JsonObject lp, string serial)
    {
        return lp["locks"][(serial ?? "").ToUpperInvariant()]?.AsObject();
    }

    /// <summary>
    /// The lock named by lockPublicInfo ([lock id 8]..., the serial at 4..7).
    /// </summary>
    static JsonObject Gen2Lock(JsonObject lp, Fields f)
    {
        byte[] info = f.Bytes("lockPublicInfo");
        return info == null || info.Length < 8 ? null : FindLock(lp, Convert.ToHexString(info, 4, 4));
    }
}
