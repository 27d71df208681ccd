using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    // Just a wrapper around the BepInEx logger.
    internal static class Log
    {
        private static ManualLogSource _source;

        // How long a debounced message must stay unchanged before it is logged.
        private const float DebounceSeconds = 0.75f;
        /// <summary>
        /// Keyed by caller's key: the message wording and the unscaled time it was last posted.
        /// Each new post restarts the wait, so only a key quiet for DebounceSeconds is logged.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, float>> Debounced =
            new Dictionary<string, KeyValuePair<string, float>>();

        /// <summary>
        /// Keys already used by InfoOnce and WarnOnce; the two share it, so the same key used for
        /// both logs only the first.
        /// </summary>
        private static readonly HashSet<string> OnceKeys = new HashSet<string>();

        // How many times each operation has failed.
        private static readonly Dictionary<string, int> FailureCounts = new Dictionary<string, int>();

        // The number of warning and error lines kept for the troubleshooting dump.
        private const int MaxRecentProblems = 25;

        // The most recent warning and error lines with their times, oldest first.
        private static readonly Queue<string> Problems = new Queue<string>();

        /// <summary>
        /// The live queue, not a copy: enumerating it while a warning or error is logged throws.
        /// </summary>
        public static IEnumerable<string> RecentProblems
        {
            get { return Problems; }
        }

        public static IEnumerable<KeyValuePair<string, int>> FailureTotals
        {
            get { return FailureCounts; }
        }

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void Info(string message)
        {
            _source.LogInfo(message);
        }

        public static void Warn(string message)
        {
            _source.LogWarning(message);
            Remember("WARN", message);
        }

        public static void Error(string message)
        {
            _source.LogError(message);
            Remember("ERROR", message);
        }

        public static void Verbose(string message)
        {
            if (Settings.VerboseLogging != null && Settings.VerboseLogging.Value)
                _source.LogInfo("[verbose] " + message);
        }

        public static void InfoOnce(string key, string message)
        {
            if (OnceKeys.Add(key)) Info(message);
        }

        // For messages that repeat as the state behind them flips back and forth: held for
        // DebounceSeconds and only logged once (with the most recent wording) if it has stopped
        // repeating by then, so "head aim off" and "head aim on" taken in quick succession log
        // once between them while a long stretch of either still logs.
        public static void InfoDebounced(string key, string message)
        {
            // Overwrites any pending entry for the key, so the wording and the timer both restart;
            // nothing is logged here, only by FlushDebounced.
            Debounced[key] = new KeyValuePair<string, float>(message, Time.unscaledTime);
        }

        public static void FlushDebounced()
        {
            if (Debounced.Count == 0) return;
            float now = Time.unscaledTime;
            List<string> settled = null;
            foreach (var entry in Debounced)
            {
                // Unscaled time so a paused or slowed game still settles messages. Example: posted
                // at 10.0, a flush at 10.5 waits, one at 10.8 logs.
                if (now - entry.Value.Value < DebounceSeconds) continue;
                if (settled == null) settled = new List<string>();
                settled.Add(entry.Key);
            }

            if (settled == null) return;
            // Collected first because removing from the dictionary while enumerating it throws.
            foreach (string key in settled)
            {
                Info(Debounced[key].Key);
                Debounced.Remove(key);
            }
        }

        public static void WarnOnce(string key, string message)
        {
            if (OnceKeys.Add(key)) Warn(message);
        }

        // Keeps a problem from filling the log: the first occurrence keeps its stack trace and the
        // count is logged again after 9 more and then once per further thousand, so a repeating
        // failure shows up as a sequence of counts in place of that many identical stack traces.
        public static void Failure(string operation, Exception e)
        {
            int count;
            FailureCounts.TryGetValue(operation, out count);
            // Counts from 1. Example: full trace at 1, a short line at 10, then at 1000, 2000 and
            // so on; 2 to 9 and 11 to 999 log nothing.
            FailureCounts[operation] = count = count + 1;
            if (count == 1)
            {
                Error(operation + " failed: " + e);
            }
            else if (count == 10 || count % 1000 == 0)
            {
                Error(operation + " has now failed " + count + " times. Latest: "
                    + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Remember(string level, string message)
        {
            // Joined messages (load errors) list the files, one per line: the troubleshooting dump
            // gets the first line only, the log keeps every one. CR cut for CRLF.
            int lineEnd = message.IndexOf('\n');
            string firstLine = lineEnd < 0 ? message : message.Substring(0, lineEnd).TrimEnd('\r');
            // Local wall-clock time, not game time, so lines line up with the log file.
            Problems.Enqueue(DateTime.Now.ToString("HH:mm:ss") + " " + level + " " + firstLine);
            while (Problems.Count > MaxRecentProblems) Problems.Dequeue();
        }
    }
}
