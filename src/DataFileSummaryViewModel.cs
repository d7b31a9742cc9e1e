/*
 * Holds a data file's summary: its name, its case and partial counts, and its last sync time and
 * server.
 */
using System;

namespace DataViewer
{
    public class DataFileSummaryViewModel
    {
        public String Filename { get; set; }
        public int Cases { get; set; }
        public int Partials { get; set; }
        public DateTime? LastSyncDate { get; set; }
        public String LastSyncServer { get; set; }
    }
}
