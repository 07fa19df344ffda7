// Stand-in for BepInEx 5's logging (BepInEx.dll, BepInEx.Logging): ManualLogSource with LogInfo/LogWarning/LogError.
// Each line is kept in its source's Lines, in the form "[Level  :Source] message", and written to the console;
// Logger.Sources lists every source made, so a host can find and print them.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly List<string> lines = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
            Logger.Add(this);
        }

        public string SourceName { get; }
        /// <summary>The lines this source logged, oldest first.</summary>
        public IReadOnlyList<string> Lines { get { return lines; } }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (lines) lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class Logger
    {
        private static readonly List<ManualLogSource> sources = new List<ManualLogSource>();

        /// <summary>Every log source made so far, oldest first.</summary>
        public static IReadOnlyList<ManualLogSource> Sources { get { return sources; } }

        internal static void Add(ManualLogSource source) { lock (sources) sources.Add(source); }
    }
}
