// Stand-in for the web site's (ERP) server that the tray program talks to. It answers only the calls that the
// program makes, computed from data.json beside it and from what it stores in its data dir (setting DataDir).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
// Uploads of any size, as the site takes them.
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
var app = builder.Build();
var cfg = app.Configuration;
var authKey = cfg["AuthKey"] ?? "page-key";
var latest = Version.Parse(cfg["LatestVersion"] ?? "1.0.1.0");
var updaterExe = Path.GetFullPath(cfg["UpdaterExe"] ?? "../../../../LaunchRecorder/bin/Debug/net48/LaunchRecorder.exe", AppContext.BaseDirectory);
var dataDir = Path.GetFullPath(cfg["DataDir"] ?? "erpdata");
string Dir(string name) => Directory.CreateDirectory(Path.Combine(dataDir, name)).FullName;
var filesDir = Dir("files");
var uploadsDir = Dir("uploads");
var stylesDir = Dir("reportstyles");
var printLog = Path.Combine(dataDir, "printlog.txt");
var printLogLock = new object();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), null,
    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
if (!File.Exists(Path.Combine(filesDir, "sample.txt")))
{
    File.WriteAllText(Path.Combine(filesDir, "sample.txt"), "样例文件 sample file\n");
}
if (!File.Exists(Path.Combine(filesDir, "sample.png")))
{
    File.WriteAllBytes(Path.Combine(filesDir, "sample.png"), Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAJElEQVR42mMwSLgARxcMDOAIlzjDINRAjCJk8cGoYTQeBoUGAGB6SBBHJqMDAAAAAElFTkSuQmCC"));
}

// The certificate for the program's wss port: self-signed for 127.0.0.1 and localhost, made anew on each start.
byte[] certZip;
DateTime certNotAfter;
using (var rsa = RSA.Create(2048))
{
    var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
    certNotAfter = cert.NotAfter;
    var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
    {
        using (var s = zip.CreateEntry("ldycert.pfx").Open())
        {
            s.Write(cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, password));
        }
        using (var s = zip.CreateEntry("ldycert.json").Open())
        {
            JsonSerializer.Serialize(s, new { ExpiredOn = certNotAfter, PassWord = password });
        }
    }
    certZip = ms.ToArray();
}

// Logins are cookie sessions; GetAuthKey hands out tokens (valid 30 minutes) that Load accepts instead of a cookie.
const string SessionCookie = "ErpSession";
var sessions = new ConcurrentDictionary<string, DateTime>();
var tokens = new ConcurrentDictionary<string, DateTime>();
bool LoggedIn(HttpContext c) => c.Request.Cookies.TryGetValue(SessionCookie, out var s) && sessions.ContainsKey(s);
IResult Ok(object result) => Results.Json(new { success = true, errorMessage = (string)null, result });
IResult Fail(string message, int status = 200) => Results.Json(new { success = false, errorMessage = message }, statusCode: status);
async Task<IFormCollection> ReadForm(HttpContext c) => c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
Guid? ToGuid(string s) => Guid.TryParse(s, out var g) ? g : null;

JsonNode Style(string id) => ToGuid(id) is Guid g
    ? data["ReportStyles"].AsArray().FirstOrDefault(s => Guid.Parse((string)s["Id"]) == g) : null;
IEnumerable<JsonNode> Sources(JsonNode style) => style["Sources"].AsArray()
    .Select(id => data["ReportSources"].AsArray().First(s => (string)s["UUID"] == (string)id));
string TemplatePath(JsonNode style) => Path.Combine(stylesDir, Guid.Parse((string)style["Id"]) + ".json");
string Template(JsonNode style) => File.Exists(TemplatePath(style)) ? File.ReadAllText(TemplatePath(style))
    : style["Template"]?.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "";

IResult StoreTemplate(string reportId, string body)
{
    var style = Style(reportId);
    if (style == null)
    {
        return Fail("报表样式不存在:" + reportId);
    }
    try
    {
        if (!string.IsNullOrWhiteSpace(body) && JsonNode.Parse(body) is not JsonObject)
        {
            return Fail("报表模板格式不正确");
        }
    }
    catch (JsonException e)
    {
        return Fail("报表模板格式不正确:" + e.Message);
    }
    File.WriteAllText(TemplatePath(style), body);
    return Ok(new { ReportId = (string)style["Id"], ReportStyleName = (string)style["Name"], Length = body.Length });
}

