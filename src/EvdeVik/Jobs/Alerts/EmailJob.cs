/*
 * Turns one PendingAlert row into an HTML MailMessage and sends it through an SmtpClient set up
 * from the same row. The message is either written as a file into a pickup folder or sent over the
 * network to the row's server. Success is logged and answered with a BaseResponse, and any failure
 * is logged and rethrown as it is.
 */
using EvdeVik.Entity;
using EvdeVik.Helpers.Common;
using static EvdeVik.Helpers.SerilogConfig;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Mail;

namespace EvdeVik.Jobs.Alerts
{
    /// <summary>
    /// Sends one email alert with the mail server settings carried on its own row. A failure is
    /// thrown to the caller, which records it on the alert.
    /// </summary>
    public class EmailJob
    {
        private readonly ILogger<EmailJob> _logger;

        public EmailJob(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<EmailJob>();
        }

        /// <summary>
        /// Returns only IsSuccess true, because a malformed address, an unreadable attachment, a
        /// bad port or an SMTP error all leave through the rethrow below.
        /// </summary>
        public BaseResponse SendEmail(PendingAlert alert)
        {
            try
            {
                using var mail = new MailMessage
                {
                    From = new MailAddress(alert.Email_Id, alert.Display_Name),
                    Subject = alert.Subject,
                    Body = alert.Message,
                    IsBodyHtml = true
                };
                AddAddresses(mail.To, alert.Alert_To);
                AddAddresses(mail.CC, alert.Alert_CC);
                AddAddresses(mail.Bcc, alert.Alert_BCC);
                if (!string.IsNullOrWhiteSpace(alert.AttacheFileName))
                    mail.Attachments.Add(new Attachment(alert.AttacheFileName));

                using var smtp = new SmtpClient();
                // Delivery_Method names an SmtpDeliveryMethod; anything else sends over the network.
                smtp.DeliveryMethod = Enum.TryParse(alert.Delivery_Method, true, out SmtpDeliveryMethod method) ? method : SmtpDeliveryMethod.Network;
                // A Delivery_Method of "network", a blank one or an unknown one reaches the else
                // branch. In pickup mode the server, port, SSL and credential fields go unused.
                if (smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    smtp.PickupDirectoryLocation = alert.Pickup_Directory;
                }
                else
                {
                    smtp.Host = alert.Server_Name;
                    // int.Parse throws on a blank or non-numeric port: "587" gives 587, while ""
                    // fails into the catch.
                    smtp.Port = int.Parse(alert.Server_Port);
                    smtp.EnableSsl = alert.SSL_Enable;
                    // User_Name and Password are read only when default credentials are off.
                    smtp.UseDefaultCredentials = alert.DefaultCredinatial;
                    if (!alert.DefaultCredinatial)
                        smtp.Credentials = new NetworkCredential(alert.User_Name, alert.Password);
                }
                smtp.Send(mail);

                _logger.LogInformation(LogEvents.Alerts, "Email sent, Transaction_Id {Id} to {To}", alert.Transaction_Id, alert.Alert_To);
                return new BaseResponse { IsSuccess = true, ClientMessage = "Email sent successfully" };
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.Alerts, ex, "Email failed, Transaction_Id {Id}", alert.Transaction_Id);
                throw;
            }
        }

        /// <summary>
        /// A field may hold several addresses, separated by commas or semicolons.
        /// </summary>
        private static void AddAddresses(MailAddressCollection addresses, string list)
        {
            if (!string.IsNullOrWhiteSpace(list))
                addresses.Add(list.Replace(';', ','));
        }
    }
}
