// Stands in for the app's web API and hub on this machine (see README).
// Start: dotnet run --project stubs/Backend --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using Backend;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddSingleton<UserStore>();
builder.Services.AddSingleton<OcrOperations>();
builder.Services.AddSignalR();
builder.Services.AddAuthorization();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<UserStore>((options, users) =>
{
    options.MapInboundClaims = false;
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = false, ValidateAudience = false, IssuerSigningKey = users.SigningKey, ClockSkew = TimeSpan.Zero,
    };
    // The hub's client sends its token in the query string.
    options.Events = new JwtBearerEvents
    {
        OnMessageReceived = context =>
        {
            if (context.Request.Path.StartsWithSegments("/ocrhub")) context.Token = context.Request.Query["access_token"];
            return Task.CompletedTask;
        },
    };
});

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapHub<OcrHub>("/ocrhub");

var users = app.Services.GetRequiredService<UserStore>();
var operations = app.Services.GetRequiredService<OcrOperations>();
var pdfTokens = new ConcurrentDictionary<string, (int UserId, string Pdf)>();

IResult Ok<T>(T data) => Results.Json(new { StatusCode = 200, ErrorMessage = (string?)null, IsSuccessful = true, Data = data });
IResult Fail(int status, string message) => Results.Json(new { StatusCode = status, ErrorMessage = message, IsSuccessful = false, Data = (object?)null }, statusCode: status);
User Caller(HttpContext context) => users.Find(context.User.FindFirst("email")?.Value) ?? throw new BadHttpRequestException("Unknown user", 401);

var api = app.MapGroup("/umbraco/api");
api.MapGet("/", () => Results.Ok("Web API stand-in"));

api.MapPost("User/Login", (LoginRequest request) =>
{
    var user = users.Find(request.Email);
    return user != null && user.Password == request.Password ? Ok(users.Issue(user)) : Fail(400, "E-posta veya şifre hatalı.");
});
api.MapPost("User/RefreshToken", (RefreshRequest request) =>
    users.FindByRefreshToken(request.RefreshToken) is { } user ? Ok(users.Issue(user, request.RefreshToken)) : Fail(401, "Oturum bulunamadı."));
api.MapPost("User/Register", (RegisterRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.FullName) || string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
        return Fail(400, "Tüm alanlar zorunludur.");
    var user = users.Add(request.FullName, request.Email, request.Password, app.Configuration.GetValue<int>("NewUserCredits"));
    return user != null ? Ok(users.Issue(user)) : Fail(400, "Bu e-posta adresi zaten kayıtlı.");
});

api.MapGet("Translations/GetAllTranslations", () => Results.File(Path.Combine(AppContext.BaseDirectory, "translations.json"), "application/json"));

api.MapGet("Update/CheckForUpdate", (string? version) =>
{
    var latest = app.Configuration["Update:LatestVersion"]!;
    var available = Version.TryParse(version, out var current) && Version.Parse(latest) > current;
    return Results.Json(new { LatestVersion = latest, IsUpdateAvailable = available, VersionNotes = app.Configuration.GetSection("Update:VersionNotes").Get<string[]>() ?? [] });
});
api.MapGet("Update/DownloadMsix", () => Results.File(Path.Combine(AppContext.BaseDirectory, app.Configuration["Update:Package"]!), "application/octet-stream", "update.msix"));

var ocr = api.MapGroup("Ocr").RequireAuthorization();
ocr.MapPost("GetOcrResult", async (HttpContext context) =>
{
    var user = Caller(context);
    var (input, bytes, language) = await ReadUpload(context.Request);
    if (input == null) return Fail(400, "Dosya bulunamadı.");
    var pages = Math.Max(1, Tools.CountTiffPages(bytes));
    if (user.Credits < pages) return Fail(400, "Yetersiz kredi.");
    try
    {
        var (pdf, text) = await Tools.Ocr(input, language);
        users.TryCharge(user, pages);
        var token = Guid.NewGuid().ToString("N");
        pdfTokens[token] = (user.Id, pdf);
        return Results.Json(new { Token = token, OcrText = text, BalanceLeft = user.Credits });
    }
    catch (InvalidOperationException ex)
    {
        return Fail(400, ex.Message);
    }
});
ocr.MapGet("DownloadWithToken", (string token, HttpContext context) =>
    pdfTokens.TryGetValue(token, out var entry) && entry.UserId == Caller(context).Id
        ? Results.File(entry.Pdf, "application/pdf", "ocr.pdf") : Results.NotFound());
