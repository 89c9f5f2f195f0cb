// Stand-ins for the servers the service talks to, all on 127.0.0.1: SQL Server (TdsServer over a
// fresh SQLite database built from Sql/seed.sql), the attendance device API, the reporting API, the
// SMS, WhatsApp and push gateways, Google's token endpoint (a plain stand-in that issues tokens),
// and FCM v1, served under a certificate for fcm.googleapis.com generated here, to which the
// stand-in's HTTPS proxy tunnels. Every request a stand-in accepts is recorded as one JSON line in
// <data folder>/<name>.jsonl.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Stubs;

public sealed class StubHost : IAsyncDisposable
{
    // The stand-ins' own accounts; the seed's rows carry the same keys, and one row a wrong one.
    private const string SmsKey = "sms-key", WhatsAppKey = "wa-key", PushKey = "push-key";
    private const string DeviceUser = "device01", DevicePassword = "dev&ce#pass+1";
    private static readonly string[] DeviceEnrollIds = { "E001", "E002", "E003", "E101" };
    private static readonly HashSet<string> FcmDevices = new() { "device-token-1" };

    private readonly HashSet<string> _issuedTokens = new();
    private readonly string _dataDir;
    private readonly SqliteConnection _db;
    private readonly TdsServer _sql;
    private readonly TcpListener _proxy;
    private WebApplication? _web;

    public string DbPath { get; }
    public string CertificatePath { get; }
    public string CredentialsPath { get; }

    private StubHost(int sqlPort, int proxyPort, string dataDir)
    {
        _dataDir = dataDir;
        DbPath = Path.Combine(dataDir, "stub.db");
        CertificatePath = Path.Combine(dataDir, "fcm-cert.pem");
        CredentialsPath = Path.Combine(dataDir, "FirebaseCredentialsHrproSheduler.json");
        _db = new SqliteConnection($"Data Source={DbPath};Pooling=False");
        _sql = new TdsServer(sqlPort, _db, Path.Combine(AppContext.BaseDirectory, "Sql"));
        _proxy = new TcpListener(IPAddress.Loopback, proxyPort);
    }

    /// <summary>
    /// Starts every stand-in on a fresh data folder: SQL Server on sqlPort, the web APIs on webPort,
    /// the HTTPS proxy on proxyPort and FCM v1 behind it on proxyPort + 1. smtpPort is only written
    /// into the seed's email rows.
    /// </summary>
    public static async Task<StubHost> StartAsync(int sqlPort, int webPort, int proxyPort, int smtpPort, string dataDir)
    {
        if (Directory.Exists(dataDir))
            Directory.Delete(dataDir, true);
        Directory.CreateDirectory(Path.Combine(dataDir, "pickup"));
        var host = new StubHost(sqlPort, proxyPort, dataDir);
        host.Seed($"http://127.0.0.1:{webPort}", smtpPort);
        host.WriteServiceAccount(webPort);
        host._sql.Start();
        host._proxy.Start();
        _ = host.TunnelAsync(proxyPort + 1);
        await host.StartWebAsync(webPort, proxyPort + 1);
        return host;
    }

