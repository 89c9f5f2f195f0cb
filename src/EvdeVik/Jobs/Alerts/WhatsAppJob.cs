/*
 * Posts one PendingAlert to the row's URL as a JSON body of API key, sender, recipient, template
 * id and message, then turns the reply's HTTP status into IsSuccess and its body into
 * ClientMessage.
 */
using EvdeVik.Entity;
using EvdeVik.Helpers.Common;
using Newtonsoft.Json;
using System.Text;

namespace EvdeVik.Jobs.Alerts
{
    /// <summary>
    /// Sends one WhatsApp template message through the gateway at the row's URL, from the
    /// business number to the alert's recipient.
    /// </summary>
    public class WhatsAppJob
    {
        private static readonly HttpClient Client = new();

        public BaseResponse SendWhatsMessage(PendingAlert alert)
        {
            var body = new
            {
                apiKey = alert.API_KEY,
                from = alert.Business_AcNo,
                to = alert.Alert_To,
                templateId = alert.WATemplate_Id,
                message = alert.Message
            };
            var request = new HttpRequestMessage(HttpMethod.Post, alert.URL)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };

            // The send is synchronous on one shared static HttpClient, and a failed connection
            // throws instead of returning IsSuccess false.
            using var response = Client.Send(request);
            using var reader = new StreamReader(response.Content.ReadAsStream());
            return new BaseResponse { IsSuccess = response.IsSuccessStatusCode, ClientMessage = reader.ReadToEnd() };
        }
    }
}
