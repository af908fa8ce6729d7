// Stand-in for the Azure instance metadata service, on 127.0.0.1: GET metadata/instance/compute/name (the VM's
// name, as text), GET metadata/scheduledevents (the scheduled events document) and POST metadata/scheduledevents
// ({"StartRequests":[{"EventId":…}]}: each approved event is Started). A run sets the events with
// PUT metadata/scheduledevents {"Events":[…]} (not in the real service). Requests without "Metadata: true" get 400.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace AzureMetadata;

public sealed class MetadataServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _name;
    private readonly List<string> _approved = new List<string>();
    private JsonArray _events = new JsonArray();
    private int _incarnation;

    private MetadataServer(int port, string name)
    {
        _name = name;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>Starts serving on 127.0.0.1:port as the VM named <paramref name="name"/>.</summary>
    public static MetadataServer Start(int port, string name)
    {
        var server = new MetadataServer(port, name);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    /// <summary>The EventIds approved so far, in order.</summary>
    public string[] Approved
    {
        get { lock (this) return _approved.ToArray(); }
    }

    /// <summary>Sets the scheduled events served from now on (a JSON array of events).</summary>
    public void SetEvents(JsonArray events)
    {
        lock (this)
        {
            _events = events;
            _incarnation++;
        }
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
                Reply(context.Response, 500, e.Message, "text/plain");
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest req = context.Request;
        string body = new StreamReader(req.InputStream).ReadToEnd();
        if (req.Headers["Metadata"] != "true")
        {
            Reply(context.Response, 400, "Required metadata header not specified", "text/plain");
            return;
        }
        switch (req.Url.AbsolutePath, req.HttpMethod)
        {
            case ("/metadata/instance/compute/name", "GET"):
                Reply(context.Response, 200, _name, "text/plain");
                break;
            case ("/metadata/scheduledevents", "GET"):
                lock (this)
                {
                    var doc = new JsonObject { ["DocumentIncarnation"] = _incarnation, ["Events"] = _events.DeepClone() };
                    Reply(context.Response, 200, doc.ToJsonString(), "application/json");
                }
                break;
            case ("/metadata/scheduledevents", "POST"):
                lock (this)
                {
                    foreach (JsonNode request in JsonNode.Parse(body)["StartRequests"].AsArray())
                    {
                        string eventId = (string)request["EventId"];
                        JsonNode e = _events.FirstOrDefault(ev => (string)ev["EventId"] == eventId);
                        if (e != null)
                        {
                            e["EventStatus"] = "Started";
                            _approved.Add(eventId);
                            _incarnation++;
                        }
                    }
                }
                Reply(context.Response, 200, "", "text/plain");
                break;
            case ("/metadata/scheduledevents", "PUT"):
                SetEvents(JsonNode.Parse(body)["Events"].AsArray());
                Reply(context.Response, 200, "", "text/plain");
                break;
            default:
                Reply(context.Response, 404, "", "text/plain");
                break;
        }
    }

    private static void Reply(HttpListenerResponse response, int statusCode, string body, string contentType)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = statusCode;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
