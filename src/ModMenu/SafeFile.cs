using System.IO;
using System.Linq;

namespace ModMenu;

// Writes files safely, and refuses to open files that cannot be shown as text.
public static class SafeFile
{
    // Writes to a temporary file first and moves it over the target, so a partial write
    // never replaces the file.
    public static void Write(string path, string text)
    {
        // The temp file sits beside the target, so the move stays on the same volume.
        var temp = path + ".modmenu-tmp";
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone; after a failed write or move, the
            // leftover is removed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// 256 * 1024 = 262144 bytes.
    /// </summary>
    private const long MaxBytes = 256 * 1024;

    // Only small text files can be edited.
    public static bool IsEditableText(string path, out string? reason)
    {
        // Throws if the file does not exist.
        var length = new FileInfo(path).Length;
        if (length > MaxBytes)
        {
            // Whole KB, rounded down: 300000 bytes shows as 292 KB.
            reason = $"The file is too large to edit here ({length / 1024} KB)";
            return false;
        }

        // Any zero byte rejects the file, so UTF-16 text is refused too. The whole read is bounded
        // by MaxBytes.
        if (File.ReadAllBytes(path).Contains((byte)0))
        {
            reason = "The file looks binary and cannot be edited here";
            return false;
        }

        reason = null;
        return true;
    }
}
