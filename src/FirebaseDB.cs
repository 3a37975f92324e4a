/*
 * Reads and writes JSON at paths of a stats database over REST, building each URL as the base URL
 * plus a path plus ".json". get returns the response body as text. put sends a PATCH with one
 * named counter, and post adds a new child under a path. All three methods share one static
 * HttpClient.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Frija {
    public class FirebaseDB
    {
        /// <summary>
        /// One client is shared by every call, so the calls reuse its connections.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// FRIJA_STATS_URL points a run or a test at another stats database.
        /// </summary>
        private static readonly string baseUrl = Environment.GetEnvironmentVariable("FRIJA_STATS_URL") ?? "https://stats-db.example/";

        public static async Task<string> get(string path, String key = "")
        {
            // The key is appended right after the path with no separator, so path "stats/" with
            // key "v1" requests baseUrl + "stats/v1.json". The status code is not checked, so an
            // error body is returned like data.
            HttpResponseMessage response = await client.GetAsync(baseUrl + path + key + ".json");
            return await response.Content.ReadAsStringAsync();
        }

        public static async Task put(string path, string key, int value)
        {
            JObject payload = null;

            // Each case builds an object whose only property is named after the key, so the value
            // 5 with "ver_installs" becomes {"ver_installs":5}.
            switch(key)
            {
                case "total_installs":
                    payload = JObject.FromObject(new { total_installs = value });
                    break;
                case "total_downloads":
                    payload = JObject.FromObject(new { total_downloads = value });
                    break;
                case "ver_installs":
                    payload = JObject.FromObject(new { ver_installs = value });
                    break;
                case "firmware_downloads":
                    payload = JObject.FromObject(new { firmware_downloads = value });
                    break;
            }

            // PATCH writes only the listed field and leaves the path's other children in place.
            var method = new HttpMethod("PATCH");
            var request = new HttpRequestMessage(method, baseUrl + path + ".json");
            request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");

            // The response is awaited but never inspected.
            HttpResponseMessage response = await client.SendAsync(request);
        }

        /*adds payload under path as a new child, with a key the database makes*/
        public static async Task post(string path, JObject payload)
        {
            HttpResponseMessage response = await client.PostAsync(baseUrl + path + ".json", new StringContent(payload.ToString(), Encoding.UTF8, "application/json"));
        }
    }
}
