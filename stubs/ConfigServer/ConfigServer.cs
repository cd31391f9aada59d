// Stand-in for the management server that ConfigUpdater pulls settings from: it serves
// <folder>/<tenant>/<group>.ini to a bearer token, with ETags for conditional requests.
using System.Net;
using System.Security.Cryptography;

namespace Stubs;

public sealed class ConfigServer(string prefix, string folder, string token) : IDisposable
{
    private readonly HttpListener _listener = new() { Prefixes = { prefix } };

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            Answer(context.Request, context.Response);
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        using (response)
        {
            if (request.Headers["Authorization"] != "Bearer " + token)
            {
                response.StatusCode = 401;
                return;
            }
            var path = Path.Combine(folder, request.QueryString["tenant"] ?? "", (request.QueryString["group"] ?? "") + ".ini");
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            var body = File.ReadAllBytes(path);
            var etag = "\"" + Convert.ToHexString(SHA256.HashData(body)) + "\"";
            response.Headers["ETag"] = etag;
            if (request.Headers["If-None-Match"] == etag)
            {
                response.StatusCode = 304;
                return;
            }
            response.ContentType = "text/plain; charset=utf-8";
            response.OutputStream.Write(body);
        }
    }
}
