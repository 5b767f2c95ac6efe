// Stand-in for an HTTP proxy that wants a login (not part of the product): it tunnels CONNECT
// requests once they carry the Basic login of the data file's "proxy" entry, and answers 407
// with that entry's realm until then. The client never sends a loopback address through a proxy,
// so the entry's "hosts" names stand for addresses only the proxy reaches (the default data:
// nordevel-server.test is the server stand-in on 127.0.0.1).
using System.Net;
using System.Net.Sockets;
using System.Text;

class AuthProxy
{
    private readonly int port;
    private readonly ServerData data;

    public AuthProxy(int port, ServerData data)
    {
        this.port = port;
        this.data = data;
    }

    public async Task Run()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                // One connection may carry a refused request and then the one with the login.
                while (true)
                {
                    string head = await ReadHead(stream);
                    if (head == null)
                    {
                        return;
                    }
                    string[] lines = head.Split("\r\n");
                    string[] requestLine = lines[0].Split(' ');
                    string login = lines.Skip(1).Where(l => l.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
                        .Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault();
                    string[] target = requestLine[1].Split(':');
                    var (user, password, realm, host) = data.Read(root => ((string)root["proxy"]["user"], (string)root["proxy"]["password"],
                        (string)root["proxy"]["realm"], (string)root["proxy"]["hosts"]?[target[0]] ?? target[0]));
                    string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                    if (login != expected)
                    {
                        Program.Log("proxy: " + lines[0] + " -> 407" + (login == null ? "" : " (wrong login)"));
                        await Write(stream, "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"" + realm + "\"\r\nContent-Length: 0\r\n\r\n");
                        continue;
                    }
                    if (requestLine[0] != "CONNECT")
                    {
                        Program.Log("proxy: " + lines[0] + " -> 501");
                        await Write(stream, "HTTP/1.1 501 Not Implemented\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    using TcpClient upstream = new TcpClient();
                    await upstream.ConnectAsync(host, int.Parse(target[1]));
                    Program.Log("proxy: " + lines[0] + " -> 200 (user " + user + ")");
                    await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    NetworkStream up = upstream.GetStream();
                    await Task.WhenAny(stream.CopyToAsync(up), up.CopyToAsync(stream));
                    return;
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
            }
        }
    }

    /// <summary>
    /// The request line and headers, read byte by byte so nothing after them is consumed; null
    /// when the client closed the connection.
    /// </summary>
    private static async Task<string> ReadHead(NetworkStream stream)
    {
        List<byte> head = new List<byte>();
        byte[] one = new byte[1];
        while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
        {
            if (await stream.ReadAsync(one) == 0)
            {
                return null;
            }
            head.Add(one[0]);
        }
        return Encoding.ASCII.GetString(head.ToArray(), 0, head.Count - 4);
    }

    private static Task Write(NetworkStream stream, string text)
    {
        return stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
    }
}
