/*
 * Quartz job that runs the repository's AutoAlert step and then its TriggerEventConfig step. Each
 * step is logged at start and end under the Alerts EventId, so the entries land in the Alerts log
 * folder. DisallowConcurrentExecution stops Quartz from overlapping runs of this job.
 */
using EvdeVik.Data;
using static EvdeVik.Helpers.SerilogConfig;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Net.Mail;
using System.Threading.Tasks;

namespace EvdeVik.Jobs.Alerts
{
    [DisallowConcurrentExecution]    
    public class AutoAlertAndTriggerJob : IJob
    {
       
        private readonly IEvdeVikRepo _repo;
        private readonly ILogger<AutoAlertAndTriggerJob> _logger;
        // Constructor injection
        public AutoAlertAndTriggerJob(IEvdeVikRepo repo, ILogger<AutoAlertAndTriggerJob> logger)
        {
            _repo = repo;
            _logger = logger;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogInformation(LogEvents.Alerts, "------Auto alert call  start------- ");
            // This is awaited before the trigger step begins. If it throws, the trigger step and
            // the end messages are skipped and the exception goes to Quartz.
            await _repo.AutoAlert();
            _logger.LogInformation(LogEvents.Alerts, "------Auto alert call  end------- ");

            _logger.LogInformation(LogEvents.Alerts, "------Auto alert Trigger  start------- ");
            await _repo.TriggerEventConfig();
            _logger.LogInformation(LogEvents.Alerts, "------Auto alert Trigger  end------- ");
        }
    }
}
