/*
 * Holds six string values as a plain mutable object, each exposed by a public property that reads
 * and writes its own backing field without any checks.
 */
namespace IxdeRa
{
    public class KeepAliveWeb
    {
        /// <summary>
        /// Every field starts as an empty string rather than null, so an unset property reads back
        /// as empty.
        /// </summary>
        private string _KeepAliveWebID = "";
        private string _KeepAliveWebURL = "";
        private string _KeepAliveWebPhysicalRoot = "";
        private string _KeepAliveWebPagePrimary = "";
        private string _KeepAliveWebPageSecondary = "";
        private string _KeepAliveWebPageDailyTasks = "";

        /// <summary>
        /// Does no setup; values arrive only through the property setters.
        /// </summary>
        public KeepAliveWeb() { }

        /// <summary>
        /// Setters store whatever they receive, including null, which would replace the
        /// empty-string default.
        /// </summary>
        public string KeepAliveWebID {
            get { return _KeepAliveWebID; }
            set { _KeepAliveWebID = value; }
        }

        public string KeepAliveWebURL {
            get { return _KeepAliveWebURL; }
            set { _KeepAliveWebURL = value; }
        }

        public string KeepAliveWebPhysicalRoot {
            get { return _KeepAliveWebPhysicalRoot; }
            set { _KeepAliveWebPhysicalRoot = value; }
        }

        public string KeepAliveWebPagePrimary {
            get { return _KeepAliveWebPagePrimary; }
            set { _KeepAliveWebPagePrimary = value; }
        }

        public string KeepAliveWebPageSecondary {
            get { return _KeepAliveWebPageSecondary; }
            set { _KeepAliveWebPageSecondary = value; }
        }

        public string KeepAliveWebPageDailyTasks {
            get { return _KeepAliveWebPageDailyTasks; }
            set { _KeepAliveWebPageDailyTasks = value; }
        }

    }
}
