// Stand-in for the game's GSSaveFileSystemUtil (Assembly-CSharp): reads and writes one save file, only
// the members the plug-in uses. The game's encoding is not reproduced: a written file holds its kind,
// and the object written is kept in memory under the file's full path for the reads that follow.
using System;
using System.Collections.Generic;
using System.IO;

public static class GSSaveFileSystemUtil
{
    private static readonly Dictionary<string, SaveVersioning> _written = new();

    public static void SerializeToFile(string path, SaveFileKind kind, SaveVersioning data)
    {
        File.WriteAllText(path, kind.ToString());
        lock (_written) _written[Path.GetFullPath(path)] = data;
    }

    // What was written to this path in this process, or null.
    public static SaveVersioning DeserializeFromFile(string path, SaveFileKind kind)
    {
        lock (_written) return _written.TryGetValue(Path.GetFullPath(path), out var data) ? data : null;
    }
}
