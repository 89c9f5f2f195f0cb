/*
 * Quartz job that runs salary calculation through the HRM repository's CallSalaryAsync and logs
 * its start and completion. Errors are logged and then rethrown, so Quartz also sees the failed
 * run.
 */
using EvdeVik.Data;
using Quartz;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using EvdeVik.Entity;
using EvdeVik.Helpers;
using Google.Apis.Auth.OAuth2;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using Serilog;
namespace EvdeVik.Jobs.Salary
{
    /// <summary>
    /// Runs of this job never overlap, even with a short interval.
    /// </summary>
    [DisallowConcurrentExecution]
    public class HRSalaryCalculationJob : IJob
    {
        private readonly IHRMRepository _repository;
        private readonly ILogger<HRSalaryCalculationJob> _logger;

        public HRSalaryCalculationJob(IHRMRepository repo, ILogger<HRSalaryCalculationJob> logger)
        {
            _repository = repo;
            _logger = logger;
        }
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation(SerilogConfig.LogEvents.Salary, "Salary Job Started");
                await _repository.CallSalaryAsync();
                _logger.LogInformation(SerilogConfig.LogEvents.Salary, "Salary Job Completed");

            }
            catch (Exception ex)
            {
                _logger.LogError(SerilogConfig.LogEvents.Salary, ex, "Salary Job Error");
                // Rethrown after logging, so the exception also reaches Quartz's own failure
                // handling.
                throw;
            }

        }
    }
}
