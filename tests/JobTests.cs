using System.Data.SqlClient;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using EvdeVik.Data;
using EvdeVik.Jobs.Alerts;
using EvdeVik.Jobs.AttendanceJob;
using EvdeVik.Jobs.BulkDocument;
using EvdeVik.Jobs.FirebaseApps;
using EvdeVik.Jobs.Leave;
using EvdeVik.Jobs.Salary;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Stubs;

namespace EvdeVik.Tests;

/// <summary>
/// Each test runs one job with the real repositories, joined as Program.cs joins them, against
/// stand-ins started afresh for that test on ports of their own.
/// </summary>
public class JobTests : IAsyncLifetime
{
    /// <summary>
    /// The ports are fixed; xUnit runs the tests of one class one after another, and each test
    /// starts and disposes its own stubs on them.
    /// </summary>
    private const int SqlPort = 24330, WebPort = 25080, ProxyPort = 25443, SmtpPort = 22525;
    private readonly LogCapture _log = new();
    /// <summary>
    /// A separate temporary folder per test instance keeps each test's database, records and pickup
    /// mail apart.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "evdevik-tests-" + Guid.NewGuid().ToString("N"));
    private StubHost _stubs = null!;

    public async Task InitializeAsync() => _stubs = await StubHost.StartAsync(SqlPort, WebPort, ProxyPort, SmtpPort, _dataDir);

    public async Task DisposeAsync()
    {
        // The stubs are stopped before their data folder is deleted recursively.
        await _stubs.DisposeAsync();
        Directory.Delete(_dataDir, true);
    }

    [Fact]
    public async Task Salary_RunsItsProcedure_AndRethrowsADatabaseError()
    {
        var job = Job<HRSalaryCalculationJob>();
        // The jobs run with a null context, which these tests rely on the jobs not reading.
        await job.Execute(null!);
        Assert.Equal(new[] { "SP_Web_Call_Salary_UsingService" }, Column<string>("SELECT Name FROM ProcRuns"));

        // Dropping the table makes the stub's procedure call fail; the salary job lets the
        // SqlException escape, while the leave job below only logs the failure.
        Query("DROP TABLE ProcRuns");
        await Assert.ThrowsAsync<SqlException>(() => job.Execute(null!));
    }

    [Fact]
    public async Task Leave_RunsItsProcedure_AndLogsADatabaseErrorWithoutThrowing()
    {
        var job = Job<HRLeaveJob>();
        await job.Execute(null!);
        Assert.Equal(new[] { "SP_Web_AutoRun" }, Column<string>("SELECT Name FROM ProcRuns"));

        Query("DROP TABLE ProcRuns");
        await job.Execute(null!);
        // LogCapture stores entries as "Level: message", so this looks for an Error-level entry
        // with that text.
        Assert.Contains("Error: Leave Job outer error", _log.Lines);
    }

    [Fact]
    public async Task AutoAlertAndTrigger_RunsBothProcedures_InOrder()
    {
        await Job<AutoAlertAndTriggerJob>().Execute(null!);
        // Ordering by Id returns the calls in the order they ran, so the alert procedure must run
        // before the event-config one.
        Assert.Equal(new[] { "Sp_Web_AutoAlert", "SP_TR_EventConfig_Execute" }, Column<string>("SELECT Name FROM ProcRuns ORDER BY Id"));
    }

