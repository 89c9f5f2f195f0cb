/*
 * Hosted service that starts the Quartz scheduler and then re-syncs the job schedule from
 * configuration every 10 seconds until the host stops. A configuration change therefore takes
 * effect within about one cycle without restarting the service. On stop, the sync loop is ended
 * before Quartz is shut down.
 */
using EvdeVik.Helpers;
using EvdeVik.Services.Scheduler;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class SchedulerWorker : BackgroundService
{
    private readonly JobScheduler _jobScheduler;
    private readonly ILogger<SchedulerWorker> _logger;

    public SchedulerWorker(JobScheduler jobScheduler, ILogger<SchedulerWorker> logger)
    {
        _jobScheduler = jobScheduler;
        _logger = logger;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "SchedulerWorker starting...");

        try
        {
            await _jobScheduler.StartAsync();
            _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "Quartz Scheduler started successfully.");
        }
        catch (Exception ex)
        {
            _logger.LogCritical(SerilogConfig.LogEvents.ServiceLog, ex, "Failed to start Quartz Scheduler. Service will not run.");
            // Rethrowing makes host startup fail, rather than running with no scheduler.
            throw; // rethrow
        }

        // base.StartAsync launches ExecuteAsync, so the loop only begins after the scheduler that
        // SyncJobsFromConfig uses has been set.
        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "SchedulerWorker ExecuteAsync loop started.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Errors are caught per cycle, so one bad sync does not end the loop.
                await _jobScheduler.SyncJobsFromConfig();
            }
            catch (Exception ex)
            {
                _logger.LogError(SerilogConfig.LogEvents.ServiceLog, ex, "Error occurred during SyncJobsFromConfig. Will retry next cycle.");
            }

            // Passing stoppingToken lets a stop request cut the wait short instead of waiting up
            // to 10 s.
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }

        _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "SchedulerWorker is stopping.");
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "SchedulerWorker stopping, shutting down Quartz...");

        // base.StopAsync cancels the sync loop and waits for it before Quartz is shut down.
        await base.StopAsync(cancellationToken);
        await _jobScheduler.StopAsync();
    }
}