    /// <summary>Waits for Ctrl+C or SIGTERM, which the web host takes.</summary>
    public Task WaitForShutdownAsync() => _web!.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        _sql.Stop();
        _proxy.Stop();
        if (_web != null)
            await _web.DisposeAsync();
        _db.Dispose();
    }

    private void Seed(string web, int smtpPort)
    {
        _db.Open();
        using var command = _db.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "seed.sql"));
        command.Parameters.AddWithValue("@Web", web);
        command.Parameters.AddWithValue("@SmtpPort", smtpPort.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@Pickup", Path.Combine(_dataDir, "pickup"));
        command.ExecuteNonQuery();
    }

    /// <summary>A service account of its own, with a fresh key, whose token_uri is this stand-in.</summary>
    private void WriteServiceAccount(int webPort)
    {
        var account = new JsonObject
        {
            ["type"] = "service_account",
            ["project_id"] = "evdevik-stub",
            ["private_key_id"] = Guid.NewGuid().ToString("N"),
            ["private_key"] = RSA.Create(2048).ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "scheduler@evdevik-stub.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["token_uri"] = $"http://127.0.0.1:{webPort}/token"
        };
        File.WriteAllText(CredentialsPath, account.ToJsonString());
    }

    private void Record(string name, object entry)
    {
        lock (_issuedTokens)
            File.AppendAllText(Path.Combine(_dataDir, name + ".jsonl"), JsonSerializer.Serialize(entry) + "\n");
    }

    private async Task StartWebAsync(int webPort, int fcmPort)
    {
        var request = new CertificateRequest("CN=fcm.googleapis.com", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("fcm.googleapis.com");
        request.CertificateExtensions.Add(names.Build());
        var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        File.WriteAllText(CertificatePath, certificate.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, webPort);
            kestrel.Listen(IPAddress.Loopback, fcmPort, listen => listen.UseHttps(certificate));
        });
        _web = builder.Build();
        MapDevice(_web);
        MapReporting(_web);
        MapGateways(_web);
        MapGoogle(_web);
        await _web.StartAsync();
    }

    /// <summary>The attendance device: two punches a day for the last three days of each enroll id it holds.</summary>
    private static void MapDevice(WebApplication app)
    {
        var punches = DeviceEnrollIds
            .SelectMany(id => Enumerable.Range(1, 3).SelectMany(days => new[] { 9, 18 }
                .Select(hour => new { EnrollId = id, PunchTime = DateTime.Today.AddDays(-days).AddHours(hour) })))
            .ToList();
        app.MapGet("/device/attendance", (string username, string password, string enrollid, string startdate, string enddate) =>
        {
            if (username != DeviceUser || password != DevicePassword)
                return Results.Text("Invalid username or password.", statusCode: 401);
            var from = DateTime.ParseExact(startdate, "yyyy/MM/dd", CultureInfo.InvariantCulture);
            var to = DateTime.ParseExact(enddate, "yyyy/MM/dd", CultureInfo.InvariantCulture).AddDays(1);
            return Results.Json(punches.Where(p => p.EnrollId == enrollid && p.PunchTime >= from && p.PunchTime < to));
        });
    }

    /// <summary>The reporting API: keeps each document that names its report.</summary>
    private void MapReporting(WebApplication app)
    {
        app.MapPost("/PeltabexReportingAPI/api/PeltabexReport/GenerateHighrisCustomReport", async (HttpRequest request) =>
        {
            JsonNode? document;
            try { document = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()); }
            catch (JsonException) { return Results.Text("Request body is not valid JSON.", statusCode: 400); }
            if (string.IsNullOrWhiteSpace((document as JsonObject)?["ReportName"]?.ToString()))
                return Results.Json(new { IsSuccess = false, ClientMessage = "ReportName is required." });
            Record("reports", document!);
            return Results.Json(new { IsSuccess = true, ClientMessage = "Report generated." });
        });
    }

    private void MapGateways(WebApplication app)
    {
        app.MapGet("/sms/send", (string? apikey, string? sid, string? to, string? templateid, string? message) =>
        {
            if (apikey != SmsKey)
                return Results.Text("Invalid API key.", statusCode: 401);
            if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(message))
                return Results.Text("to and message are required.", statusCode: 400);
            Record("sms", new { sid, to, templateid, message });
            return Results.Text("Accepted");
        });
        app.MapPost("/whatsapp/send", (WhatsAppMessage m) =>
        {
            if (m.ApiKey != WhatsAppKey)
                return Results.Text("Invalid API key.", statusCode: 401);
            if (string.IsNullOrEmpty(m.From) || string.IsNullOrEmpty(m.To) || string.IsNullOrEmpty(m.Message))
                return Results.Text("from, to and message are required.", statusCode: 400);
            Record("whatsapp", new { m.From, m.To, m.TemplateId, m.Message });
            return Results.Text("Accepted");
        });
        app.MapPost("/push/send", (HttpRequest request, PushMessage m) =>
        {
            if (request.Headers.Authorization.ToString() != "key=" + PushKey)
                return Results.Text("Invalid server key.", statusCode: 401);
            if (string.IsNullOrEmpty(m.To))
                return Results.Text("to is required.", statusCode: 400);
            Record("push", m);
            return Results.Text("Accepted");
        });
    }

    /// <summary>Google's token endpoint and FCM v1, which accepts only tokens issued here.</summary>
    private void MapGoogle(WebApplication app)
    {
        app.MapPost("/token", (HttpRequest request) =>
        {
            var form = request.Form;
            // Only the grant type and a non-empty assertion are checked here, whereas Google's
            // token endpoint also verifies the assertion's signature against the service account's
            // key.
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || string.IsNullOrEmpty(form["assertion"]))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            string token = Guid.NewGuid().ToString("N");
            lock (_issuedTokens)
                _issuedTokens.Add(token);
            // Issued tokens are never removed, so one stays valid for the host's whole lifetime
            // despite expires_in, while Google's access tokens stop working once they expire.
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });
        app.MapPost("/v1/projects/{project}/messages:send", (string project, HttpRequest request, FcmRequest body) =>
        {
            string auth = request.Headers.Authorization.ToString();
            lock (_issuedTokens)
                if (!auth.StartsWith("Bearer ") || !_issuedTokens.Contains(auth[7..]))
                    return Results.Json(new { error = new { code = 401, message = "Request had invalid authentication credentials.", status = "UNAUTHENTICATED" } }, statusCode: 401);
            // A message with no token also gets 404 NOT_FOUND here, where FCM answers a message
            // without a target with 400 INVALID_ARGUMENT.
            if (body.Message?.Token is not { } token || !FcmDevices.Contains(token))
                return Results.Json(new { error = new { code = 404, message = "Requested entity was not found.", status = "NOT_FOUND" } }, statusCode: 404);
            Record("fcm", new { project, body.Message });
            return Results.Json(new { name = $"projects/{project}/messages/{Guid.NewGuid():N}" });
        });
    }

    /// <summary>The HTTPS proxy: a CONNECT to fcm.googleapis.com:443 is tunnelled to the FCM stand-in.</summary>
    private async Task TunnelAsync(int fcmPort)
    {
        while (true)
        {
            TcpClient client;
            try { client = await _proxy.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using var _ = client;
                var stream = client.GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return;
                    head.Append((char)b);
                }
                if (!head.ToString().StartsWith("CONNECT fcm.googleapis.com:443 "))
                {
                    await stream.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                    return;
                }
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, fcmPort);
                await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                await Task.WhenAny(stream.CopyToAsync(upstream.GetStream()), upstream.GetStream().CopyToAsync(stream));
            });
        }
    }

    private record WhatsAppMessage(string? ApiKey, string? From, string? To, int TemplateId, string? Message);
    private record PushMessage(string? To, PushNotification? Notification);
    private record PushNotification(string? Title, string? Body);
    private record FcmRequest(FcmMessage? Message);
    private record FcmMessage(string? Token, Dictionary<string, string?>? Data);
}
