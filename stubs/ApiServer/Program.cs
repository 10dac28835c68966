// 替身：辰星服务端后台（账号登录、计费与订阅）的简单替代品，不是真实服务，只监听环回地址。
// 账号、令牌与订单都只保存在内存中；订单不会自己变成已支付，只有测试调用
// POST /testing/orders/{orderNo}/pay 才会支付并授予套餐会员。订阅里的节点是本进程在环回端口上运行的 HTTP 中继。
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using QRCoder;
using SyleVia.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var accounts = new ConcurrentDictionary<string, Account>(StringComparer.Ordinal);
var tokens = new ConcurrentDictionary<string, Account>(StringComparer.Ordinal);
var orders = new ConcurrentDictionary<string, Order>(StringComparer.Ordinal);
Plan[] plans =
[
    new("month", "月度会员", false, 30, "¥25", 2500, 200L << 30, 3),
    new("quarter", "季度会员", false, 90, "¥68", 6800, 600L << 30, 3),
    new("year", "年度会员", false, 365, "¥238", 23800, 0, 5),
    new("lifetime", "永久会员", true, 0, "¥598", 59800, 0, 5)
];

// 节点：三个可用的环回中继，以及一个维护中的节点（端口上没有服务）。
var relays = new[] { ("日本东京01", "日本 · 东京", "JP"), ("美国俄勒冈01", "美国 · 俄勒冈", "US"), ("香港01", "中国香港", "HK") }
    .Select(node =>
    {
        var listener = HttpRelay.Listen(0);
        _ = HttpRelay.ServeAsync(listener, () => null);
        return new Node(node.Item1, node.Item2, node.Item3, ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
    }).ToList();
var closed = HttpRelay.Listen(0);
relays.Add(new Node("新加坡01", "新加坡 · 维护中", "SG", ((System.Net.IPEndPoint)closed.LocalEndpoint).Port));
closed.Stop();

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
string BearerToken(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : string.Empty;
}
Account? Authenticate(HttpRequest request) => tokens.TryGetValue(BearerToken(request), out var account) ? account : null;
object UserView(Account account, HttpRequest request) => new
{
    account = account.Phone,
    disabled = false,
    membership = account.Membership,
    subscriptionUrl = $"{BaseUrl(request)}/sub/{account.SubscriptionKey}"
};
object SignIn(Account account, HttpRequest request)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = account;
    return new { token, user = UserView(account, request) };
}
object OrderView(Order order) => new
{
    orderNo = order.OrderNo,
    status = order.Status,
    planName = order.Plan.Name,
    amountFen = order.Plan.AmountFen,
    method = order.Method,
    paymentUrl = order.PaymentUrl
};

var api = app.MapGroup("/api/v1");
api.MapGet("/plans", () => plans.Select(plan => new
{
    plan.Id, plan.Name, plan.Lifetime, plan.DurationDays, plan.PriceText, plan.TrafficBytes, plan.DeviceLimit
}));

api.MapPost("/auth/register", (Credentials body, HttpRequest request) =>
{
    if (string.IsNullOrWhiteSpace(body.Account) || string.IsNullOrEmpty(body.Password)) return Error(400, "请输入账号和密码");
    var account = new Account(body.Account.Trim(), Hash(body.Password));
    return accounts.TryAdd(account.Phone, account) ? Results.Json(SignIn(account, request)) : Error(409, "该手机号码已经注册，请直接登录");
});

api.MapPost("/auth/login", (Credentials body, HttpRequest request) =>
    accounts.TryGetValue(body.Account?.Trim() ?? string.Empty, out var account) && account.PasswordHash == Hash(body.Password ?? string.Empty)
        ? Results.Json(SignIn(account, request))
        : Error(401, "账号或密码错误"));

api.MapPost("/auth/logout", (HttpRequest request) =>
    tokens.TryRemove(BearerToken(request), out _) ? Results.NoContent() : Error(401, "登录已失效，请重新登录"));

api.MapGet("/me", (HttpRequest request) =>
    Authenticate(request) is { } account ? Results.Json(UserView(account, request)) : Error(401, "登录已失效，请重新登录"));

api.MapGet("/nodes", (HttpRequest request) => Authenticate(request) is null
    ? Error(401, "登录已失效，请重新登录")
    : Results.Json(relays.Select((node, index) => new { id = index + 1, name = node.Name, region = node.Region, flag = node.Flag })));

api.MapPost("/orders", (OrderRequest body, HttpRequest request) =>
{
    if (Authenticate(request) is not { } account) return Error(401, "登录已失效，请重新登录");
    if (plans.FirstOrDefault(plan => plan.Id == body.PlanId) is not { } plan) return Error(404, "套餐不存在");
    if (body.Method is not ("alipay" or "wechat")) return Error(400, "不支持的支付方式");
    var orderNo = "SV" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + RandomNumberGenerator.GetInt32(100000, 999999);
    var paymentUrl = body.Method == "alipay" ? $"{BaseUrl(request)}/pay/{orderNo}" : "weixin://wxpay/bizpayurl?pr=" + orderNo;
    var order = orders[orderNo] = new Order(orderNo, account, plan, body.Method, paymentUrl);
    return Results.Json(OrderView(order));
});

