/*
 * Starts the WPF application with the lyrics window, telling it whether --local and --demo were
 * passed.
 */
using System;
using System.Linq;
using System.Windows;

namespace Renleno.DesktopLyrics
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            new Application().Run(new LyricsWindow(args.Contains("--local"), args.Contains("--demo")));
        }
    }
}
