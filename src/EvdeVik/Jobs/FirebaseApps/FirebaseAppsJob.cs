/*
 * Sends push notifications through the Firebase Cloud Messaging HTTP v1 endpoint, one for each
 * pending alert row the repository returns, and then marks those alerts in the HRM repository.
 * Execute reads the fourth table of the pending-alerts dataset and stops early if it is missing or
 * empty. Otherwise it reads the project id from the service-account JSON, takes a bearer token
 * from a static cache, and posts one message per row with the named "FirebaseClient" HttpClient. A
 * row's status is updated after a successful send, or after a failed send once an hour has passed
 * since its alert date. The token cache is static and guarded by a semaphore, so every job
 * instance in the process shares one token.
 */
using Google.Apis.Auth.OAuth2;
using EvdeVik.Data;
using EvdeVik.Entity;
using EvdeVik.Helpers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System.Data;
using System.Net.Http.Headers;

namespace EvdeVik.Jobs.FirebaseApps
{
    /// <summary>
    /// Quartz will not start a second run of this job while one is still going, so a slow batch
    /// cannot overlap the next trigger and send the same alerts twice.
    /// </summary>
    [DisallowConcurrentExecution]
    public class FirebaseAppsJob : IJob
    {
        private readonly IHRMRepository _hrrepo;
        private readonly ILogger<FirebaseAppsJob> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IEvdeVikRepo _repository;

        // ── Static OAuth2 token cache (shared across job instances) ──
        private static string? _cachedToken = null;
        /// <summary>
        /// Compared against DateTime.UtcNow. Because it starts at MinValue, the first call always
        /// fetches a new token.
        /// </summary>
        private static DateTime _tokenExpiry = DateTime.MinValue;
        /// <summary>
        /// A count of one lets only one caller refresh the token at a time.
        /// </summary>
        private static readonly SemaphoreSlim _tokenLock = new(1, 1);