ocr.MapPost("GetTiffOcrResult", async (HttpContext context) =>
{
    var user = Caller(context);
    var (input, bytes, language) = await ReadUpload(context.Request);
    var pages = input == null ? 0 : Tools.CountTiffPages(bytes);
    if (pages == 0) return Fail(400, "Dosya bir TIFF değil.");
    if (!users.TryCharge(user, pages)) return Fail(400, "Yetersiz kredi.");
    var operation = operations.Queue(user, Path.GetFileName(input!), input!, bytes.Length, pages, language);
    return Results.Json(new { operation.Id, BalanceLeft = user.Credits });
});
ocr.MapGet("GetPendingOperations", (HttpContext context) =>
    operations.Of(Caller(context)).Where(o => o.Status is OcrOperationStatus.Pending or OcrOperationStatus.Processing));
ocr.MapGet("GetFinishedOperations", (HttpContext context) =>
    operations.Of(Caller(context)).Where(o => o.Status == OcrOperationStatus.Completed && !o.Downloaded));
ocr.MapGet("DownloadOperation", (Guid id, HttpContext context) =>
{
    var operation = operations.Find(Caller(context), id);
    if (operation?.ResultPath == null || !operation.TakeDownload()) return Results.NotFound();
    return Results.File(operation.ResultPath, "application/pdf", "ocr.pdf");
});

var converter = api.MapGroup("FileConverter").RequireAuthorization();
converter.MapPost("ConvertWordToTiff", (HttpRequest request) => ConvertToTiff(request, bytes =>
    Tools.StartsWith(bytes, 0x50, 0x4B, 0x03, 0x04) || Tools.StartsWith(bytes, 0xD0, 0xCF, 0x11, 0xE0), Tools.WordToPdf));
converter.MapPost("ConvertPdfToTiff", (HttpRequest request) => ConvertToTiff(request, bytes =>
    Tools.StartsWith(bytes, (byte)'%', (byte)'P', (byte)'D', (byte)'F'), Task.FromResult));

app.Run();

async Task<IResult> ConvertToTiff(HttpRequest request, Func<byte[], bool> isDocument, Func<string, Task<string>> toPdf)
{
    var (input, bytes, _) = await ReadUpload(request);
    if (input == null || !isDocument(bytes)) return Fail(400, "Dosya dönüştürülebilir bir belge değil.");
    try
    {
        var tiff = await Tools.PdfToTiff(await toPdf(input));
        return Results.File(tiff, "image/tiff", Path.GetFileNameWithoutExtension(input) + ".tiff");
    }
    catch (InvalidOperationException ex)
    {
        return Fail(400, ex.Message);
    }
}

/// <summary>Saves the form's File into a new work folder: its path, bytes and the Language field.</summary>
static async Task<(string? Path, byte[] Bytes, string Language)> ReadUpload(HttpRequest request)
{
    if (!request.HasFormContentType) return (null, [], "");
    var form = await request.ReadFormAsync();
    var file = form.Files["File"];
    var language = form["Language"].ToString() is { Length: > 0 } l ? l : "eng";
    if (file == null) return (null, [], language);
    using var memory = new MemoryStream();
    await file.CopyToAsync(memory);
    var path = Path.Combine(Tools.NewWorkDirectory(), Path.GetFileName(file.FileName));
    var bytes = memory.ToArray();
    await File.WriteAllBytesAsync(path, bytes);
    return (path, bytes, language);
}

record LoginRequest(string? Email, string? Password);
record RefreshRequest(string? RefreshToken);
record RegisterRequest(string? FullName, string? Email, string? Password);
