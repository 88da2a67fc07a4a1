using System.Text;
using Newtonsoft.Json;

namespace ChatManagerShared
{
    /// <summary>
    /// Calls on the CRM back end at ChatM.Cfg.BaseUrl, with the login the manager gave in ApiSession.
    /// </summary>
    public class ApiHelper
    {
        private static readonly HttpClient http = new HttpClient();

        public static async Task<string> PostAsync(string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ChatM.Cfg.BaseUrl + path);
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(ChatM.ApiSession?.Cookie))
                request.Headers.Add("Cookie", ChatM.ApiSession.Cookie);
            var response = await http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Stores a file on the CRM back end; the answer is the JSON {"Filename","OriginalName","FileSize"}.
        /// </summary>
        public async Task<string> Base64ToMyObsalinFileAsync(string path, string mimetype, string base64, string fileName, bool isInbox)
        {
            return await PostAsync(path, new { Mimetype = mimetype, Base64 = base64, FileName = fileName, IsInbox = isInbox });
        }
    }

    public class Api
    {
        /// <summary>
        /// Tells the CRM how one recipient of a campaign went.
        /// </summary>
        public async Task<string> ReportBroadcastCampaign(long campaignId, long resultId, long processBy, string status, string note)
        {
            return await ApiHelper.PostAsync("Campaign/ReportBroadcastCampaign", new { CampaignId = campaignId, ResultId = resultId, ProcessBy = processBy, Status = status, Note = note });
        }
    }
}
