using System.IO;
using System.Text;

namespace Brarivo.Core.Updating;

/// <summary>One write path for everything the launcher keeps on disk.
/// The contents go to a temporary file, are flushed to disk, and then
/// replace the target in one move.</summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        var tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            writer.Write(contents);
            writer.Flush();
            // Forces the bytes onto the disk before the move, so a crash can't leave the target
            // renamed onto a file that was never fully written.
            stream.Flush(flushToDisk: true);
        }
        // The temp file sits next to the target, so the move stays on one volume and replaces the
        // old file whole.
        File.Move(tmp, path, overwrite: true);
    }
}
