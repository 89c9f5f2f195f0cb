using EvdeVik.Entity;
using EvdeVik.Helpers.Common;
using Newtonsoft.Json;
using System.Text;

namespace EvdeVik.Jobs.Alerts
{
    /// <summary>
    /// Pushes one notification to the device token FirebaseId through the push gateway at the
    /// row's URL, authorised by the row's API_KEY.
    /// </summary>
    public class FCMJob
    {
        private static readonly HttpClient Client = new();

        public async Task<BaseResponse> SendFCMNotification(PendingAlert alert)
        {
            var body = new
            {
                to = alert.FirebaseId,
                notification = new { title = alert.Subject, body = alert.Message }
            };
            var request = new HttpRequestMessage(HttpMethod.Post, alert.URL)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("Authorization", "key=" + alert.API_KEY);

            using var response = await Client.SendAsync(request);
            return new BaseResponse { IsSuccess = response.IsSuccessStatusCode, ClientMessage = await response.Content.ReadAsStringAsync() };
        }
    }
}
