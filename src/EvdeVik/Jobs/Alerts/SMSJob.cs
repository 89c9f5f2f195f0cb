using EvdeVik.Entity;
using EvdeVik.Helpers.Common;
using System.Net;

namespace EvdeVik.Jobs.Alerts
{
    /// <summary>
    /// Sends one SMS through the gateway at the row's URL. The gateway's reply becomes the remark,
    /// and a refusal's reply is the reason.
    /// </summary>
    public class SMSJob
    {
        private static readonly HttpClient Client = new();

        public BaseResponse SendSMS(PendingAlert alert)
        {
            string url = $"{alert.URL}?apikey={WebUtility.UrlEncode(alert.API_KEY)}&sid={WebUtility.UrlEncode(alert.SID)}" +
                $"&to={WebUtility.UrlEncode(alert.Alert_To)}&templateid={WebUtility.UrlEncode(alert.SMSTemplate_Id)}" +
                $"&message={WebUtility.UrlEncode(alert.Message)}";

            using var response = Client.Send(new HttpRequestMessage(HttpMethod.Get, url));
            using var reader = new StreamReader(response.Content.ReadAsStream());
            return new BaseResponse { IsSuccess = response.IsSuccessStatusCode, ClientMessage = reader.ReadToEnd() };
        }
    }
}
