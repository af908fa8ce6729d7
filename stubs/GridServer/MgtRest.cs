// Stand-in for the grid's management REST API, on 127.0.0.1:port (the grid stand-in's --mgt-rest-port): a store of
// two hosts, the local one 127.0.0.1 and a peer 127.0.0.2 (an entry only), both Active at start.
//   GET api/v1/hosts                      [{HostId, NetInterface, IsLocal, Status}]
//   GET api/v1/hosts/{ip}                 the host's details (as above, with AutoJoin)
//   POST api/v1/hosts/{ip}/commands       body "leave" (Leaving, then Inactive) or "join" (Joining, then Active);
//                                         any other command: 400 {code, subcode, message}
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace GridServer;

public sealed class MgtRest : IDisposable
{
    private static readonly TimeSpan TransitionTime = TimeSpan.FromSeconds(2);

    private readonly HttpListener _listener = new HttpListener();
    private readonly ConcurrentDictionary<string, string> _hostStatus = new ConcurrentDictionary<string, string>
    {
        ["127.0.0.1"] = "Active",
        ["127.0.0.2"] = "Active"
    };

    private MgtRest(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>Starts serving the management REST API on 127.0.0.1:port; returns at once.</summary>
    public static MgtRest Start(int port)
    {
        var server = new MgtRest(port);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            try
            {
                Handle(context);
            }
            catch (Exception e)
            {
                Reply(context.Response, 500, JsonSerializer.Serialize(new { code = "500", subcode = "", message = e.Message }));
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest req = context.Request;
        string[] path = req.Url.AbsolutePath.Trim('/').Split('/');
        string body = new StreamReader(req.InputStream).ReadToEnd().Trim();

        if (path.Length < 3 || path[0] != "api" || path[1] != "v1" || path[2] != "hosts")
        {
            Reply(context.Response, 404, "");
        }
        else if (path.Length == 3 && req.HttpMethod == "GET")
        {
            Reply(context.Response, 200, JsonSerializer.Serialize(_hostStatus.Keys.Order().Select(Host)));
        }
        else if (!_hostStatus.ContainsKey(path[3]))
        {
            Reply(context.Response, 404, JsonSerializer.Serialize(new { code = "404", subcode = "", message = $"Host {path[3]} not found." }));
        }
        else if (path.Length == 4 && req.HttpMethod == "GET")
        {
            Reply(context.Response, 200, JsonSerializer.Serialize(Host(path[3]) with { AutoJoin = true }));
        }
        else if (path.Length == 5 && path[4] == "commands" && req.HttpMethod == "POST" && (body == "leave" || body == "join"))
        {
            (string during, string after) = body == "leave" ? ("Leaving", "Inactive") : ("Joining", "Active");
            string ip = path[3];
            _hostStatus[ip] = during;
            _ = Task.Delay(TransitionTime).ContinueWith(_ => _hostStatus.TryUpdate(ip, after, during));
            Reply(context.Response, 200, "");
        }
        else if (path.Length == 5 && path[4] == "commands" && req.HttpMethod == "POST")
        {
            Reply(context.Response, 400, JsonSerializer.Serialize(new { code = "400", subcode = "", message = $"Invalid host command ({body})." }));
        }
        else
        {
            Reply(context.Response, 405, "");
        }
    }

    private HostRecord Host(string ip) => new HostRecord(ip, ip, ip == "127.0.0.1", _hostStatus[ip]);

    private record HostRecord(string HostId, string NetInterface, bool IsLocal, string Status)
    {
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public bool? AutoJoin { get; init; }
    }

    private static void Reply(HttpListenerResponse response, int statusCode, string json)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        response.StatusCode = statusCode;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
