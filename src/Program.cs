/*
 * Builds the generic host that runs as the Windows service "EvdeVik" and logs through Serilog.
 * Quartz is set up with a DI job factory so jobs get their constructor dependencies. JobScheduler
 * and SchedulerWorker drive the job schedule, and the repositories plus the "FirebaseClient"
 * HttpClient serve the jobs.
 */
using EvdeVik;
using EvdeVik.Data;
using EvdeVik.Helpers;
using EvdeVik.Services.Scheduler;
using Quartz;
using Quartz.Impl;
using Serilog;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "EvdeVik";
        });

        SerilogConfig.Configure(builder.Configuration);
        // Clearing the providers leaves Serilog as the only log sink.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(Log.Logger, true);

        builder.Services.AddQuartz(q =>
        {
            q.UseMicrosoftDependencyInjectionJobFactory();
        });
        builder.Services.AddQuartzHostedService(options =>
        {
            // On shutdown the hosted service waits for running jobs to finish.
            options.WaitForJobsToComplete = true;
        });

        // Register JobScheduler as singleton so SchedulerWorker can inject it
        builder.Services.AddSingleton<JobScheduler>();

        // Register worker responsible for managing Quartz scheduling lifecycle
        builder.Services.AddHostedService<SchedulerWorker>();

        builder.Services.AddTransient<IHRMRepository, HRMRepository>();
        builder.Services.AddTransient<IEvdeVikRepo, EvdeVikRepo>();
        // This name must match the CreateClient call in FirebaseAppsJob. Its 2-minute timeout
        // applies to each FCM send.
        builder.Services.AddHttpClient("FirebaseClient", client =>
        {
            client.Timeout = TimeSpan.FromMinutes(2);
        });
        var host = builder.Build();

        try
        {
            host.Run();
        }
        catch (Exception ex)
        {
            // Fatal startup or runtime errors are logged before Log.CloseAndFlush in finally
            // writes out buffered entries.
            Log.Fatal(ex, "Service terminated unexpectedly.");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
