/*
 * Stand-in for BepInEx 5's log source: each line goes to the console with its level and source
 * name, as BepInEx's console shows it.
 */
using System;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + _sourceName + "] " + data);
        }
    }
}
