using System;
using System.IO;
using System.Text;

namespace SoulstoneCoop.Online;

// Online mode's own log file. BepInEx's rolling LogOutput.log is small and overwritten fast in a co-op
// session; writing the mod's Online lines here as well keeps a bug report down to one file. Appending
// keeps several games in one file.
internal static class OnlineLog
{
    private static string _path;
    private static bool _failed;

    internal static void Write(string line)
    {
        // After one failed write, the file is never touched again during this game.
        if (_failed) return;
        try
        {
            // Runs once per game: the path is set, the file trimmed and the header written.
            if (_path == null)
            {
                _path = Path.Combine(BepInEx.Paths.BepInExRootPath, "SoulstoneCoop-online.log");
                Trim();
                // No BOM, so repeated appends never put one in the middle of the file.
                File.AppendAllText(_path, $"===== game started {DateTime.Now:yyyy-MM-dd HH:mm:ss}, mod {SoulstoneCoopMod.ModVersion} =====\n",
                                   new UTF8Encoding(false));
            }
            File.AppendAllText(_path, $"{DateTime.Now:HH:mm:ss.fff} {line}\n", new UTF8Encoding(false));
        }
        catch { _failed = true; }   // A report tool must never be what crashes the game
    }

    // Before a game's first line, a file past 1 MB loses its older half.
    private static void Trim()
    {
        var info = new FileInfo(_path);
        // 1 << 20 is 1,048,576 bytes.
        if (!info.Exists || info.Length < 1 << 20) return;
        var all = File.ReadAllText(_path, Encoding.UTF8);
        // Cut by characters, so the cut can land mid-line. For example, 1,200,000 characters keep
        // their last 600,000.
        File.WriteAllText(_path, all[(all.Length / 2)..], new UTF8Encoding(false));
    }
}
