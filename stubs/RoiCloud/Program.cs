// Stand-in for the ROI cloud service (roi-api/v1), for local runs and `RoiStudio.exe --cloud-test`.
// It is not the real service: state lives in memory and starts fresh at each start; the accounts
// come from accounts.json beside this file, and each must change its initial password first.
// Start: dotnet run --project stubs/RoiCloud -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;

const long MaxBytes = 64L * 1024 * 1024;
const int MaxText = 200;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = MaxBytes);
var app = builder.Build();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), json)!;
foreach (var account in accounts) account.Id = Guid.NewGuid().ToString("N");
var sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
var sync = new object();

IResult Error(int status, string code, string error) => Results.Json(new { code, error }, json, statusCode: status);
object UserWire(Account a) => new { id = a.Id, username = a.Username, displayName = a.DisplayName, role = a.Role, mustChangePassword = a.MustChangePassword };

async Task<T?> Read<T>(HttpRequest request) where T : class
{
    try { return await JsonSerializer.DeserializeAsync<T>(request.Body, json); }
    catch (JsonException) { return null; }
}

// The caller's session from "Authorization: Bearer TOKEN"; null for an unknown, ended or expired one.
(string token, Session? session) Authorize(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : "";
    lock (sync)
    {
        if (sessions.TryGetValue(token, out var session) && session.ExpiresAt > DateTime.UtcNow) return (token, session);
        sessions.Remove(token);
        return (token, null);
    }
}

IResult Unauthorized() => Error(401, "unauthorized", "登录已过期或账号已停用。");
IResult PasswordChangeRequired() => Error(403, "password_change_required", "首次登录请先修改密码。");

var api = app.MapGroup("/roi-api/v1");

api.MapPost("session", async (HttpRequest request) =>
{
    var body = await Read<Credentials>(request);
    lock (sync)
    {
        var account = accounts.FirstOrDefault(a => a.Username == body?.Username);
        if (account == null || account.Password != body!.Password) return Error(401, "invalid_credentials", "账号或密码不正确。");
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var session = new Session { Account = account, ExpiresAt = DateTime.UtcNow.AddHours(12) };
        sessions[token] = session;
        return Results.Json(new { token, expiresAt = session.ExpiresAt.ToString("o"), user = UserWire(account) }, json);
    }
});

api.MapDelete("session", (HttpRequest request) =>
{
    var (token, session) = Authorize(request);
    if (session == null) return Unauthorized();
    lock (sync) sessions.Remove(token);
    return Results.NoContent();
});

api.MapPost("password", async (HttpRequest request) =>
{
    var (token, session) = Authorize(request);
    if (session == null) return Unauthorized();
    var body = await Read<PasswordChange>(request);
    lock (sync)
    {
        var account = session.Account;
        if (body == null || body.CurrentPassword != account.Password)
            return Error(400, "invalid_password", "当前密码不正确。");
        if (body.NewPassword == null || body.NewPassword.Length < 10 || body.NewPassword.Length > 128 || body.NewPassword == account.Password)
            return Error(400, "invalid_new_password", "新密码须为 10–128 个字符，且不能与当前密码相同。");
        account.Password = body.NewPassword;
        account.MustChangePassword = false;
        foreach (var other in sessions.Where(s => s.Value.Account == account && s.Key != token).Select(s => s.Key).ToList())
            sessions.Remove(other);
        return Results.Json(new { user = UserWire(account) }, json);
    }
});

api.MapGet("catalog", (HttpRequest request) =>
{
    var (_, session) = Authorize(request);
    if (session == null) return Unauthorized();
    lock (sync)
    {
        var account = session.Account;
        if (account.MustChangePassword) return PasswordChangeRequired();
        return Results.Json(new { revision = account.Revision, products = account.Products, images = account.Images }, json);
    }
});

api.MapPut("catalog", async (HttpRequest request) =>
{
    var (_, session) = Authorize(request);
    if (session == null) return Unauthorized();
    if (session.Account.MustChangePassword) return PasswordChangeRequired();
    if (request.ContentLength > MaxBytes) return Error(413, "body_too_large", "商品和图片总量超过 64 MB。");
    var body = await Read<SaveRequest>(request);
    lock (sync)
    {
        var account = session.Account;
        if (body?.RequestId != null && body.RequestId == account.LastRequestId)
            return Results.Json(new { revision = account.Revision }, json);
        if (body?.Products == null || body.Images == null || body.Products.Any(p => p == null
                || string.IsNullOrEmpty(p.Id) || string.IsNullOrEmpty(p.Name) || string.IsNullOrEmpty(p.GroupName)
                || new[] { p.Id, p.Name, p.GroupName, p.Shop, p.Port, p.ImageId }.Any(t => t != null && t.Length > MaxText))
            || body.Products.Select(p => p.Id).Distinct().Count() != body.Products.Count)
            return Error(400, "invalid_catalog", "商品数据不符合要求。");
        if (body.BaseRevision != account.Revision)
            return Error(409, "revision_conflict", "云端商品数据已被另一处修改。");
        account.Products = body.Products;
        account.Images = body.Images;
        account.Revision++;
        account.LastRequestId = body.RequestId;
        return Results.Json(new { revision = account.Revision }, json);
    }
});

app.Run();

sealed class Account
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "customer";
    public bool MustChangePassword { get; set; } = true;
    public long Revision { get; set; }
    public string? LastRequestId { get; set; }
    public List<ProductWire> Products { get; set; } = new();
    public Dictionary<string, string> Images { get; set; } = new();
}

sealed class Session
{
    public Account Account { get; set; } = null!;
    public DateTime ExpiresAt { get; set; }
}

sealed class Credentials
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}

sealed class PasswordChange
{
    public string? CurrentPassword { get; set; }
    public string? NewPassword { get; set; }
}

sealed class SaveRequest
{
    public long BaseRevision { get; set; }
    public string? RequestId { get; set; }
    public List<ProductWire>? Products { get; set; }
    public Dictionary<string, string>? Images { get; set; }
}

sealed class ProductWire
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? GroupName { get; set; }
    public string? Shop { get; set; }
    public string? Port { get; set; }
    public string? ImageId { get; set; }
    public string? Notes { get; set; }
    public int SourceRow { get; set; }
    public double Price { get; set; }
    public double Cost { get; set; }
    public double PreRefund { get; set; }
    public double HourRefund { get; set; }
    public double PostRefund { get; set; }
    public double Fee { get; set; }
}
