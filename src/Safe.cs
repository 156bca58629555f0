using System;

namespace SmartBuild {
    // Runs a game call that can throw when a game version renamed or moved it. Logs the first
    // failure and returns the fallback, so one missing call doesn't break the mod or spam.
    internal static class Safe {
        /// <summary>
        /// The what label is both the log key and the message, so each call site logs its first
        /// failure only.
        /// </summary>
        public static T Call<T>(Func<T> call, T fallback, string what) {
            try { return call(); }
            catch (Exception ex) { Plugin.LogOnce(what, what + " unavailable in this game version: " + ex.Message); return fallback; }
        }

        public static void Run(Action call, string what) {
            try { call(); }
            catch (Exception ex) { Plugin.LogOnce(what, what + " unavailable in this game version: " + ex.Message); }
        }
    }
}
