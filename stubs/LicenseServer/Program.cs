// Stand-in for the licence server, which can't be had here: a tiny HTTP server on 127.0.0.1
// that answers every licence request (activate, refresh, deactivate, trial) with a refusal, so
// the program's licence calls run through HttpLicenseApi and never yield a licence.
// Start: dotnet run --project stubs/LicenseServer [-- PORT]   (default port 5180)
// and point the program at it: NORBEMEX_LICENSE_SERVER=http://127.0.0.1:5180/
using System.Net;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 5180;
using HttpListener listener = RefusingLicenseServer.Start(port);
Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/ refuses every request. Ctrl+C ends.");
await Task.Delay(Timeout.Infinite);

public static class RefusingLicenseServer
{
    /// <summary>Answers on http://127.0.0.1:{port}/ until the returned listener is stopped.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { break; }
                Refuse(context.Response);
            }
        });
        return listener;
    }

    /// <summary>Every request gets the same refusal: the key (or licence) is not known.</summary>
    private static void Refuse(HttpListenerResponse response)
    {
        byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"invalid_key\"}");
        response.StatusCode = (int)HttpStatusCode.Forbidden;
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }
}
