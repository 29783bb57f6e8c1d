/*
 * Describes one server entry as serializable public fields, plus read-only properties that shape
 * them for display: flag maps remote flag image URLs to local asset paths, fav picks an icon path
 * from is_favourited, and connect turns isConnected into a label.
 */
using System;

namespace welsaTor
{
    [Serializable]
    public class Server
    {
        public int id;
        public string continent;
        public string country;
        public string state;
        public string city;
        public string dns;
        public string iso;
        public string Latitude;
        public string Longitude;
        public string ip;
        public string name { get; set; }
        /// <summary>
        /// Nullable so a missing port stays null instead of becoming 0.
        /// </summary>
        public int? port;
        public string protocol;
        public string remote_id;
        public bool is_trial;
        public bool active;
        public string address;
        private string Flag;
        public string flag
        {
            get
            {
                return Flag
                    .Replace("https://flags-host.example/flags/", "/gardaNix;component/Assets/flags/")
                    .Replace("https://b1.flags-host.example/flags/", "/gardaNix;component/Assets/flags/");
            }
            set
            {
                Flag = value;
            }
        }
        public bool is_favourited;
        public string fav {
            get
            {
                // Yields /gardaNix;component/Assets/fav.png when true and nofav.png otherwise.
                return "/gardaNix;component/Assets/" + (is_favourited ? "fav.png" : "nofav.png");
            }

        }
        /// <summary>
        /// Starts as an empty string, while the other string fields start as null.
        /// </summary>
        public string ipsec = "";
        public bool isConnected;
        public string connect
        {
            get
            {
                if (!isConnected)
                {
                    return "Connect";
                }
                return "Connected";
            }
        }
    }
}
