using System;
using System.Net;
using Model;
using Newtonsoft.Json;

namespace Communications
{
    /// <summary>
    /// Client of the back-office server, over HTTP.
    /// </summary>
    public class CsCommunications
    {
        /// <summary>
        /// Posts data as a form to url and returns the reply's body; a failed request throws.
        /// </summary>
        public string ProcessUrl_Post(string url, string data)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return client.UploadString(url, data);
            }
        }

        public CSIdu ValidateTPV(string url, string user, string password)
        {
            return JsonConvert.DeserializeObject<CSIdu>(ProcessUrl_Post(url, "user=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(password)));
        }
    }
}
