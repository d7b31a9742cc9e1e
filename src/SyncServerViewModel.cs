/*
 * Describes a sync server by its type and address, both editable, and lists the server types for a
 * picker.
 */
using System;
using CSPro.Util;

namespace DataViewer
{
    public class SyncServerViewModel
    {
        /// <summary>
        /// Keeps the given type even where the URL would suggest another.
        /// </summary>
        public SyncServerViewModel(SyncServerType type, String url)
        {
            Type = type;
            Url = url;
        }

        /// <summary>The type follows from the URL: "Dropbox", ftp:// or else Web.</summary>
        public SyncServerViewModel(String url)
            : this(url == "Dropbox" ? SyncServerType.Dropbox :
                  url.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? SyncServerType.FTP : SyncServerType.Web, url)
        {
        }

        public SyncServerType Type { get; set; }
        public String Url { get; set; }

        public static Array Types
        {
            // Enum.GetValues gives every member of SyncServerType, once each.
            get { return Enum.GetValues(typeof(SyncServerType)); }
        }
    }
}
