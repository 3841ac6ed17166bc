/*
 * Asks a campaign service which banner applies to a user, optionally for one recipient, and
 * returns the parsed UserBanner or null. GetUserBanners stores the request address in the
 * BannerURL property, and CallBannerApi then reads it, so the two must run in that order on the
 * same instance. A 204 No Content reply and every exception end as null, and exceptions are logged
 * with an event number.
 */
using System;
using System.Net;
using Talveno.Controller.Object;
using System.Runtime.Serialization.Json;
using System.IO;
using static Talveno.Controller.Shared.Action;

namespace Talveno.Controller.Outlook
{
    public class Banners
    {
        /// <summary>
        /// Shared between the two methods; it holds the last URL built.
        /// </summary>
        private string BannerURL { get; set; }

        /// <summary>
        /// Without recipients only the user is sent. With recipients the single recipient string is
        /// added as a second query value. Both are URL-encoded.
        /// </summary>
        public UserBanner GetUserBanners(string Email, bool HasRecipients = false, string Recipient = "")
        {
            try
            {
                if (!HasRecipients)
                {
                    BannerURL = "https://campaigns.example/campaign_selection?user=" + Uri.EscapeDataString(Email);
                }
                else
                {
                    BannerURL = String.Format("https://campaigns.example/campaign_selection?user={0}&recipient={1}", Uri.EscapeDataString(Email), Uri.EscapeDataString(Recipient));
                }

                return CallBannerApi(Email);
            }
            catch(Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90000, ex);
                return null;
            }
        }

        private UserBanner CallBannerApi(string Email)
        {
            try
            {
                UserBanner ub = new UserBanner();

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest request = WebRequest.Create(BannerURL) as HttpWebRequest;
                
                request.Timeout = 120000;

                string apiKey = APIAuthorization.GetAuthorizationKey();
                // A null key would throw here and be caught below, giving null.
                if (apiKey.Trim().Length > 0)
                {
                    request.Headers.Add("x-api-key", apiKey);
                }

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // Only the NoContent enum name yields null here; error statuses throw in
                    // GetResponse and are caught below.
                    if (response.StatusCode.ToString().ToLower().Trim() != "nocontent")
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(UserBanner));
                        object json = ser.ReadObject(response.GetResponseStream());
                        ub = (UserBanner)json;
                    }
                    else
                    { 
                        ub = null;
                    }
                }

                return ub;
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90001, ex);
                return null;
            }
        }
    }
}
