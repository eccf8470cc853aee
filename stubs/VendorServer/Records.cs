// Stand-in for the maker's servers: what the clients report, kept as one JSON line per request in data/records/<name>.jsonl.
using System.Text.Json.Nodes;

namespace VendorServer;

internal sealed class Records(string folder)
{
    private readonly object _gate = new();

    public string Folder => folder;

    /// <summary>Appends the body with the time it arrived; returns how many lines the record now holds.</summary>
    public int Append(string name, JsonObject body)
    {
        body["receivedUtc"] = DateTime.UtcNow.ToString("O");
        lock (_gate)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(PathOf(name), body.ToJsonString() + "\n");
            return File.ReadLines(PathOf(name)).Count();
        }
    }

    public List<JsonObject> Read(string name)
    {
        lock (_gate)
        {
            return File.Exists(PathOf(name))
                ? File.ReadLines(PathOf(name)).Where(l => l.Length > 0).Select(l => JsonNode.Parse(l)!.AsObject()).ToList()
                : [];
        }
    }

    private string PathOf(string name) => Path.Combine(folder, name + ".jsonl");
}
