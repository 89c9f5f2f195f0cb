/*
 * Quartz job that reads pending alerts as four result tables, in the order email, SMS, WhatsApp
 * and FCM, and hands each list to HandleAlert for its channel. The four channel loops are started
 * together and awaited as a group, while each loop works through its own alerts one at a time. For
 * each alert, the loop marks the tray, sends the alert once it is due, and writes the outcome back
 * through the repository.
 */
using EvdeVik.Data;
using EvdeVik.Entity;
using EvdeVik.Helpers;
using EvdeVik.Helpers.Common;
using static EvdeVik.Helpers.SerilogConfig;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace EvdeVik.Jobs.Alerts
{
    [DisallowConcurrentExecution]  // prevent parallel runs
    public class EvdeVikJob : IJob
    {
       
        private readonly IEvdeVikRepo _repository;
        private readonly ILogger<EvdeVikJob> _logger;
        private readonly ILoggerFactory _loggerFactory;

        public EvdeVikJob(IEvdeVikRepo repo, ILogger<EvdeVikJob> logger, ILoggerFactory loggerFactory)
        {
            _repository = repo;
            _logger = logger;
            _loggerFactory = loggerFactory;
        }
        public async Task Execute(IJobExecutionContext context)
        {
           
            _logger.LogInformation("------SendAlerts Start------- " + DateTime.Now);
            DataSet ds = await _repository.GetPendingAlerts();
            // Tables are read by position, so the stored result must return at least four tables
            // in this order. Fewer tables throws before anything is sent.
            List<PendingAlert> emailAlert = ds.Tables[0].ConvertDataTableToList<PendingAlert>();
            List<PendingAlert> smsAlert = ds.Tables[1].ConvertDataTableToList<PendingAlert>();
            List<PendingAlert> whatsalert = ds.Tables[2].ConvertDataTableToList<PendingAlert>();
            List<PendingAlert> fcmalert = ds.Tables[3].ConvertDataTableToList<PendingAlert>();


            var whatsAppJob = new WhatsAppJob();
            var emailJob = new EmailJob(_loggerFactory);
            var fCMJob = new FCMJob();
            var sms = new SMSJob();
            // The email, SMS and WhatsApp senders are wrapped in async lambdas so that their plain
            // BaseResponse result fits the Task-returning delegate. FCM's method is passed
            // directly.
            await Task.WhenAll(

                HandleAlert(whatsalert, async x => whatsAppJob.SendWhatsMessage(x)),
                HandleAlert(emailAlert, async x => emailJob.SendEmail(x)),
                HandleAlert(smsAlert, async x => sms.SendSMS(x)),
                HandleAlert(fcmalert, fCMJob.SendFCMNotification)
            );

            _logger.LogInformation("------SendAlerts End------- " + DateTime.Now);
        }

        /// <summary>
        /// A failure on one alert is caught, recorded as status 2 with the exception message, and
        /// the loop moves on to the next alert. If the update inside the catch throws, the
        /// exception leaves this channel loop and faults the WhenAll.
        /// </summary>
        private async Task HandleAlert(List<PendingAlert> alerts, Func<PendingAlert, Task<BaseResponse>> sendAlertMethod)
        {
            foreach (var alert in alerts)
            {
                try
                {
                    // Mark as started if a tray exists
                    if (alert.TrayId != 0)
                    {
                        // This remark is written on every run for a trayed alert, even when the
                        // alert is not yet due and is skipped below.
                        alert.Remark = GetAlertType(alert.Alert_Type) + " Sending Start Successfully";
                        await _repository.UpdateAlertTray(alert);
                    }

                    // Only send if scheduled time passed or not scheduled
                    if (alert.Schedule_Date == null || alert.Schedule_Date <= DateTime.Now)
                    {
                        var resp = await sendAlertMethod(alert);
                        // Any value other than true, whether false or null, is stored as status 2
                        // with the client message as the remark.
                        alert.Status = resp.IsSuccess == true ? 1 : 2;
                        alert.Remark = resp.ClientMessage;
                        await _repository.UpdateProcessTransaction(alert);
                    }
                }
                catch (Exception ex)
                {
                    alert.Status = 2;
                    alert.Remark = ex.Message;
                    await _repository.UpdateProcessTransaction(alert);
                }
            }
        }

        /// <summary>
        /// Maps codes 1, 2, 4 and 5 to a channel name, and any other code to an empty string. For
        /// example, 2 gives the remark "SMS Sending Start Successfully", while 3 leaves the remark
        /// starting with a space.
        /// </summary>
        private string GetAlertType(int alertType) => alertType switch
        {
            1 => "Email",
            2 => "SMS",
            4 => "FCM",
            5 => "WhatsApp",
            _ => ""
        };
    }
}
