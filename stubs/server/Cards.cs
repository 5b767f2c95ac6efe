// Stand-in for the management server's card service (not part of the product): the calls of the
// client's CardServiceClient under /CyberAuditWeb/services/comm-direct/card/,
// answered from the "cards" key of the data file:
//   "appID"        the DesFire app the server writes on cards (hex), "metadata" its file settings (hex);
//   "known"        the cards: "uid" (hex, as the client sends it), "displayID", "type", "holder" (whom
//                  it is issued to; none = free), "key" (its app key, hex, once written);
//   "issue"        a card-issue session: a tester starts one by setting it to
//                  { "holder": "<name>", "desfire": true|false }; the long poll hands it out (and notes
//                  its "session" id); deleting it ends the session; issuing a card completes it.
// A free card (or one of the same holder) is issued: as it is (desfire false), or after the client
// has written the app (desfire true: a known key, else a new one) and signed it (HMAC-SHA256 of
// "SIG" under the key, first 4 bytes). A card of another holder is refused with a message.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static partial class Program
{
    const string CardPath = "/CyberAuditWeb/services/comm-direct/card/";

    static void MapCards(WebApplication app)
    {
        void Map(string op, Func<HttpContext, Task<IResult>> handler, string method = "POST")
        {
            app.MapMethods(CardPath + op, new[] { method }, async ctx => await (await handler(ctx)).ExecuteAsync(ctx));
        }
        Map("nordevelLongpoll", CardLongPoll, "GET");
        Map("ready", ctx => Card(ctx, true, (root, issue, body) =>
            Results.Bytes(Encoding.ASCII.GetBytes(issue != null ? "READY   " : "ENDED   "), "application/octet-stream")));
        Map("onScan", ctx => Card(ctx, true, (root, issue, body) => CardScanned(ctx, root, issue, body)));
        Map("onWriteSuccess", ctx => Card(ctx, true, CardWritten));
        Map("onError", ctx => Card(ctx, true, (root, issue, body) =>
        {
            Log("card write failed, DesFire error " + ctx.Request.Headers["x-desfire-error"] + ": " + Encoding.UTF8.GetString(body));
            return Results.Ok();
        }));
        Map("getCardInfo", ctx => Card(ctx, false, (root, issue, body) =>
        {
            JsonNode card = KnownCard(root, body);
            string holder = (string)card?["holder"];
            return Results.Json(new
            {
                displayID = (string)card?["displayID"] ?? Convert.ToHexString(body),
                type = (string)card?["type"] ?? "unknown card",
                description = card == null ? "not known to the server" : holder == null ? "not issued" : "issued to " + holder,
            });
        }));
    }

    /// <summary>
    /// Holds the request for up to sec seconds until a card-issue session has been started in the
    /// data; hands it out in the x-card-sess header.
    /// </summary>
    static async Task<IResult> CardLongPoll(HttpContext ctx)
    {
        var f = await Fields.Read(ctx);
        int.TryParse(f.Text("sec"), out int sec);
        DateTime end = DateTime.UtcNow.AddSeconds(Math.Clamp(sec, 0, 60));
        while (true)
        {
            IResult refused = null;
            string session = null;
            try
            {
                (refused, session) = data.Use(root =>
                {
                    IResult refusal = Authorized(root, f);
                    JsonNode issue = root["cards"]?["issue"];
                    if (refusal != null || issue == null || issue["session"] != null)
                    {
                        return ((refusal, (string)null), false);
                    }
                    issue["session"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                    return ((null, (string)issue["session"]), true);
                });
            }
            catch (System.Text.Json.JsonException)
            {
                // The data file caught half-saved by a tester: read again next time.
            }
            if (refused != null)
            {
                return refused;
            }
            if (session != null)
            {
                Log("card-issue session " + session + " handed out");
                ctx.Response.Headers["x-card-sess"] = session;
                return Results.Ok();
            }
            if (DateTime.UtcNow >= end || ctx.RequestAborted.IsCancellationRequested)
            {
                return Results.Ok();
            }
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// An authorized card call with its body: handle gets the data, the open session the request
    /// names (null when inSession and it is not the open one) and the body; its changes are saved.
    /// </summary>
    static async Task<IResult> Card(HttpContext ctx, bool inSession, Func<JsonObject, JsonObject, byte[], IResult> handle)
    {
        var f = await Fields.Read(ctx);
        MemoryStream body = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(body);
        string sess = ctx.Request.Headers["x-card-sess"];
        return data.Use(root =>
        {
            IResult refused = Authorized(root, f);
            if (refused != null)
            {
                return (refused, false);
            }
            string before = root.ToJsonString();
            JsonObject issue = root["cards"]?["issue"] as JsonObject;
            if (issue != null && (!inSession || sess == null || (string)issue["session"] != sess))
            {
                issue = null;
            }
            IResult result = handle(root, issue, body.ToArray());
            return (result, root.ToJsonString() != before);
        });
    }

    static IResult CardScanned(HttpContext ctx, JsonObject root, JsonObject issue, byte[] uid)
    {
        if (issue == null)
        {
            return Results.Bytes(new byte[0], "application/octet-stream");  // the session is over
        }
        JsonNode card = KnownCard(root, uid);
        string holder = (string)issue["holder"];
        string displayID = (string)card?["displayID"] ?? Convert.ToHexString(uid);
        string owner = (string)card?["holder"];
        if (owner != null && owner != holder)
        {
            return Results.Json(new { result = 1, errmsg = "Card " + displayID + " is already issued to " + owner + "." });
        }
        ctx.Response.Headers.Append("x-card-str", displayID + " (" + holder + ")");
        if (issue["desfire"]?.GetValue<bool>() != true)
        {
            IssueCard(root, uid, null);
            return Results.Json(new { result = 2 });
        }
        byte[] key = card?["key"] != null ? Convert.FromHexString((string)card["key"]) : RandomNumberGenerator.GetBytes(16);
        issue["pending"] = new JsonObject { ["uid"] = Convert.ToHexString(uid), ["key"] = Convert.ToHexString(key) };
        JsonNode cards = root["cards"];
        return Results.Json(new
        {
            result = 3,
            ev3 = new
            {
                appID = Convert.ToUInt32((string)cards["appID"], 16),
                secret = Convert.ToBase64String(key),
                uid12 = Convert.ToBase64String(Uid12(uid)),
                metadata = Convert.ToBase64String(Convert.FromHexString((string)cards["metadata"] ?? "")),
            },
        });
    }

    /// <summary>
    /// Body: the uid12 and the 4-byte signature of the app the card got in onScan.
    /// </summary>
    static IResult CardWritten(JsonObject root, JsonObject issue, byte[] body)
    {
        JsonNode pending = issue?["pending"];
        if (pending == null || body.Length != 16)
        {
            return Results.Text("no card being written in this session", "text/plain", null, 400);
        }
        byte[] uid = Convert.FromHexString((string)pending["uid"]);
        byte[] key = Convert.FromHexString((string)pending["key"]);
        byte[] signature = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("SIG"))[..4];
        if (!body.AsSpan(0, 12).SequenceEqual(Uid12(uid)) || !body.AsSpan(12).SequenceEqual(signature))
        {
            return Results.Text("the card or its signature does not match", "text/plain", null, 400);
        }
        IssueCard(root, uid, key);
        return Results.Ok();
    }

    /// <summary>
    /// Records the card as issued to the session's holder and completes the session.
    /// </summary>
    static void IssueCard(JsonObject root, byte[] uid, byte[] key)
    {
        JsonObject cards = root["cards"].AsObject();
        JsonObject card = KnownCard(root, uid) as JsonObject;
        if (card == null)
        {
            card = new JsonObject { ["uid"] = Convert.ToHexString(uid), ["displayID"] = Convert.ToHexString(uid), ["type"] = "card" };
            cards["known"].AsArray().Add(card);
        }
        card["holder"] = (string)cards["issue"]["holder"];
        if (key != null)
        {
            card["key"] = Convert.ToHexString(key);
        }
        Log("card " + card["displayID"] + " issued to " + card["holder"]);
        cards.Remove("issue");
    }

    static JsonNode KnownCard(JsonObject root, byte[] uid)
    {
        string hex = Convert.ToHexString(uid);
        return root["cards"]?["known"]?.AsArray().FirstOrDefault(c => string.Equals((string)c["uid"], hex, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The UID as the enroller addresses the card: its length, then the UID, zero-padded to 12.
    /// </summary>
    static byte[] Uid12(byte[] uid)
    {
        byte[] uid12 = new byte[12];
        uid12[0] = (byte)Math.Min(uid.Length, 11);
        Array.Copy(uid, 0, uid12, 1, uid12[0]);
        return uid12;
    }
}