api.MapGet("/orders/{orderNo}", (string orderNo, HttpRequest request) =>
    Authenticate(request) is not { } account ? Error(401, "登录已失效，请重新登录")
    : orders.TryGetValue(orderNo, out var order) && order.Owner == account ? Results.Json(OrderView(order))
    : Error(404, "订单不存在"));

api.MapGet("/orders/{orderNo}/qrcode", (string orderNo, HttpRequest request) =>
{
    if (Authenticate(request) is not { } account) return Error(401, "登录已失效，请重新登录");
    if (!orders.TryGetValue(orderNo, out var order) || order.Owner != account) return Error(404, "订单不存在");
    using var generator = new QRCodeGenerator();
    var matrix = generator.CreateQrCode(order.PaymentUrl, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
    var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {matrix.Count} {matrix.Count}\">");
    svg.Append($"<rect x=\"0\" y=\"0\" width=\"{matrix.Count}\" height=\"{matrix.Count}\" fill=\"#ffffff\"/>");
    for (var y = 0; y < matrix.Count; y++)
        for (var x = 0; x < matrix[y].Count; x++)
            if (matrix[y][x]) svg.Append($"<rect x=\"{x}\" y=\"{y}\" width=\"1\" height=\"1\" fill=\"#000000\"/>");
    return Results.Text(svg.Append("</svg>").ToString(), "image/svg+xml");
});

// 只给测试调用：替身不会收款，订单只有在这里被支付后才会授予会员。
app.MapPost("/testing/orders/{orderNo}/pay", (string orderNo) =>
{
    if (!orders.TryGetValue(orderNo, out var order)) return Error(404, "订单不存在");
    order.Status = "paid";
    order.Owner.Membership = new Membership(true, order.Plan.Lifetime, order.Plan.Id,
        order.Plan.Lifetime ? null : DateTime.Today.AddDays(order.Plan.DurationDays).ToString("yyyy-MM-dd"), 0, order.Plan.DeviceLimit);
    return Results.Json(OrderView(order));
});

app.MapGet("/pay/{orderNo}", (string orderNo) => orders.TryGetValue(orderNo, out var order)
    ? Results.Content($"<html><meta charset=\"utf-8\"><body><h2>支付宝收银台（替身）</h2><p>订单 {order.OrderNo}：{order.Plan.Name} {order.Plan.PriceText}</p><p>这是本机替身，不会收款。</p></body></html>", "text/html; charset=utf-8")
    : Results.NotFound());

app.MapGet("/sub/{key}", (string key) =>
{
    if (!accounts.Values.Any(account => account.SubscriptionKey == key)) return Results.NotFound();
    var yaml = new StringBuilder("mixed-port: 7890\nmode: rule\nproxies:\n");
    foreach (var node in relays) yaml.Append($"  - {{ name: \"{node.Name}\", type: http, server: 127.0.0.1, port: {node.Port} }}\n");
    yaml.Append("proxy-groups:\n  - name: 节点选择\n    type: select\n    proxies: [")
        .Append(string.Join(", ", relays.Select(node => $"\"{node.Name}\""))).Append("]\nrules:\n  - MATCH,节点选择\n");
    return Results.Text(yaml.ToString(), "text/yaml; charset=utf-8");
});

app.MapGet("/generate_204", () => Results.StatusCode(204));

app.Run();

static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("stub|" + password)));

sealed record Credentials(string? Account, string? Password);
sealed record OrderRequest(string? PlanId, string? Method);
sealed record Plan(string Id, string Name, bool Lifetime, int DurationDays, string PriceText, long AmountFen, long TrafficBytes, int DeviceLimit);
sealed record Node(string Name, string Region, string Flag, int Port);
sealed record Membership(bool Active, bool Lifetime, string? PlanId, string? ExpiresAt, long TrafficUsedBytes, int? DeviceLimit);

sealed class Account(string phone, string passwordHash)
{
    public string Phone { get; } = phone;
    public string PasswordHash { get; } = passwordHash;
    public string SubscriptionKey { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public Membership? Membership { get; set; }
}

sealed class Order(string orderNo, Account owner, Plan plan, string method, string paymentUrl)
{
    public string OrderNo { get; } = orderNo;
    public Account Owner { get; } = owner;
    public Plan Plan { get; } = plan;
    public string Method { get; } = method;
    public string PaymentUrl { get; } = paymentUrl;
    public string Status { get; set; } = "pending";
}
