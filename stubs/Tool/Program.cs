// Stand-in for the two tool programs that the Data Viewer starts beside itself, CSFreq.exe
// (Tabulate Frequencies) and CSExport.exe (Export Data): other programs, not rebuilt here. The
// build copies this one under both names; it says which tool it stands for and the file it got.
using System;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("Stand-in for {0}: handed {1}", Path.GetFileName(Environment.GetCommandLineArgs()[0]), args.Length > 0 ? args[0] : "no file");
        Console.ReadLine();
    }
}
