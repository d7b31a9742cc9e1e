/*
 * Holds what a finished conversion reports: converted and total cases, a skip message and
 * warnings.
 */
using System;

namespace DataViewer
{
    public class ConversionCompleteViewModel
    {
        public int ConvertedCases { get; set; }
        public int TotalCases { get; set; }
        public String SkipMessage { get; set; }
        public String[] Warnings { get; set; }
    }
}
