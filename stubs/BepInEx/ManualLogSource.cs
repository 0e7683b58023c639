// Stand-in for BepInEx, written for this project: ManualLogSource, the named log source a
// plug-in writes through. Lines go to the console and to the LineWritten event.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Raised with every full line written by any source, so tests can capture them.</summary>
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogFatal(object data)
        {
            Write("Fatal", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogMessage(object data)
        {
            Write("Message", data);
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogDebug(object data)
        {
            Write("Debug", data);
        }

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            Console.Out.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
