/*
 * Sets up the process-wide Serilog logger so that log entries are split into per-area text files
 * under an AppLog folder beside the executable. The split is keyed by the EventId that callers
 * pass to ILogger, and the nested LogEvents class holds those EventIds. Every file sink sits
 * behind an EventId filter, so an event without one of these ids is written to none of them.
 * Configure must run before logging starts, so that the folders exist and Log.Logger is set.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using System;
using System.IO;


namespace EvdeVik.Helpers

{
    /// <summary>
    /// Static holder for the logger setup and for the EventIds that pick a log folder.
    /// </summary>
    public static class SerilogConfig
    {
        /// <summary>
        /// Replaces the global Log.Logger each time it is called. The file name of each sink embeds
        /// DateTime.Now as it was at the moment of this call.
        /// </summary>
        public static void Configure(IConfiguration configuration)
        {
            // Ensure folders exist

            var basePath = Path.Combine(AppContext.BaseDirectory, "AppLog");
            // The folders are created before the sinks open their paths. CreateDirectory does
            // nothing for a folder that already exists, so calling Configure again does not fail
            // here.
            Directory.CreateDirectory(Path.Combine(basePath, "ServiceLog"));
            Directory.CreateDirectory(Path.Combine(basePath, "Salary"));
            Directory.CreateDirectory(Path.Combine(basePath, "Leave"));
            Directory.CreateDirectory(Path.Combine(basePath, "Alerts"));
            Directory.CreateDirectory(Path.Combine(basePath, "AttendancePush"));
            Directory.CreateDirectory(Path.Combine(basePath, "BulkDocumentJob"));

            // The master filter reads LoggerSetting:IsTrackActive on every event, not once, and a
            // missing key reads as false, which drops everything. Each sub-logger matches the
            // rendered EventId structure, such as { Id: 3, Name: "3" }, by its quoted name. For
            // example, LogEvents.Alerts contains "3" in quotes and goes only to the Alerts folder.
            // With RollingInterval.Infinite, each sink keeps writing to the dated file fixed at
            // configuration time. The shared option lets several processes append to the same
            // file.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .Filter.ByIncludingOnly(_ => configuration.GetValue<bool>("LoggerSetting:IsTrackActive")) // master toggle
                    .WriteTo.Logger(lc => lc.Filter.ByIncludingOnly(LogEvent => LogEvent.Properties.ContainsKey("EventId") && LogEvent.Properties["EventId"].ToString().Contains("\"4\""))
                    .WriteTo.File(
                        Path.Combine(basePath, "ServiceLog", $"{DateTime.Now:dd-MM-yyyy}_log.txt"),
                        rollingInterval: RollingInterval.Infinite,
                        rollOnFileSizeLimit: false,
                        fileSizeLimitBytes: 1L * 1024 * 1024 * 1024, // 1 GB cap
                        retainedFileCountLimit: 31,
                        shared: true,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}"))


                .WriteTo.Logger(lc => lc.Filter.ByIncludingOnly(LogEvent => LogEvent.Properties.ContainsKey("EventId") && LogEvent.Properties["EventId"].ToString().Contains("\"1\""))
                    .WriteTo.File(
                        Path.Combine(basePath, "Salary", $"{DateTime.Now:dd-MM-yyyy}_log.txt"),
                        rollingInterval: RollingInterval.Infinite,
                        rollOnFileSizeLimit: false,
                        fileSizeLimitBytes: 1L * 1024 * 1024 * 1024, // 1 GB cap
                        retainedFileCountLimit: 31,
                        shared: true,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}"))

                .WriteTo.Logger(lc => lc.Filter.ByIncludingOnly(LogEvent => LogEvent.Properties.ContainsKey("EventId") && LogEvent.Properties["EventId"].ToString().Contains("\"2\""))
                    .WriteTo.File(
                        Path.Combine(basePath, "Leave", $"{DateTime.Now:dd-MM-yyyy}_log.txt"),
                        rollingInterval: RollingInterval.Infinite,
                        rollOnFileSizeLimit: false,
                        fileSizeLimitBytes: 1L * 1024 * 1024 * 1024, // 1 GB cap
                        retainedFileCountLimit: 31,
                        shared: true,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}"))

                .WriteTo.Logger(lc => lc.Filter.ByIncludingOnly(LogEvent => LogEvent.Properties.ContainsKey("EventId") && LogEvent.Properties["EventId"].ToString().Contains("\"3\""))
                    .WriteTo.File(
                        Path.Combine(basePath, "Alerts", $"{DateTime.Now:dd-MM-yyyy}_log.txt"),
                        rollingInterval: RollingInterval.Infinite,
                        rollOnFileSizeLimit: false,
                        fileSizeLimitBytes: 1L * 1024 * 1024 * 1024, // 1 GB cap
                        retainedFileCountLimit: 31,
                        shared: true,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}"))

                .WriteTo.Logger(lc => lc.Filter.ByIncludingOnly(LogEvent => LogEvent.Properties.ContainsKey("EventId") && LogEvent.Properties["EventId"].ToString().Contains("\"5\""))
                    .WriteTo.File(
                        Path.Combine(basePath, "AttendancePush", $"{DateTime.Now:dd-MM-yyyy}_log.txt"),
                        rollingInterval: RollingInterval.Infinite,
                        rollOnFileSizeLimit: false,
                        fileSizeLimitBytes: 1L * 1024 * 1024 * 1024, // 1 GB cap
                        retainedFileCountLimit: 31,
                        shared: true,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}"))

                .WriteTo.Logger(lc => lc.Filter.ByIncludingOnly(LogEvent => LogEvent.Properties.ContainsKey("EventId") && LogEvent.Properties["EventId"].ToString().Contains("\"6\""))
                    .WriteTo.File(
                        Path.Combine(basePath, "BulkDocumentJob", $"{DateTime.Now:dd-MM-yyyy}_log.txt"),
                        rollingInterval: RollingInterval.Infinite,
                        rollOnFileSizeLimit: false,
                        fileSizeLimitBytes: 1L * 1024 * 1024 * 1024, // 1 GB cap
                        retainedFileCountLimit: 31,
                        shared: true,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message}{NewLine}{Exception}"))
                .CreateLogger();
        }

        /// <summary>
        /// Pass one of these EventIds to an ILogger call to route the entry to its folder. The
        /// filters match the Name string, not the number.
        /// </summary>
        public static class LogEvents
        {
            /// <summary>
            /// The Name must be the same digit that the Salary filter looks for in quotes. Changing
            /// it to a word would stop entries reaching the Salary file.
            /// </summary>
            public static readonly EventId Salary = new EventId(1, "1");
            public static readonly EventId Leave = new EventId(2, "2");
            public static readonly EventId Alerts = new EventId(3, "3");
            public static readonly EventId ServiceLog = new EventId(4, "4");
            public static readonly EventId AttendancePush = new EventId(5, "5");
            public static readonly EventId BulkDocumentJob = new EventId(6, "6");
        }
    }
}
