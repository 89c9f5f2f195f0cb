/*
 * Tests two helpers. The first test checks how a DataTable becomes a list of PendingAlert objects:
 * each column maps onto the property of the same name, with DBNull and type conversion handled
 * along the way. The second test checks how Serilog, set up from configuration, sends log events
 * to separate files according to their EventId. That test then reads back the files written under
 * the application's base directory.
 */
using System.Data;
using EvdeVik.Entity;
using EvdeVik.Helpers;
using EvdeVik.Helpers.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace EvdeVik.Tests;

public class HelperTests
{
    [Fact]
    public void ConvertDataTableToList_ConvertsEachColumnToItsProperty()
    {
        var table = new DataTable();
        table.Columns.Add("Transaction_Id", typeof(long));
        table.Columns.Add("Schedule_Date", typeof(DateTime));
        table.Columns.Add("SSL_Enable", typeof(bool));
        table.Columns.Add("Server_Port", typeof(int));
        table.Columns.Add("Latitude", typeof(double));
        table.Columns.Add("Alert_Log_Id", typeof(int));
        // Row one puts DBNull in Schedule_Date and Latitude, and row two puts it in Server_Port,
        // so every nullable path is hit by one of the rows.
        table.Rows.Add(7L, DBNull.Value, true, 25, DBNull.Value, 101);
        table.Rows.Add(8L, new DateTime(2026, 12, 14, 9, 0, 0), false, DBNull.Value, 12.5, 102);

        var alerts = table.ConvertDataTableToList<PendingAlert>();

        Assert.Equal(new[] { 7, 8 }, alerts.Select(a => a.Transaction_Id));
        Assert.Null(alerts[0].Schedule_Date);
        Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0), alerts[1].Schedule_Date);
        Assert.True(alerts[0].SSL_Enable);
        // The column holds the int 25, but the property is expected to read "25", so the value is
        // converted to the property's string type.
        Assert.Equal("25", alerts[0].Server_Port);
        Assert.Null(alerts[1].Server_Port);
        Assert.Equal(12.5, alerts[1].Latitude);
        // The table has no Subject column, and the test expects an empty string rather than null
        // for it.
        Assert.Equal(string.Empty, alerts[0].Subject);
    }

    [Fact]
    public void SerilogConfig_WritesEachCategoryToItsOwnFile_WhileTrackingIsOn()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["LoggerSetting:IsTrackActive"] = "true" }).Build();
        SerilogConfig.Configure(config);
        var logger = new SerilogLoggerFactory(Log.Logger).CreateLogger("test");
        // A fresh run id lets each check keep only this run's lines, because a day's file may
        // already hold lines from earlier runs.
        var run = Guid.NewGuid().ToString("N");
        var folders = new Dictionary<string, EventId>
        {
            ["Salary"] = SerilogConfig.LogEvents.Salary, ["Leave"] = SerilogConfig.LogEvents.Leave,
            ["Alerts"] = SerilogConfig.LogEvents.Alerts, ["ServiceLog"] = SerilogConfig.LogEvents.ServiceLog,
            ["AttendancePush"] = SerilogConfig.LogEvents.AttendancePush, ["BulkDocumentJob"] = SerilogConfig.LogEvents.BulkDocumentJob
        };
        foreach (var (folder, eventId) in folders)
            logger.LogInformation(eventId, "{Run} {Folder}", run, folder);
        // The flag is switched off after Configure, so the later Salary line must not be written;
        // the single-line check below would fail if it were.
        config["LoggerSetting:IsTrackActive"] = "false";
        logger.LogInformation(SerilogConfig.LogEvents.Salary, "{Run} while off", run);
        // Flushing closes the sinks so every file is complete before it is read.
        Log.CloseAndFlush();

        foreach (var folder in folders.Keys)
        {
            // For 14 Dec 2026 this resolves to AppLog/<folder>/14-12-2026_log.txt under the base
            // directory.
            var file = Path.Combine(AppContext.BaseDirectory, "AppLog", folder, $"{DateTime.Now:dd-MM-yyyy}_log.txt");
            var lines = File.ReadAllLines(file).Where(l => l.Contains(run)).ToList();
            // Each file must hold exactly one line from this run, ending in its own folder name
            // rendered in quotes, so an event routed to another category's file fails here.
            Assert.EndsWith($"\"{folder}\"", Assert.Single(lines));
        }
    }
}
