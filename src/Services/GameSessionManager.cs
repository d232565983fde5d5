using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// The last safety net of the game flows: empties the client's game folders under the temp
    /// folder (the folders App.KillAllGameProcesses treats as game folders).
    /// </summary>
    public class GameSessionManager
    {
        /// <summary>
        /// Best effort: each entry that cannot be deleted is logged and the rest go on.
        /// </summary>
        public void ForceCleanup()
        {
            string[] gameDirectories =
            {
                Path.Combine(Path.GetTempPath(), "BrireVo", "Games"),
                Path.Combine(Path.GetTempPath(), "BrireVo", "TYPE1_Mods")
            };

            foreach (string directory in gameDirectories.Where(Directory.Exists))
            {
                foreach (string entry in Directory.GetFileSystemEntries(directory))
                {
                    try
                    {
                        if (Directory.Exists(entry))
                            Directory.Delete(entry, recursive: true);
                        else
                            File.Delete(entry);
                        Log.Information("[CLEANUP] Removed {Entry}", entry);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[CLEANUP] Could not remove {Entry}", entry);
                    }
                }
            }
        }
    }
}
