/*
 * Quartz job that runs leave processing through the HRM repository's CallLeaveAsync, with log
 * entries before and after. Any exception is logged and not rethrown, so Quartz treats every run
 * as finished normally.
 */
using EvdeVik.Data;
using EvdeVik.Helpers;
using Microsoft.Extensions.Logging;
using Quartz;
using System.Net.Http.Headers;

namespace EvdeVik.Jobs.Leave
{
    /// <summary>
    /// Prevents overlapping leave runs if CallLeaveAsync takes longer than the trigger interval.
    /// </summary>
    [DisallowConcurrentExecution]
    public class HRLeaveJob : IJob
    {
        private readonly IHRMRepository _hrrepo;
        private readonly ILogger<HRLeaveJob> _logger;
        private readonly IHttpClientFactory _httpClientFactory;

        // ── Static OAuth2 token cache (shared across job instances) ──
        private static string? _cachedToken = null;
        private static DateTime _tokenExpiry = DateTime.MinValue;
        private static readonly SemaphoreSlim _tokenLock = new(1, 1);

        public HRLeaveJob(IHRMRepository hrrepo, ILogger<HRLeaveJob> logger, IHttpClientFactory httpClientFactory)
        {
            _hrrepo = hrrepo;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {

             
                    _logger.LogInformation(SerilogConfig.LogEvents.Leave, "Leave Job Started");
                    await _hrrepo.CallLeaveAsync();
                    _logger.LogInformation(SerilogConfig.LogEvents.Leave, "Leave Job end");
                
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, unlike the salary job, so the failure appears
                // only in this log entry.
                _logger.LogError(SerilogConfig.LogEvents.Leave, ex, "Leave Job outer error");
            }
        }
      

    }
}
