/*
 * Checks that JobScheduler.SyncJobsFromConfig keeps a real Quartz scheduler in line with
 * configuration. Each test edits the in-memory settings between syncs, then reads triggers and job
 * keys straight from the scheduler. Together the tests cover adding, rescheduling and deleting
 * jobs, and show that one bad entry does not stop the others. The scheduler is put into standby
 * right after start, so no trigger fires a job while a test runs.
 */
using System.Collections.Specialized;
using EvdeVik.Services.Scheduler;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz;
using Quartz.Impl;

namespace EvdeVik.Tests;

public class JobSchedulerTests
{
    /// <summary>
    /// The configuration is changed through its indexer between calls, and each sync is expected to
    /// read the current values.
    /// </summary>
    private readonly IConfigurationRoot _config = new ConfigurationBuilder().AddInMemoryCollection().Build();
    /// <summary>
    /// A new instance name per test class instance gives each test its own scheduler rather than
    /// one already registered under the same name.
    /// </summary>
    private readonly StdSchedulerFactory _factory = new(new NameValueCollection { ["quartz.scheduler.instanceName"] = Guid.NewGuid().ToString() });

    /// <summary>The scheduler is started as the service starts it, then held so no job fires.</summary>
    private async Task<(JobScheduler, IScheduler)> StartAsync()
    {
        var jobScheduler = new JobScheduler(_factory, _config, NullLogger<JobScheduler>.Instance);
        await jobScheduler.StartAsync();
        // The test relies on this returning the same scheduler that JobScheduler started through
        // the shared factory.
        var scheduler = await _factory.GetScheduler();
        await scheduler.Standby();
        return (jobScheduler, scheduler);
    }

    [Fact]
    public async Task Sync_SchedulesEnabledJobs_ReschedulesChanges_AndDeletesDisabledOnes()
    {
        _config["Jobs:HRLeaveJob"] = "true";
        _config["QuartzScheduler:LeaveJobIntervalInSeconds"] = "300";
        _config["Jobs:AutoAlertAndTriggerJob"] = "true";
        _config["QuartzScheduler:AutoAlertAndTriggerMorningCron"] = "0 0 9 * * ?";
        var (jobScheduler, scheduler) = await StartAsync();

        await jobScheduler.SyncJobsFromConfig();
        // Interval jobs are expected to get a simple trigger and cron jobs a cron trigger, both in
        // the "Default" group.
        var leave = (ISimpleTrigger)(await scheduler.GetTrigger(new TriggerKey("LeaveTrigger", "Default")))!;
        var cron = (ICronTrigger)(await scheduler.GetTrigger(new TriggerKey("AutoAlertTrigger", "Default")))!;
        Assert.Equal(TimeSpan.FromSeconds(300), leave.RepeatInterval);
        Assert.Equal("0 0 9 * * ?", cron.CronExpressionString);
        // The zone is compared by its base offset, +05:30, rather than by the zone object itself.
        Assert.Equal(TimeZoneInfo.FindSystemTimeZoneById("India Standard Time").BaseUtcOffset, cron.TimeZone.BaseUtcOffset);
        // No Jobs:EvdeVikJob key is set, and the job is expected to be absent, so a missing flag
        // means the job is not scheduled.
        Assert.False(await scheduler.CheckExists(new JobKey("EvdeVikJob")));

        // The second sync must replace the existing triggers: 300 s becomes 120 s, and 9:00
        // becomes 9:30.
        _config["QuartzScheduler:LeaveJobIntervalInSeconds"] = "120";
        _config["QuartzScheduler:AutoAlertAndTriggerMorningCron"] = "0 30 9 * * ?";
        await jobScheduler.SyncJobsFromConfig();
        leave = (ISimpleTrigger)(await scheduler.GetTrigger(new TriggerKey("LeaveTrigger", "Default")))!;
        cron = (ICronTrigger)(await scheduler.GetTrigger(new TriggerKey("AutoAlertTrigger", "Default")))!;
        Assert.Equal(TimeSpan.FromSeconds(120), leave.RepeatInterval);
        Assert.Equal("0 30 9 * * ?", cron.CronExpressionString);

        // Setting the flags to false must remove the jobs themselves, not just pause their
        // triggers.
        _config["Jobs:HRLeaveJob"] = "false";
        _config["Jobs:AutoAlertAndTriggerJob"] = "false";
        await jobScheduler.SyncJobsFromConfig();
        Assert.False(await scheduler.CheckExists(new JobKey("HRLeaveJob")));
        Assert.False(await scheduler.CheckExists(new JobKey("AutoAlertAndTriggerJob")));
        await jobScheduler.StopAsync();
    }

    [Fact]
    public async Task Sync_GoesOnPastABadEntry()
    {
        // The salary job has no interval, so Quartz refuses its trigger; the cron is not a cron.
        _config["Jobs:HRSalaryCalculationJob"] = "true";
        // Leave is the only valid entry here, so it must still be scheduled after the other two
        // fail.
        _config["Jobs:HRLeaveJob"] = "true";
        _config["QuartzScheduler:LeaveJobIntervalInSeconds"] = "60";
        _config["Jobs:AutoAlertAndTriggerJob"] = "true";
        _config["QuartzScheduler:AutoAlertAndTriggerMorningCron"] = "every morning";
        var (jobScheduler, scheduler) = await StartAsync();

        await jobScheduler.SyncJobsFromConfig();

        Assert.False(await scheduler.CheckExists(new JobKey("HRSalaryCalculationJob")));
        Assert.True(await scheduler.CheckExists(new JobKey("HRLeaveJob")));
        Assert.False(await scheduler.CheckExists(new JobKey("AutoAlertAndTriggerJob")));
        await jobScheduler.StopAsync();
    }
}
