/*
 * Holds a sync's server and direction, which default to an empty web address and both directions,
 * and lists the directions for a picker.
 */
using System;
using CSPro.Sync;
using CSPro.Util;

namespace DataViewer
{
    public class SyncViewModel
    {
        public SyncServerViewModel Server { get; set; } = new SyncServerViewModel(SyncServerType.Web, "");
        public SyncDirection SelectedDirection { get; set; } = SyncDirection.Both;

        public static Array Directions
        {
            get { return Enum.GetValues(typeof(SyncDirection)); }
        }
    }
}
