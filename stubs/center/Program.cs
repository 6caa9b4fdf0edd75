// Stand-in for the head office's ("center") HTTP server, not the real one: it serves only the three calls
// that CaldaLin makes, over a data folder that is re-read on every request (one JSON array file per
// content type, e.g. _ITEMSFORDESCKTOP.json; acknowledged branch messages and received/ are kept there).
// Usage: dotnet CenterStub.dll <port> <data folder>
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var folder = args[1];
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
Console.WriteLine("Center stand-in on 127.0.0.1:" + args[0] + ", data in " + folder);
while (true)
{
    var context = listener.GetContext();
    string answer;
    try
    {
        answer = Handle(context.Request);
    }
    catch (Exception e)
    {
        Console.Error.WriteLine("center stand-in: " + e.Message);
        context.Response.StatusCode = 500;
        answer = "{}";
    }
    var body = Encoding.UTF8.GetBytes(answer);
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

string Handle(HttpListenerRequest request)
{
    var path = request.Url.AbsolutePath;
    var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var raw = request.RawUrl.Contains('?') ? request.RawUrl.Substring(request.RawUrl.IndexOf('?') + 1) : "";
    foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
    {
        int eq = pair.IndexOf('=');
        query[eq < 0 ? pair : pair.Substring(0, eq)] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
    }
    if (path.Equals("/mobile/getjsonresult", StringComparison.OrdinalIgnoreCase))
    {
        var type = query["progrestype"];
        var since = ParseDate(query["Date"]);
        var acknowledged = Acknowledged();
        var data = new JsonArray();
        foreach (var record in Load(type).Select(r => r.AsObject()))
        {
            bool wanted = ParseDate(Text(record["CAPIBLOCK_MODIFIEDDATE"])) > since
                && (!query.TryGetValue("extraQuery", out var extra) || Matches(record, extra))
                && !(type == "_BRANCHMESSAGES" && acknowledged.Contains(Text(record["ID"]) + "/" + Text(record["BRANCH"])));
            if (wanted)
            {
                data.Add(record.DeepClone());
            }
        }
        return new JsonObject { ["date_"] = DateTime.Now.ToString("MM.dd.yyyy HH:mm:ss", CultureInfo.InvariantCulture), ["Data"] = data }.ToJsonString();
    }
    if (path.Equals("/mobile/setBranchMessage", StringComparison.OrdinalIgnoreCase))
    {
        if (!Load("_BRANCHMESSAGES").Any(m => Text(m["ID"]) == query["Id"]))
        {
            return "{\"Data\": 0}";
        }
        var acknowledged = Acknowledged();
        acknowledged.Add(query["Id"] + "/" + query["Branch"]);
        File.WriteAllLines(Path.Combine(folder, "acknowledged.txt"), acknowledged);
        return "{\"Data\": 1}";
    }
    if (path.Equals("/api/send/CreateOrder", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
    {
        var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        JsonNode document = null;
        try
        {
            document = JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
        }
        if (document is not JsonObject o || !o.ContainsKey("TABLE_NAME") || !o.ContainsKey("MACHINE_ID"))
        {
            return "{\"Result\": 0}";
        }
        var received = Directory.CreateDirectory(Path.Combine(folder, "received"));
        int n = received.GetFiles("*.json").Length + 1;
        File.WriteAllText(Path.Combine(received.FullName, n + ".json"), text);
        return "{\"Result\": " + n + "}";
    }
    throw new InvalidOperationException("not served: " + request.HttpMethod + " " + path);
}

JsonArray Load(string type)
{
    var file = Path.Combine(folder, Path.GetFileName(type) + ".json");
    return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsArray() : new JsonArray();
}

HashSet<string> Acknowledged()
{
    var file = Path.Combine(folder, "acknowledged.txt");
    return File.Exists(file) ? File.ReadAllLines(file).ToHashSet() : new HashSet<string>();
}

static string Text(JsonNode node)
{
    return node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString() ?? "";
}

static DateTime ParseDate(string text)
{
    return DateTime.ParseExact(text.Replace('.', '/'), "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
}

// extraQuery comes as " AND LOGICALREF IN (1,2)", " AND ITEMS.LOGICALREF IN (..)", " AND USER_DOC_NUMBER IN (..)" or " AND BRANCH=n".
static bool Matches(JsonObject record, string extra)
{
    var m = Regex.Match(extra, @"^\s*AND\s+(?:\w+\.)?(\w+)\s*(?:IN\s*\(([^)]*)\)|=\s*(\S+))\s*$", RegexOptions.IgnoreCase);
    if (!m.Success)
    {
        throw new InvalidOperationException("extraQuery not served: " + extra);
    }
    var values = (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).Split(',').Select(v => v.Trim().Trim('\''));
    return values.Contains(Text(record[m.Groups[1].Value]));
}