// Stores every file part (by its file name; a clash gets the part name in front) and records the query and
// form fields in upload.json beside them; answers what was stored.
async Task<IResult> StoreUpload(HttpContext c, string dir)
{
    var form = await ReadForm(c);
    if (form.Files.Count == 0)
    {
        return Fail("没有上传文件");
    }
    Directory.CreateDirectory(dir);
    var files = new List<object>();
    foreach (var f in form.Files)
    {
        var name = string.Concat(Path.GetFileName(f.FileName).Split(Path.GetInvalidFileNameChars()));
        var path = Path.Combine(dir, name);
        if (files.Count > 0 && File.Exists(path))
        {
            path = Path.Combine(dir, f.Name + "-" + name);
        }
        using (var s = File.Create(path))
        {
            await f.CopyToAsync(s);
        }
        files.Add(new { PartName = f.Name, f.FileName, f.ContentType, f.Length, Path = Path.GetRelativePath(dataDir, path) });
    }
    var stored = new
    {
        Id = Path.GetFileName(dir),
        Query = c.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
        Fields = form.ToDictionary(p => p.Key, p => p.Value.ToString()),
        Files = files,
    };
    File.WriteAllText(Path.Combine(dir, "upload.json"), JsonSerializer.Serialize(stored));
    Console.WriteLine($"Upload {c.Request.Path}{c.Request.QueryString} -> {dir}");
    return Ok(stored);
}

// The program joins its base URL (which ends in "/") with paths that start with "/", so requests arrive as "//Sys/...".
app.Use((c, next) =>
{
    c.Request.Path = new PathString(Regex.Replace(c.Request.Path.Value ?? "", "/{2,}", "/"));
    return next(c);
});
app.UseRouting();

app.MapPost("/Sys/Default/LoginByToken", (HttpContext c) =>
{
    if (c.Request.Headers["auth-Key"].ToString() != authKey)
    {
        return Fail("登录失败:auth-Key无效或已过期");
    }
    var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    sessions[id] = DateTime.Now;
    c.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true, Path = "/" });
    return Results.Json(new { success = true });
});

app.MapGet("/Sys/ReportStyle/Logout", (HttpContext c) =>
{
    if (c.Request.Cookies.TryGetValue(SessionCookie, out var s))
    {
        sessions.TryRemove(s, out _);
        c.Response.Cookies.Delete(SessionCookie);
    }
    return Results.Text("");
});

app.MapGet("/Sys/ReportStyle/Load", (HttpContext c, string reportId) =>
{
    var key = c.Request.Query["auth-Key"].ToString();
    if (!(tokens.TryGetValue(key, out var expires) && expires > DateTime.Now) && !LoggedIn(c))
    {
        return Fail("未登录或auth-Key无效", 401);
    }
    var style = Style(reportId);
    return style == null ? Fail("报表样式不存在:" + reportId, 404) : Results.Text(Template(style), "application/json; charset=utf-8");
});

app.MapGet("/GeniusUpdater/genius.json", (HttpContext c) => Results.Json(new
{
    LatestVersion = latest.ToString(),
    GeniusVersionItems = new[] { new { Version = latest.ToString(), DownloadUrl = $"{c.Request.Scheme}://{c.Request.Host}/GeniusUpdater/{latest}.zip" } },
}));

app.MapGet("/GeniusUpdater/{version}.zip", (string version) =>
{
    if (!Version.TryParse(version, out var v) || v > latest)
    {
        return Fail("没有此版本:" + version, 404);
    }
    if (!File.Exists(updaterExe))
    {
        return Fail("升级程序不存在:" + updaterExe, 500);
    }
    var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
    {
        zip.CreateEntryFromFile(updaterExe, "EvdeZaUpdater.exe");
    }
    return Results.File(ms.ToArray(), "application/zip", version + ".zip");
});

app.MapGet("/GeniusUpdater/Cert/ldycert.zip", () => Results.File(certZip, "application/zip", "ldycert.zip"));

// Everything below needs a logged-in cookie session.
var auth = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
    LoggedIn(ctx.HttpContext) ? await next(ctx) : Fail("未登录或登录已超时", 401));

auth.MapPost("/Sys/Default/GetAuthKey", () =>
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[token] = DateTime.Now.AddMinutes(30);
    return Ok(token);
});

