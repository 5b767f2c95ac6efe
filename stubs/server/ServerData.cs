// Stand-in for the management server's database (not part of the product): the JSON data file,
// read again for every request, so it can be edited while the stand-in runs, and written back when
// the stand-in hands out an auth token.
using System.Text.Json;
using System.Text.Json.Nodes;

class ServerData
{
    private readonly string file;

    public ServerData(string file)
    {
        this.file = file;
    }

    /// <summary>
    /// Runs change on the current data; saves it when change returns true.
    /// </summary>
    public T Use<T>(Func<JsonObject, (T result, bool changed)> change)
    {
        lock (this)
        {
            JsonObject root = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            var (result, changed) = change(root);
            if (changed)
            {
                File.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            return result;
        }
    }

    public T Read<T>(Func<JsonObject, T> read)
    {
        return Use(root => (read(root), false));
    }

    /// <summary>
    /// The account named by the request, or the default account when the name is empty; null
    /// when no account has that name.
    /// </summary>
    public static JsonObject FindAccount(JsonObject root, string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            name = (string)root["defaultAccount"];
        }
        return root["accounts"].AsArray().Select(a => a.AsObject()).FirstOrDefault(a => (string)a["name"] == name);
    }

    public static bool HasToken(JsonObject account, string token)
    {
        return !string.IsNullOrEmpty(token) && account["tokens"].AsArray().Any(t => (string)t["token"] == token);
    }

    public static string AddToken(JsonObject account, string cellNodeId)
    {
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        account["tokens"].AsArray().Add(new JsonObject { ["token"] = token, ["cellNodeID"] = cellNodeId, ["issued"] = DateTime.UtcNow.ToString("o") });
        return token;
    }
}