    [Fact]
    public async Task EvdeVikJob_SendsEveryChannel_AndRecordsEachOutcome()
    {
        await Job<EvdeVikJob>().Execute(null!);

        var outcomes = Query("SELECT Transaction_Id, Status, Remark FROM Alerts ORDER BY Transaction_Id")
            .Select(r => $"{r[0]} {r[1]} {r[2]}");
        // Status 1 means sent and 2 means failed with the stub's or client's message as the
        // remark; 0 with an empty remark means the row was left alone.
        Assert.Equal(new[]
        {
            "1 2 Failure sending mail.", // nothing listens on the SMTP port in this test
            "2 1 Email sent successfully",
            "3 0 ", // scheduled for tomorrow
            "4 1 Accepted",
            "5 2 Invalid API key.",
            "6 1 Accepted",
            "7 2 from, to and message are required.",
            "8 1 Accepted",
            "9 1 Accepted",
        }, outcomes);
        Assert.Equal(new[] { "Email Sending Start Successfully" }, Column<string>("SELECT Remark FROM AlertTray"));
        // Exactly one mail must land in the pickup folder, holding the recipient and subject
        // checked below.
        var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_dataDir, "pickup"))));
        Assert.Contains("To: ravi@evdevik.test", mail);
        Assert.Contains("Subject: Payslip ready", mail);
        Assert.Contains("\"message\":\"OTP 4711 \\u0026 valid for 5 min\"", Record("sms"));
        Assert.Contains("\"To\":\"919812345678\"", Record("whatsapp"));
        Assert.Contains("\"Title\":\"Leave\"", Record("push"));
    }

    [Fact]
    public async Task AttendancePush_StoresThePunchesOfActiveEmployees_WithTheirCompanyGuid()
    {
        // The seed's device password holds "&", "#" and "+", which reach the API only when escaped.
        await Job<AttendancePushJob>().Execute(null!);
        // Each enrolled employee should end up with six punches, all stored under company GUID 1.
        Assert.Equal(new[] { "E001 6 1", "E002 6 1" },
            Query("SELECT EnrollId, COUNT(*), GUID FROM Attendance GROUP BY EnrollId, GUID").Select(r => $"{r[0]} {r[1]} {r[2]}"));
    }

    [Fact]
    public async Task Firebase_UpdatesADeliveredPush_AndNotOneRefusedWithinItsHour()
    {
        // The job is expected to read its credentials from this file name in the base directory;
        // any earlier copy is overwritten.
        File.Copy(_stubs.CredentialsPath, Path.Combine(AppContext.BaseDirectory, "FirebaseCredentialsHrproSheduler.json"), true);
        await Job<FirebaseAppsJob>().Execute(null!);

        // Of the two push alerts, the delivered one gets Firebase_Status 1 and the refused one
        // keeps 0.
        Assert.Equal(new[] { 1L, 0L }, Column<long>("SELECT Firebase_Status FROM Alerts WHERE Alert_Type = 4 ORDER BY Alert_Log_Id"));
        Assert.Contains("\"Token\":\"device-token-1\"", Record("fcm"));
    }

    [Fact]
    public async Task BulkDocument_MarksGeneratedAndRejectedDocuments()
    {
        await Job<BulkDocumentJob>().Execute(null!);

        Assert.Equal(new[] { "1 2 Generated", "2 2 Generated", "3 3 ReportName is required." },
            Query("SELECT SrNo, Status, Remark FROM CampaignDocuments ORDER BY SrNo").Select(r => $"{r[0]} {r[1]} {r[2]}"));
        // Only the two generated documents should reach the report API, one line each in the
        // record.
        Assert.Equal(2, Record("reports").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        // A body the API cannot read is refused with a status, and its message is kept.
        var error = Assert.Throws<Exception>(() => BulkDocumentJob.GenerateDocument("not json", $"http://127.0.0.1:{WebPort}"));
        Assert.Equal("API Error: Request body is not valid JSON.", error.Message);
    }

    /// <summary>The job built as the host builds it, from Program.cs's registrations.</summary>
    private T Job<T>() where T : IJob
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:PeltabexHRAlerts"] = $"Server=127.0.0.1,{SqlPort};User ID=evdevik;Password=stub;Encrypt=False;Pooling=False"
        }).Build();
        // Only the connection string is configured, so each job is built with nothing else in its
        // settings.
        var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(config)
            .AddLogging(logging => logging.AddProvider(_log))
            .AddTransient<IHRMRepository, HRMRepository>()
            .AddTransient<IEvdeVikRepo, EvdeVikRepo>();
        // FCM v1 is reached through the stand-in's proxy, which serves the certificate it generated.
        var certificate = X509CertificateLoader.LoadCertificateFromFile(_stubs.CertificatePath);
        // The named client reaches the stub through its proxy and accepts only a server
        // certificate whose thumbprint matches the one the stub generated.
        services.AddHttpClient("FirebaseClient", client => client.Timeout = TimeSpan.FromMinutes(2))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                Proxy = new WebProxy($"http://127.0.0.1:{ProxyPort}"),
                ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == certificate.Thumbprint
            });
        // ActivatorUtilities builds the job from the container's services without the job type
        // itself being registered.
        return ActivatorUtilities.CreateInstance<T>(services.BuildServiceProvider());
    }

    private List<object[]> Query(string sql)
    {
        // Pooling is off so the SQLite file is not held open after the query, which lets
        // DisposeAsync delete the folder.
        using var connection = new SqliteConnection($"Data Source={_stubs.DbPath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// SQLite returns integers as Int64, which is why Firebase_Status is read as
    /// Column&lt;long&gt;.
    /// </summary>
    private IEnumerable<TValue> Column<TValue>(string sql) => Query(sql).Select(r => (TValue)r[0]);

    /// <summary>
    /// Each record file holds one JSON object per line, which is what the line count in the
    /// bulk-document test relies on.
    /// </summary>
    private string Record(string name) => File.ReadAllText(Path.Combine(_dataDir, name + ".jsonl"));

    /// <summary>
    /// One object serves as both provider and logger, so every category writes into the same Lines
    /// list.
    /// </summary>
    private sealed class LogCapture : ILoggerProvider, ILogger
    {
        public List<string> Lines { get; } = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The lock keeps Lines consistent if a job logs from more than one thread at once.
            lock (Lines)
                Lines.Add($"{logLevel}: {formatter(state, exception)}");
        }
        public void Dispose() { }
    }
}