auth.MapPost("/Sys/ReportStyle/Save", async (HttpContext c, string reportId) =>
    StoreTemplate(reportId, await new StreamReader(c.Request.Body).ReadToEndAsync()));

auth.MapPost("/Sys/ReportStyle/Upload", async (HttpContext c, string reportId) =>
{
    var file = (await ReadForm(c)).Files["file"];
    if (file == null)
    {
        return Fail("没有上传文件");
    }
    using var reader = new StreamReader(file.OpenReadStream());
    return StoreTemplate(reportId, await reader.ReadToEndAsync());
});

auth.MapPost("/Sys/ReportStyle/GetReportSourceList", async (HttpContext c) =>
{
    var style = Style((await ReadForm(c))["reportId"]);
    return style == null ? Fail("报表样式不存在") : Ok(Sources(style).Select(s => new
    {
        UUID = (string)s["UUID"],
        SourceName = (string)s["SourceName"],
        XMLTableName = (string)s["XMLTableName"],
    }));
});

auth.MapPost("/Sys/ReportStyle/GetParamFields", async (HttpContext c) =>
{
    var style = Style((await ReadForm(c))["reportId"]);
    return style == null ? Fail("报表样式不存在") : Ok(style["Params"]);
});

auth.MapPost("/Sys/ReportStyle/GetSourceFields", async (HttpContext c) =>
{
    var form = await ReadForm(c);
    var style = Style(form["reportId"]);
    var source = style == null ? null : Sources(style).FirstOrDefault(s => ToGuid((string)s["UUID"]) == ToGuid(form["reportSourceId"]));
    return source == null ? Fail("报表数据源不存在") : Ok(source["Fields"]);
});

auth.MapPost("/Sys/ReportStyle/LoadReportSourceMany", async (HttpContext c) =>
{
    var form = await ReadForm(c);
    var style = Style(form["reportId"]);
    var ids = form["ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(ToGuid).ToHashSet();
    if (style == null || ids.Count == 0 || ids.Contains(null))
    {
        return Fail("参数不正确:reportId或ids");
    }
    var reportSource = new JsonObject();
    foreach (var source in Sources(style))
    {
        reportSource[(string)source["XMLTableName"]] = new JsonArray(source["Records"].AsArray()
            .Where(r => ids.Contains(ToGuid((string)r["BillId"]))).Select(r => r.DeepClone()).ToArray());
    }
    return Ok(new { reportSource });
});

auth.MapGet("/Files/{name}", (string name) =>
{
    var path = Path.Combine(filesDir, Path.GetFileName(name));
    if (!File.Exists(path))
    {
        return Fail("文件不存在:" + name, 404);
    }
    new FileExtensionContentTypeProvider().TryGetContentType(path, out var type);
    return Results.File(path, type ?? "application/octet-stream", Path.GetFileName(path));
});

auth.MapPost("/Files/Upload", (Func<HttpContext, Task<IResult>>)(c =>
    StoreUpload(c, Path.Combine(uploadsDir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff-") + Convert.ToHexString(RandomNumberGenerator.GetBytes(3))))));

auth.MapPost("/Scm/TagMaterialEffectsCheck/UploadPdf", (HttpContext c, string uuid) =>
{
    if (ToGuid(uuid) is not Guid billId)
    {
        return Task.FromResult(Fail("参数不正确:uuid"));
    }
    var dir = Path.Combine(uploadsDir, "TagMaterialEffectsCheck", billId.ToString());
    if (Directory.Exists(dir))
    {
        Directory.Delete(dir, true);
    }
    return StoreUpload(c, dir);
});

auth.MapPost("/Sys/PrintLog/Add", async (HttpContext c) =>
{
    var form = await ReadForm(c);
    if (ToGuid(form["ReportStyleId"]) == null)
    {
        return Fail("参数不正确:ReportStyleId");
    }
    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t" + string.Join("\t", form.Select(p => p.Key + "=" + p.Value));
    Console.WriteLine("PrintLog " + line);
    lock (printLogLock)
    {
        File.AppendAllText(printLog, line + Environment.NewLine);
    }
    return Ok(form.ToDictionary(p => p.Key, p => p.Value.ToString()));
});

Console.WriteLine($"ErpServer: DataDir={dataDir} AuthKey={authKey} LatestVersion={latest} UpdaterExe={updaterExe} Cert NotAfter={certNotAfter:o}");
app.Run();
