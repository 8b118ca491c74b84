/*
 * Sends one stored infrared signal to a device's HTTP endpoint. SendAsync loads the button's
 * setting from ButtonDatabase, uses its Data1 text as the JSON body, builds the target URL from
 * the saved URL1 setting, and POSTs the body through one shared HttpClient. A missing setting,
 * body or URL, or a non-success response, becomes an InvalidOperationException with a message.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace N_Remo
{
    public static class NatureRemoSender
    {
        /// <summary>
        /// One client is reused for every call, and its 10-second timeout applies to each request.
        /// A timeout surfaces as an exception from SendAsync, not as a status code.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        public static async Task SendAsync(string buttonName)
        {
            ButtonDatabase db = new ButtonDatabase();
            ButtonSetting setting = db.Load(buttonName);

            if (setting == null)
            {
                throw new InvalidOperationException(buttonName + "の設定がありません。");
            }

            string json = setting.Data1?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException(buttonName + "に赤外線情報がありません。");
            }

            string url = N_Remo.Properties.Settings.Default.URL1?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("Nature RemoのURLが設定されていません。");
            }

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }

            // Trailing slashes are removed before the suffix check. Otherwise "host/messages/"
            // would become "host/messages//messages".
            url = url.TrimEnd('/');

            if (!url.EndsWith("/messages", StringComparison.OrdinalIgnoreCase))
            {
                url = url + "/messages";
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri requestUri))
            {
                throw new InvalidOperationException("URLが正しくありません。\n" + url);
            }

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                request.Headers.TryAddWithoutValidation("X-Requested-With", "local");
                // The stored text is sent as-is and is not checked for valid JSON here.
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (HttpResponseMessage response = await httpClient.SendAsync(request))
                {
                    // The body is read before the status check so that a failure message can
                    // include the device's reply.
                    string responseText = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException(
                            "赤外線送信に失敗しました。\n" +
                            "HTTP: " + (int)response.StatusCode + "\n" +
                            responseText);
                    }
                }
            }
        }
    }
}