        public FirebaseAppsJob(IHRMRepository hrrepo, IEvdeVikRepo repo, ILogger<FirebaseAppsJob> logger, IHttpClientFactory httpClientFactory)
        {
            _hrrepo = hrrepo;
            _repository = repo;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
               
                    _logger.LogInformation(SerilogConfig.LogEvents.Leave, "firebase Job Started");
                    var ds = await _repository.GetPendingAlerts();
                    // Only table index 3 holds the alert rows. A null dataset fails the Count > 0
                    // test, which yields null here and ends the run without asking for a token.
                    var dt = ds?.Tables.Count > 0 ? ds.Tables[3] : null;
                    if (dt == null || dt.Rows.Count == 0)
                {
                    _logger.LogInformation(SerilogConfig.LogEvents.Leave, "No data — token  , job end.");
                    return;
                }
                try
                {
                    // project_id from this JSON goes into the send URL, and the whole JSON is used
                    // to mint the OAuth2 token.
                    string serviceAccountJson = Common.FirebaseCredentialsHrproSheduler.GetFirebaseJson();
                    var jObj = JObject.Parse(serviceAccountJson);
                    string? projectId = jObj["project_id"]?.ToString();

                    string? accessToken = await GetCachedAccessTokenAsync(serviceAccountJson);
                    var result = await _repository.GetPendingAlerts();
                    var dTable = result.Tables[3];

                    string fcmUrl = $"https://fcm.googleapis.com/v1/projects/{projectId}/messages:send";
                    var httpClient = _httpClientFactory.CreateClient("FirebaseClient");
                    // Each CreateClient call returns a new HttpClient instance, so setting the
                    // default Authorization header here applies only to this run's requests.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    int successCount = 0;
                    int failCount = 0;

                    foreach (DataRow item in dt.Rows)
                    {
                        string? fcmToken = item["FirebaseId"]?.ToString();

                        // A row with no device token is counted as a failure, and its status is
                        // not updated here.
                        if (string.IsNullOrWhiteSpace(fcmToken))
                        {
                            _logger.LogWarning(SerilogConfig.LogEvents.Leave, "Empty FirebaseId, Alert_Log_Id: {Id}", item["Alert_Log_Id"]);
                            failCount++;
                            continue;
                        }
                        int alertLogId = Convert.ToInt32(item["Alert_Log_Id"]);
                        DateTime alertDate = Convert.ToDateTime(item["Alert_Date"]);
                        // Failure cutoff for marking the row. For example, Alert_Date 10:00 gives
                        // 11:00: a failed send at 10:40 leaves the status unchanged, while one at
                        // 11:05 marks it anyway.
                        DateTime allowUpdateAfter = alertDate.AddHours(1);


                        // Ref_Id2 is optional. A missing column or a null value both become an
                        // empty string.
                        string empId = item.Table.Columns.Contains("Ref_Id2") ? item["Ref_Id2"]?.ToString() ?? "" : "";

                        // Title and body are sent inside the FCM "data" map rather than as a
                        // notification block, so the receiving app handles how they are shown.
                        var body = new
                        {
                            message = new
                            {
                                token = fcmToken,
                                data = new
                                {
                                    title = item["Event"]?.ToString(),
                                    body = item["Message"]?.ToString()
                                }
                            }
                        };

                        // The try is per row, so one failed send is logged and counted without
                        // stopping the rest of the batch. An exception never updates the status.
                        try
                        {
                            var content = new StringContent(
                                JsonConvert.SerializeObject(body),
                                System.Text.Encoding.UTF8,
                                "application/json");

                            var apiResponse = await httpClient.PostAsync(fcmUrl, content);

                            if (apiResponse.IsSuccessStatusCode)
                            {
                                successCount++;
                                // Marks the alert once FCM accepts the message.
                                await _hrrepo.UpdateFirebasestatusAsync(new FirebaseappStatuschange
                                {
                                    Alert_Log_Id = alertLogId,
                                    EmpId = empId
                                });
                            }
                            else
                            {
                                var err = await apiResponse.Content.ReadAsStringAsync();
                                _logger.LogWarning(SerilogConfig.LogEvents.Leave, "FCM failed [{Status}] AlertLogId {Id}: {Body}", apiResponse.StatusCode, alertLogId, err);
                                failCount++;

                                // Compared in local time against Alert_Date as stored.
                                if (DateTime.Now >= allowUpdateAfter)
                                {
                                    await _hrrepo.UpdateFirebasestatusAsync(new FirebaseappStatuschange
                                    {
                                        Alert_Log_Id = alertLogId,
                                        EmpId = empId
                                    });
                                    _logger.LogInformation(SerilogConfig.LogEvents.Leave, "Status updated AlertLogId {Id}", alertLogId);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(SerilogConfig.LogEvents.Leave, ex, "FCM exception AlertLogId {Id}", alertLogId);
                            failCount++;
                        }
                    }

                    // Success plus Fail equals the number of rows read.
                    _logger.LogInformation(SerilogConfig.LogEvents.Leave, "firebase Job End — Success: {S}, Fail: {F}", successCount, failCount);
                }
                catch (Exception ex) { _logger.LogError(SerilogConfig.LogEvents.Leave, ex, "Firebase block failed"); }

            }
            catch (Exception ex)
            {
                _logger.LogError(SerilogConfig.LogEvents.Leave, ex, "fire Job outer error");
            }
        }

        // Cache the token for 50 minutes (Google access tokens are valid for one hour)
        private static async Task<string> GetCachedAccessTokenAsync(string serviceAccountJson)
        {
            // Fast path: a valid cached token is returned without taking the lock.
            if (_cachedToken != null && DateTime.UtcNow < _tokenExpiry)
                return _cachedToken;

            await _tokenLock.WaitAsync();
            try
            {
                // Checked again after taking the lock, because another caller may have refreshed
                // the token while this one waited.
                if (_cachedToken != null && DateTime.UtcNow < _tokenExpiry)
                    return _cachedToken;

                // The token is scoped to Firebase messaging only.
                var credential = GoogleCredential.FromJson(serviceAccountJson)
                    .CreateScoped("https://www.googleapis.com/auth/firebase.messaging");

                var token = await credential.UnderlyingCredential
                    .GetAccessTokenForRequestAsync();

                _cachedToken = token;
                // The cached token counts as valid until this UTC time.
                _tokenExpiry = DateTime.UtcNow.AddMinutes(50);
                return _cachedToken;
            }
            finally
            {
                // Released in finally, so a failed token fetch does not leave later callers
                // blocked.
                _tokenLock.Release();
            }
        }
    }


}
