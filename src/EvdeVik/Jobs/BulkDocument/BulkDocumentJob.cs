/*
 * Quartz job that reads campaign document requests and posts each row's Json to a reporting
 * endpoint under that row's BaseURL. It then records the outcome per row: status 2 with
 * "Generated", or status 3 with the client message. GenerateDocument is static and turns HTTP
 * error replies into exceptions that carry the response body. An exception on any row stops the
 * loop, is logged under BulkDocumentJob and is rethrown to Quartz, and rows already updated keep
 * their new status.
 */
using EvdeVik.Data;
using EvdeVik.Entity;
using EvdeVik.Helpers.Common;
using static EvdeVik.Helpers.SerilogConfig;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quartz;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace EvdeVik.Jobs.BulkDocument
{
    [DisallowConcurrentExecution]
    public class BulkDocumentJob(IEvdeVikRepo repo, ILogger<BulkDocumentJob> logger) : IJob
    {
        private readonly IEvdeVikRepo _repository = repo;
        private readonly ILogger<BulkDocumentJob> _logger = logger;

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation(LogEvents.BulkDocumentJob, "BulkDocumentJob Started");

                var result = await _repository.GetCampaignDocument();
                BaseResponse resp = new BaseResponse();

                foreach (System.Data.DataRow dr in result.Tables[0].Rows)
                {
                    // The full request body and base URL of each row are written to the
                    // BulkDocumentJob log before the call.
                    _logger.LogInformation(LogEvents.BulkDocumentJob, "Json-->" + dr["Json"].ToString());
                    _logger.LogInformation(LogEvents.BulkDocumentJob, "BaseURL-->" + dr["BaseURL"].ToString());

                    // HTTP errors are thrown rather than returned. Status 3 is therefore stored
                    // only when the endpoint answers normally with IsSuccess not true, and a
                    // thrown error leaves this row unrecorded.
                    resp = GenerateDocument(dr["Json"].ToString(), dr["BaseURL"].ToString());


                    DocumentAlert doc = new DocumentAlert();
                    // These values are converted through ToString, so a DBNull becomes an empty
                    // string and throws FormatException.
                    doc.SrNo = Convert.ToInt32(dr["SrNo"].ToString());
                    if (resp.IsSuccess == true)
                    {
                        doc.Remark = "Generated";
                        doc.Status = 2;
                    }
                    else
                    {
                        doc.Remark = resp.ClientMessage;
                        doc.Status = 3;
                    }
                    doc.UserId = dr["User_ID"].ToString();
                    doc.Module_Id = Convert.ToInt32(dr["Module_Id"].ToString());
                    doc.Event_Id = Convert.ToInt32(dr["Event_Id"].ToString());

                    await _repository.CampaignDocument_Update(doc);
                }
                _logger.LogInformation(LogEvents.BulkDocumentJob, "BulkDocumentJob Completed");
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.BulkDocumentJob, ex, "BulkDocumentJob Error");
                throw;
            }
        }

        /// <summary>
        /// Sends jsonData as a UTF-8 POST body without a byte-order mark and returns the
        /// deserialized reply. Trailing slashes are trimmed first, so a base URL with or without a
        /// final slash produces the same endpoint path.
        /// </summary>
        public static BaseResponse GenerateDocument(string jsonData, string baseUrl)
        {
            try
            {
                using var client = new WebClient();
                // Add headers 
                client.Headers["Content-Type"] = "application/json";
                client.Encoding = new System.Text.UTF8Encoding(false);
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                client.Headers[HttpRequestHeader.UserAgent] = "VB.NET-Client/1.0";

                string uri = baseUrl.TrimEnd('/') + "/PeltabexReportingAPI/api/PeltabexReport/GenerateHighrisCustomReport";
                // Perform POST request & get the response 
                string responseJson = client.UploadString(uri, "POST", jsonData);
                // Deserialize response JSON back to object 
                return JsonConvert.DeserializeObject<BaseResponse>(responseJson);
            }
            catch (WebException webEx)
            {
                // A WebException with no response, such as a failed connection, keeps only its
                // message. When a response exists, its body is read and placed in the new
                // exception's message.
                if (webEx.Response == null)
                    throw new Exception("API Error: " + webEx.Message, webEx);
                using var reader = new StreamReader(webEx.Response.GetResponseStream());
                var errorDetails = reader.ReadToEnd();
                throw new Exception("API Error: " + errorDetails, webEx);
            }
        }
    }
}
