/*
 * Keeps the Quartz schedule in line with configuration. Two static tables list interval-based jobs
 * and cron-based jobs. SyncJobsFromConfig walks both and, for each job, reads an enable flag under
 * "Jobs:{name}" plus its interval or cron key. An enabled job that is missing gets scheduled, a
 * running job whose interval or cron text differs gets rescheduled, and a disabled job that exists
 * gets deleted. Because the sync is idempotent it can be called over and over. StartAsync must run
 * first, since it sets the scheduler the sync methods use.
 */
using EvdeVik.Helpers;
using EvdeVik.Jobs.Alerts;
using EvdeVik.Jobs.Leave;
using EvdeVik.Jobs.Salary;
using Microsoft.Extensions.Configuration;
using Quartz;
using Quartz.Impl.Matchers;
using Serilog;

namespace EvdeVik.Services.Scheduler
{
    public class JobScheduler
    {
        private readonly ISchedulerFactory _schedulerFactory;
        private readonly IConfiguration _config;
        private readonly ILogger<JobScheduler> _logger;
        /// <summary>
        /// Null until StartAsync runs.
        /// </summary>
        private IScheduler? _scheduler;

        public JobScheduler(ISchedulerFactory schedulerFactory, IConfiguration config, ILogger<JobScheduler> logger)
        {
            _schedulerFactory = schedulerFactory;
            _config = config;
            _logger = logger;
        }

        public async Task StartAsync()
        {
            _scheduler = await _schedulerFactory.GetScheduler();
            await _scheduler.Start();
        }

        public async Task StopAsync()
        {
            // If the scheduler was never obtained or started, nothing happens.
            if (_scheduler?.IsStarted == true)
            {
                await _scheduler.Shutdown();
            }
        }

        public async Task SyncJobsFromConfig()
        {
            // Each job has its own try, so a failure syncing one job does not stop the others from
            // being synced.
            foreach (var (name, type, triggerName, intervalKey) in Jobs)
            {
                try
                {
                    await HandleJob(name, type, triggerName, intervalKey);
                  
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to sync job {Job}", name);
                }
            }
            foreach (var (name, type, triggerName, cronKey) in CronJobs)
            {
                try
                { 
                    await HandleCronJob(name, type, triggerName, cronKey);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to sync cron job {Job}", name);
                }
            }
        }

