using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

/// <summary>An HttpListener on 127.0.0.1 that hands each request to Handle and writes its JSON answer.</summary>
public abstract class StubServer
{
    public async Task RunAsync(int port)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"{GetType().Name} listening on http://127.0.0.1:{port}/");
        while (true)
        {
            HttpListenerContext ctx = await listener.GetContextAsync();
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        int status;
        byte[] body;
        string type = "application/json";
        try
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            string text = reader.ReadToEnd();
            (status, object? answer) = Handle(ctx.Request, text);
            if (answer is byte[] raw)
            {
                body = raw;
                type = "application/pdf";
            }
            else
            {
                body = Encoding.UTF8.GetBytes(answer is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(answer));
            }
        }
        catch (Exception ex)
        {
            status = 400;
            body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = ex.Message }));
        }

        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    protected abstract (int Status, object? Body) Handle(HttpListenerRequest request, string body);

    protected static (int, object?) Error(int status, string message) => (status, new { error = message });
}
