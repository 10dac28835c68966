// 替身：mihomo 内核的简单替代品，不是真正的代理内核，只监听环回地址。
// 读取 MihomoService 写入的配置（-f），在 external-controller 上提供 /version、/proxies、/proxies/{name}（选择）、
// /proxies/{name}/delay、/configs（模式）与 /connections；混合端口是 HTTP 代理（CONNECT 与普通请求），
// 全局模式经 GLOBAL 所选节点、规则模式经 MATCH 规则所指的策略组（不判断其他规则）、直连模式直接访问目标，
// 节点本身是 HTTP 代理；经过的字节数计入 /connections。
using System.Diagnostics;
using System.Net;
using SyleVia.Stubs;
using YamlDotNet.RepresentationModel;

var stream = new YamlStream();
using (var reader = File.OpenText(args[Array.IndexOf(args, "-f") + 1])) stream.Load(reader);
var root = (YamlMappingNode)stream.Documents[0].RootNode;
YamlNode? Child(YamlMappingNode node, string key) => node.Children.TryGetValue(new YamlScalarNode(key), out var value) ? value : null;
string Text(YamlMappingNode node, string key) => (Child(node, key) as YamlScalarNode)?.Value ?? string.Empty;
IEnumerable<YamlNode> List(YamlMappingNode node, string key) => Child(node, key) is YamlSequenceNode list ? list.Children : [];

// Node servers go through IPAddress.Parse here, so a host name throws at startup, unlike mihomo,
// which accepts domain names for proxy servers.
var nodes = List(root, "proxies").OfType<YamlMappingNode>()
    .ToDictionary(node => Text(node, "name"), node => new IPEndPoint(IPAddress.Parse(Text(node, "server")), int.Parse(Text(node, "port"))));
var groups = List(root, "proxy-groups").OfType<YamlMappingNode>()
    .ToDictionary(group => Text(group, "name"), group => new Group(List(group, "proxies").Select(x => ((YamlScalarNode)x).Value!).ToList()));
groups["GLOBAL"] = new Group(["DIRECT", .. groups.Keys, .. nodes.Keys]);
var matchTarget = List(root, "rules").Select(x => ((YamlScalarNode)x).Value ?? string.Empty)
    .FirstOrDefault(rule => rule.StartsWith("MATCH,", StringComparison.Ordinal))?[6..].Trim() ?? "GLOBAL";
var mode = Text(root, "mode");
long upload = 0, download = 0;

// 名字一直解析到具体节点；DIRECT 或未知名字为直连（null）。
IPEndPoint? Resolve(string name, int depth = 0) =>
    nodes.TryGetValue(name, out var endpoint) ? endpoint
    : depth < 8 && groups.TryGetValue(name, out var group) ? Resolve(group.Now, depth + 1)
    : null;

var mixed = HttpRelay.Listen(int.Parse(Text(root, "mixed-port")));
_ = HttpRelay.ServeAsync(mixed,
    () => mode switch { "direct" => null, "global" => Resolve("GLOBAL"), _ => Resolve(matchTarget) },
    (up, down) => { Interlocked.Add(ref upload, up); Interlocked.Add(ref download, down); });

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls("http://" + Text(root, "external-controller"));
var app = builder.Build();

object View(string name) => groups.TryGetValue(name, out var group)
    ? new { name, type = "Selector", now = (string?)group.Now, all = (List<string>?)group.All, history = Array.Empty<object>() }
    : new { name, type = name == "DIRECT" ? "Direct" : "Http", now = (string?)null, all = (List<string>?)null, history = Array.Empty<object>() };

// The version is fixed text in this stub, while mihomo reports its own build version.
app.MapGet("/version", () => new { version = "stand-in", meta = true });
app.MapGet("/proxies", () => new { proxies = new[] { "DIRECT" }.Concat(nodes.Keys).Concat(groups.Keys).ToDictionary(name => name, View) });
app.MapGet("/proxies/{name}", (string name) =>
    name == "DIRECT" || nodes.ContainsKey(name) || groups.ContainsKey(name) ? Results.Json(View(name)) : Results.NotFound(new { message = "Resource not found" }));
app.MapPut("/proxies/{name}", (string name, Selection body) =>
{
    if (!groups.TryGetValue(name, out var group)) return Results.BadRequest(new { message = "Must be a Selector" });
    if (!group.All.Contains(body.Name ?? string.Empty)) return Results.BadRequest(new { message = "Selector update error: proxy not exist" });
    group.Now = body.Name!;
    return Results.NoContent();
});
app.MapGet("/proxies/{name}/delay", async (string name, string url, int? timeout) =>
{
    var endpoint = Resolve(name);
    using var handler = new HttpClientHandler { Proxy = endpoint is null ? null : new FixedProxy(endpoint), UseProxy = endpoint is not null };
    using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout ?? 5000) };
    var watch = Stopwatch.StartNew();
    try
    {
        using var response = await client.GetAsync(url);
        return response.IsSuccessStatusCode
            ? Results.Json(new { delay = Math.Max(1, (int)watch.ElapsedMilliseconds) })
            : Results.Json(new { message = "An error occurred in the delay test" }, statusCode: 503);
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
    {
        return Results.Json(new { message = "Timeout" }, statusCode: 504);
    }
});
app.MapGet("/configs", () => new Dictionary<string, object> { ["mode"] = mode, ["mixed-port"] = ((IPEndPoint)mixed.LocalEndpoint).Port });
app.MapMethods("/configs", ["PATCH"], (ModeChange body) =>
{
    if (body.Mode is not ("rule" or "global" or "direct")) return Results.BadRequest(new { message = "Body invalid" });
    mode = body.Mode;
    return Results.NoContent();
});
// The connection list is always empty in this stub, unlike mihomo, which lists each open
// connection; only the byte totals are kept.
app.MapGet("/connections", () => new { downloadTotal = Interlocked.Read(ref download), uploadTotal = Interlocked.Read(ref upload), connections = Array.Empty<object>() });

Console.WriteLine($"mihomo 替身已启动：控制接口 {Text(root, "external-controller")}，混合端口 {Text(root, "mixed-port")}，模式 {mode}");
app.Run();

sealed record Selection(string? Name);
sealed record ModeChange(string? Mode);

sealed class Group(List<string> all)
{
    public List<string> All { get; } = all;
    public string Now { get; set; } = all.FirstOrDefault() ?? "DIRECT";
}

/// <summary>测速请求一律经过节点，包括环回地址。</summary>
sealed class FixedProxy(IPEndPoint endpoint) : IWebProxy
{
    public ICredentials? Credentials { get; set; }
    public Uri GetProxy(Uri destination) => new($"http://{endpoint}/");
    public bool IsBypassed(Uri host) => false;
}
