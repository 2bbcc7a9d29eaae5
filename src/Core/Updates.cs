using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace GalteLix.Core
{
    /// <summary>
    /// Asks the update feed (Settings.UpdateFeed, empty by default) for the latest version: a JSON
    /// answer with the release's tag as "tag_name" and its download page as "html_url".
    /// </summary>
    public static class Updates
    {
        public sealed class Result
        {
            public Version Latest { get; set; }
            public bool IsNewer { get; set; }
            public string Url { get; set; }
        }

        [DataContract]
        private sealed class Release
        {
            [DataMember(Name = "tag_name")] public string Tag { get; set; }
            [DataMember(Name = "html_url")] public string Url { get; set; }
        }

        /// <summary>Without a feed the Settings page keeps the update card hidden.</summary>
        public static bool IsConfigured => !string.IsNullOrWhiteSpace(Settings.UpdateFeed);

        public static Version Current => typeof(Updates).Assembly.GetName().Version;

        /// <summary>"major.minor.build", e.g. 1.4.0.</summary>
        public static string Short(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

        /// <summary>Null when no feed is set; a failed request or an unreadable answer throws with its message.</summary>
        public static async Task<Result> CheckAsync()
        {
            string feed = Settings.UpdateFeed;
            if (string.IsNullOrWhiteSpace(feed)) return null;
            Release release;
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("GalteLix/" + Short(Current));
                using (HttpResponseMessage response = await http.GetAsync(feed.Trim()).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    using (MemoryStream ms = new MemoryStream(body))
                        release = (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(ms);
                }
            }
            Settings.LastUpdateCheck = DateTime.Now.ToString("yyyy-MM-dd HH:mm");

            // Tags are written like "v1.4.0".
            if (release == null || !Version.TryParse((release.Tag ?? "").Trim().TrimStart('v', 'V'), out Version latest))
                throw new InvalidDataException(Loc.Pick("The update feed did not name a version.", "لم تذكر خلاصة التحديثات رقم إصدار."));
            return new Result { Latest = latest, IsNewer = Normal(latest) > Normal(Current), Url = release.Url };
        }

        /// <summary>Missing parts count as 0, so 1.4 and 1.4.0 are the same version.</summary>
        static Version Normal(Version v) => new Version(v.Major, v.Minor, Math.Max(0, v.Build));
    }
}
