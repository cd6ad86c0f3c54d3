// Stand-in for the historian's HTTP endpoint (127.0.0.1, HttpListener): SQL over HTTP (POST ?mode=...), the REST
// service on premises (/Historian/v2/) and in the cloud (/cloud/Historian/v2/, bearer token required), and the
// cloud settings request (.../api/settings?name=WWO.NCHUrlV2).
using System.Net;
using System.Text;

namespace Historian;

public sealed class HttpSide
{
    private const string OnPremises = "/Historian/v2/";
    private const string Cloud = "/cloud/Historian/v2/";
    private static readonly string[] SqlModes = { "open", "query", "nonquery", "raw" };
    private readonly Settings settings;
    private readonly ISqlEngine engine;
    private readonly RestService rest;
    private HttpListener listener;

    public HttpSide(Settings settings, HistorianData data, ISqlEngine engine)
    {
        this.settings = settings;
        this.engine = engine;
        rest = new RestService(settings, data);
    }

    /// <summary>Starts listening on 127.0.0.1 (host names 127.0.0.1 and localhost); each request runs on the thread pool.</summary>
    public void Start()
    {
        listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + settings.HttpPort + "/");
        listener.Prefixes.Add("http://localhost:" + settings.HttpPort + "/");
        listener.Start();
        HttpListener current = listener;
        new Thread(() => Accept(current)) { IsBackground = true, Name = "HTTP listener" }.Start();
    }

    public void Stop()
    {
        listener?.Close();
    }

    private void Accept(HttpListener current)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = current.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        HttpAnswer answer;
        try
        {
            answer = Answer(context.Request);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("HTTP request failed: " + e);
            answer = HttpAnswer.Text(500, e.Message);
        }
        try
        {
            answer.Write(context.Response);
        }
        catch (Exception e) when (e is IOException || e is HttpListenerException || e is ObjectDisposedException)
        {
        }
    }

    private HttpAnswer Answer(HttpListenerRequest request)
    {
        string raw = request.RawUrl ?? "/";
        int mark = raw.IndexOf('?');
        string rawPath = mark < 0 ? raw : raw[..mark];
        var query = new HttpQuery(mark < 0 ? null : raw[(mark + 1)..]);
        string path = Uri.UnescapeDataString(rawPath);
        string origin = "http://" + (request.Headers["Host"] ?? "127.0.0.1:" + settings.HttpPort);
        if (request.HttpMethod == "GET" && path.EndsWith("/api/settings", StringComparison.OrdinalIgnoreCase))
        {
            return CloudSettings(query, origin + raw);
        }
        foreach (string prefix in new[] { OnPremises, Cloud })
        {
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (settings.Unavailable)
            {
                return HttpAnswer.Text(503, "The historian REST service is unavailable.");
            }
            string authorization = request.Headers["Authorization"];
            if (prefix == Cloud && (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization[7..].Trim().Length == 0))
            {
                HttpAnswer denied = HttpAnswer.Text(401, "Unauthorized: a bearer token is required.");
                denied.Headers["WWW-Authenticate"] = "Bearer";
                return denied;
            }
            if (request.HttpMethod != "GET")
            {
                return HttpAnswer.Text(405, "Only GET is supported.");
            }
            return rest.Answer(path[prefix.Length..], query, origin + rawPath);
        }
        string mode = query.Get("mode");
        if (request.HttpMethod == "POST" && SqlModes.Contains(mode))
        {
            string sql;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                sql = reader.ReadToEnd();
            }
            return HttpSql.Answer(engine, mode, request.Headers["Authorization"], sql, query.SqlParameters());
        }
        return HttpAnswer.Text(404, "Not found: " + path);
    }

    private HttpAnswer CloudSettings(HttpQuery query, string url)
    {
        if (!string.Equals(query.Get("name"), "WWO.NCHUrlV2", StringComparison.OrdinalIgnoreCase))
        {
            return HttpAnswer.Text(404, "No setting '" + query.Get("name") + "'.");
        }
        if (settings.RedirectSettings && query.Get("redirected") == null)
        {
            var moved = new HttpAnswer { Status = 301 };
            moved.Headers["Location"] = url + "&redirected=1";
            return moved;
        }
        string value = "http://127.0.0.1:" + settings.HttpPort + Cloud;
        string json = settings.SettingsWithoutValue ? "{\"Name\":\"WWO.NCHUrlV2\"}" : "{\"Name\":\"WWO.NCHUrlV2\",\"Value\":\"" + value + "\"}";
        return new HttpAnswer { ContentType = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(json) };
    }
}
