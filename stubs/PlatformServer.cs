using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace Stubs;

/// <summary>
/// Stand-in for the platform that e-order and e-delivery send documents to. It checks each
/// document, keeps it under an id of its own and gives it back on GET.
/// </summary>
public sealed class PlatformServer : StubServer
{
    private readonly ConcurrentDictionary<string, JsonNode> _documents = new();
    private int _lastId;

    protected override (int Status, object? Body) Handle(HttpListenerRequest request, string body)
    {
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "GET" && path.StartsWith("/api/documents/"))
        {
            return _documents.TryGetValue(path["/api/documents/".Length..], out JsonNode? doc)
                ? (200, doc)
                : Error(404, "няма такъв документ");
        }

        if (request.HttpMethod != "POST" || path != "/api/documents")
            return Error(404, "непознат адрес");

        if (string.IsNullOrWhiteSpace(request.Headers["X-Eik-Token"]))
            return Error(401, "липсва X-Eik-Token");

        JsonNode document = JsonNode.Parse(body) ?? throw new FormatException("празна заявка");
        if ((long?)document["documentNumber"] is not > 0)
            return Error(400, "липсва номер на документа");
        if (string.IsNullOrWhiteSpace((string?)document["seller"]?["bulstat"]))
            return Error(400, "липсва ЕИК на изпращача");
        if (document["lines"] is not JsonArray lines || lines.Count == 0)
            return Error(400, "документът няма редове");
        if (lines.Any(l => (double?)l?["quantity"] is not > 0))
            return Error(400, "ред без количество");

        string id = "D" + Interlocked.Increment(ref _lastId).ToString("D6");
        document["token"] = request.Headers["X-Eik-Token"];
        _documents[id] = document;
        return (201, new { id });
    }
}
