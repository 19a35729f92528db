/*
 * Saves one run as indented JSON under the application's persistent data folder, with a backup and
 * timestamped archives. Save writes a temporary file first and then swaps it in, keeping the
 * previous file as the backup. Load tries the main file, then the backup, skips any that fails to
 * parse or fails the range checks, and normalizes the roster before returning.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Version 1 checkpoint storage.
    /// </summary>
    public static class RunStore
    {
        public static string DirectoryPath
        { get { return Path.Combine(UnityEngine.Application.persistentDataPath, "TabsTeamfightTactics.Next"); } }
        public static string FilePath { get { return Path.Combine(DirectoryPath, "run.json"); } }

        public static RunData Load()
        {
            // An invalid or unreadable main file falls through to the backup; if neither passes,
            // the result is null.
            foreach (string file in new[] { FilePath, FilePath + ".bak" })
                if (File.Exists(file)) try
                {
                    RunData run = JsonConvert.DeserializeObject<RunData>(File.ReadAllText(file));
                    // Requires version 1, a level of 1..40, a stage of at least 1, and a round
                    // within that stage's round count.
                    if (run == null || run.Version != 1 || run.Level < 1 || run.Level > 40 ||
                        run.Stage < 1 || run.Round < 1 || run.Round > (run.Stage == 1 ? 3 : FinaleRules.LastRound)) continue;
                    Inventory.Normalize(run.Roster);
                    return run;
                } catch (Exception exception) { MainPlugin.Log.LogWarning("Save load failed: " + exception.Message); }
            return null;
        }

        public static void Save(RunData run)
        {
            // Free-mode runs are never written.
            if (run == null || run.FreeMode) return;
            Directory.CreateDirectory(DirectoryPath);
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(run, Formatting.Indented));
            // File.Replace puts the temp file in place of run.json and keeps the old contents as
            // run.json.bak; on the first save there is nothing to replace, so the file is moved
            // instead.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak");
            else File.Move(temp, FilePath);
        }
        public static void Archive()
        {
            if (!File.Exists(FilePath)) return;
            Directory.CreateDirectory(Path.Combine(DirectoryPath, "archive"));
            // The UTC timestamp down to milliseconds gives each archive copy a distinct name,
            // which File.Copy needs because it does not overwrite.
            File.Copy(FilePath, Path.Combine(DirectoryPath, "archive", "run-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".json"));
        }
    }
}
