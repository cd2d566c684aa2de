// Stand-in server for the calendar services that the plug-ins call (Google Calendar, Microsoft Graph,
// Exchange Web Services). It listens on 127.0.0.1, serves calendars and events from one JSON data
// file, checks the credentials that the file holds, and filters events by the requested window.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace StandIn.Server;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonElement _data;

    public Uri BaseAddress { get; }

    /// <param name="port">0: a free port that the system picks.</param>
    public StandInServer(string dataFile, int port = 0)
    {
        _data = JsonDocument.Parse(File.ReadAllText(dataFile)).RootElement;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        // Plain HTTP on loopback, where the real services are reached over HTTPS, so clients need
        // an http base address pointed here.
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        Task.Run(Serve);
    }

    private async Task Serve()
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
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            var handled = GoogleCalendarApi.TryHandle(context, _data) ||
                          GraphApi.TryHandle(context, _data) ||
                          ExchangeWebServices.TryHandle(context, _data);
            if (!handled)
                Respond(context, 404, "text/plain", "not found");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            Respond(context, 500, "text/plain", e.Message);
        }
    }

    internal static void Respond(HttpListenerContext context, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>The bearer token of the request, or null.</summary>
    internal static string BearerToken(HttpListenerRequest request)
    {
        var authorization = request.Headers["Authorization"];
        return authorization != null && authorization.StartsWith("Bearer ") ? authorization["Bearer ".Length..] : null;
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-data.json");
        using var server = new StandInServer(dataFile, args.Length > 1 ? int.Parse(args[1]) : 8765);
        Console.WriteLine($"serving {dataFile} at {server.BaseAddress}; Ctrl+C stops");
        Task.Delay(-1).Wait();
    }
}