        private async Task HandleJob(string name, Type type, string triggerName, string intervalKey)
        {
            // A missing flag reads as false, which treats the job as disabled and deletes it if it
            // exists.
            var isEnabled = _config.GetValue<bool>($"Jobs:{name}");
            var interval = _config.GetValue<int>(intervalKey);

            var jobKey = new JobKey(name);
            // The group "Default" must match the identity BuildTrigger and BuildCronTrigger give,
            // or GetTrigger would find nothing.
            var triggerKey = new TriggerKey(triggerName, "Default");

            if (isEnabled)
            {
                var exists = await _scheduler.CheckExists(jobKey);

                if (!exists)
                {
                    var job = JobBuilder.Create(type).WithIdentity(name).Build();
                    var trigger = BuildTrigger(triggerName, interval);

                    await _scheduler.ScheduleJob(job, trigger);

                    _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "Scheduled {Job} every {Sec}s", name, interval);
                }
                else
                {
                    var existingTrigger = await _scheduler.GetTrigger(triggerKey);

                    // Only a simple trigger is compared. A missing trigger or one of another type
                    // is left unchanged.
                    if (existingTrigger is ISimpleTrigger simpleTrigger)
                    {
                        // Compared in whole seconds. For example, a trigger running every 60 s
                        // with the config now set to 300 does not match and is rescheduled.
                        var currentInterval = (int)simpleTrigger.RepeatInterval.TotalSeconds;

                        if (currentInterval != interval)
                        {
                            // Replaces the trigger under the same key. The new trigger starts at
                            // once.
                            await _scheduler.RescheduleJob(triggerKey, BuildTrigger(triggerName, interval));
                            _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "Rescheduled {Job} to {Sec}s", name, interval);
                        }
                    }
                }
            }
            else
            {
                var exists = await _scheduler.CheckExists(jobKey);

                if (exists)
                {
                    // Removing the job in Quartz also removes its triggers, so a later enable goes
                    // through the create path again.
                    await _scheduler.DeleteJob(jobKey);
                    _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "Deleted disabled job {Job}", name);
                }
            }
        }
        private async Task HandleCronJob(string name, Type type, string triggerName, string cronKey)
        {
            var isEnabled = _config.GetValue<bool>($"Jobs:{name}");
            // Fallback when the key is missing: seconds 0, minute 0, hours 9 through 18, which
            // fires on the hour from 9:00 to 18:00 every day.
            var cron = _config.GetValue<string>(cronKey) ?? "0 0 9-18 * * ?"; // fallback cron

            var jobKey = new JobKey(name);
            var triggerKey = new TriggerKey(triggerName, "Default");

            if (isEnabled)
            {
                var exists = await _scheduler.CheckExists(jobKey);

                if (!exists)
                {
                    var job = JobBuilder.Create(type).WithIdentity(name).Build();
                    var trigger = BuildCronTrigger(triggerName, cron);

                    await _scheduler.ScheduleJob(job, trigger);
                    _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "Scheduled cron job {Job} with {Cron}", name, cron);
                }
                else
                {
                    var existingTrigger = await _scheduler.GetTrigger(triggerKey);

                    // A plain string comparison, so even a whitespace difference in the configured
                    // cron causes a reschedule.
                    if (existingTrigger is ICronTrigger cronTrigger && cronTrigger.CronExpressionString != cron)
                    {
                        await _scheduler.RescheduleJob(triggerKey, BuildCronTrigger(triggerName, cron));
                        _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "Rescheduled cron job {Job} to {Cron}", name, cron);
                    }
                }
            }
            else
            {
                var exists = await _scheduler.CheckExists(jobKey);

                if (exists)
                {
                    await _scheduler.DeleteJob(jobKey);
                    _logger.LogInformation(SerilogConfig.LogEvents.ServiceLog, "Deleted disabled cron job {Job}", name);
                }
            }
        }

        /// <summary>
        /// The trigger repeats forever at the given number of seconds and first fires as soon as it
        /// is scheduled.
        /// </summary>
        private static ITrigger BuildTrigger(string name, int seconds)
        {
            return TriggerBuilder.Create()
                .WithIdentity(name, "Default")
                .WithSimpleSchedule(x => x.WithIntervalInSeconds(seconds).RepeatForever())
                .StartNow()
                .Build();
        }
        private static ITrigger BuildCronTrigger(string name, string cronExpression)
        {
            return TriggerBuilder.Create()
                .WithIdentity(name, "Default")
                .WithCronSchedule(cronExpression, x =>
                {
                    // Cron fields are read in this time zone rather than the server's local zone.
                    x.InTimeZone(TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"));
                    // After missed firings, for example while the service was down, the trigger
                    // fires once right away and then follows its normal schedule.
                    x.WithMisfireHandlingInstructionFireAndProceed();
                })
                .StartNow()
                .Build();
        }

        /// <summary>
        /// Name serves both as the Quartz JobKey and as the suffix of the "Jobs:{Name}" enable
        /// flag. IntervalKey points to the interval in seconds.
        /// </summary>
        private static readonly (string Name, Type Type, string TriggerName, string IntervalKey)[] Jobs =
        {
            ("HRSalaryCalculationJob", typeof(HRSalaryCalculationJob), "SalaryTrigger", "QuartzScheduler:SalaryJobIntervalInSeconds"),
            ("HRLeaveJob", typeof(HRLeaveJob), "LeaveTrigger", "QuartzScheduler:LeaveJobIntervalInSeconds"),
            ("EvdeVikJob", typeof(EvdeVikJob), "EvdeVikJobTrigger", "QuartzScheduler:EvdeVikJobIntervalInSeconds"),
            ("AttendancePushJob", typeof(EvdeVik.Jobs.AttendanceJob.AttendancePushJob), "AttendanceTrigger", "QuartzScheduler:AttendanceIntervalInSeconds"),
             ("FirebaseTriggerJob", typeof(EvdeVik.Jobs.FirebaseApps.FirebaseAppsJob), "FirebaseTrigger", "QuartzScheduler:FirebaseTriggerJobJobIntervalInSeconds"),
             ("BulkDocumentTriggerJob", typeof(EvdeVik.Jobs.BulkDocument.BulkDocumentJob), "BulkDocumentTrigger", "QuartzScheduler:BulkDocumentTriggerJobJobIntervalInSeconds"),
        };
        /// <summary>
        /// CronKey points to a cron expression, and HandleCronJob uses its fallback when that key
        /// is missing.
        /// </summary>
        private static readonly (string Name, Type Type, string TriggerName, string CronKey)[] CronJobs =
        {
                ("AutoAlertAndTriggerJob", typeof(AutoAlertAndTriggerJob), "AutoAlertTrigger","QuartzScheduler:AutoAlertAndTriggerMorningCron"),
        };

    }
}
