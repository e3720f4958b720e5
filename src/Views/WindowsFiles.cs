using System.Windows;
using Microsoft.VisualBasic.FileIO;
using MediaAnalyzer.Dialogs;

namespace MediaAnalyzer.Views;

public static class WindowsFiles {
    /// Copy, or move, files and folders into a folder, asking before a file already
    /// there is overwritten; a move on the same drive with nothing in the way is a plain
    /// move, any other is a copy and a delete. Returns a line for the window's readout
    public static string CopyOrMove(Window owner, IReadOnlyList<string> paths, string into, bool move) {
        var title = move ? "Move" : "Copy";
        into = Path.GetFullPath(into);
        int done = 0, skipped = 0;

        bool CopyFile(string from, string to) {
            if (File.Exists(to)) {
                var answer = MessageDialog.Ask(owner, title,
                    $"{Path.GetFileName(to)} is already there", to, "Replace", "Skip", "Cancel",
                    parentClosing: false);
                if (answer == Answer.Cancel) throw new OperationCanceledException();
                if (answer == Answer.Alternative) { skipped++; return false; }
            }
            File.Copy(from, to, overwrite: true);
            return true;
        }

        // The folder is made before its insides, its subfolders copied before its files
        bool CopyFolder(string from, string to) {
            Directory.CreateDirectory(to);
            bool ok = true;
            foreach (var d in Directory.EnumerateDirectories(from))
                ok &= CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
            foreach (var f in Directory.EnumerateFiles(from))
                ok &= CopyFile(f, Path.Combine(to, Path.GetFileName(f)));
            // The folder's own date after the copying into it, or the new copy goes
            // back to today on every file added after it
            Directory.SetLastWriteTime(to, Directory.GetLastWriteTime(from));
            return ok;
        }

        string? why = null;
        try {
            foreach (var raw in paths) {
                var from = Path.GetFullPath(raw);
                var name = Path.GetFileName(from);
                bool folder = Directory.Exists(from);
                var to = Path.Combine(into, name);

                if (string.Equals(Path.GetDirectoryName(from), into, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"{name} is in {into} already");
                if (folder && (into + "\\").StartsWith(from + "\\", StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"{name} cannot go into itself");

                bool sameDrive = string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(into),
                    StringComparison.OrdinalIgnoreCase);
                if (move && !File.Exists(to) && !Directory.Exists(to) && sameDrive) {
                    if (folder) Directory.Move(from, to);
                    else File.Move(from, to);
                    done++;
                    continue;
                }

                bool finished = folder ? CopyFolder(from, to) : CopyFile(from, to);
                // A skipped file leaves its folder where it was – the rest of it may
                // well still be there to find
                if (move && finished) {
                    if (folder) Directory.Delete(from, recursive: true);
                    else File.Delete(from);
                }
                if (finished) done++;
            }
        } catch (OperationCanceledException) {
            why = "cancelled";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            why = ex.Message;
        }
        return $"{(move ? "Moved" : "Copied")} {done:N0} of {paths.Count:N0} to {into}"
             + (skipped > 0 ? $"; {skipped} file{(skipped == 1 ? "" : "s")} skipped" + (move ? ", and the folders or files they were in left where they were" : "") : "")
             + (why != null ? "; stopped: " + why : "");
    }

    /// Rename a file or folder to `name`, keeping its place (Explorer's F2). A folder
    /// whose new name differs only in case goes by way of a passing name first
    public static void Rename(string path, string name) {
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new IOException($"\"{name}\" has a character Windows does not allow in a name.");
        var to = Path.Combine(Path.GetDirectoryName(path)!, name);
        bool same = string.Equals(path, to, StringComparison.OrdinalIgnoreCase);
        if (!same && (File.Exists(to) || Directory.Exists(to)))
            throw new IOException($"{name} is already there.");
        if (Directory.Exists(path)) {
            if (same) { // “Picture1” to “PICTURE1” – the two pass for one name
                var via = to + "." + Guid.NewGuid().ToString("N");
                Directory.Move(path, via);
                Directory.Move(via, to);
            } else Directory.Move(path, to);
        } else File.Move(path, to);
    }

    /// Send files and folders to the Recycle Bin rather than deleting them outright.
    /// Returns a line for the window's readout
    public static string Recycle(IReadOnlyList<string> paths) {
        int done = 0;
        string? why = null;
        try {
            foreach (var p in paths) {
                if (Directory.Exists(p))
                    FileSystem.DeleteDirectory(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else
                    FileSystem.DeleteFile(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                done++;
            }
        } catch (OperationCanceledException) {
            why = "cancelled";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            why = ex.Message;
        }
        return $"{done:N0} of {paths.Count:N0} moved to the Recycle Bin" + (why != null ? "; stopped: " + why : "");
    }
}
