/*
 * Finds and clears the places where Windows, installers and programs leave temporary files: the
 * user's temp folder, Windows' own temp folder and the update installers Windows Update has
 * already downloaded. Only files older than 24 hours count, so Scan measures exactly what Clean
 * would delete. Both walk the folders through FilesUnder, which skips folders it can't read and
 * never follows a link out of the folder. A file that is locked, in use or protected is skipped
 * and counted, never forced.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>One temporary-file location and what Clean would delete there.</summary>
internal sealed record TempLocation(string Name, string Folder, long Bytes, int Files);

/// <summary>What a clean did: bytes freed, files deleted and files left alone.</summary>
internal sealed record TempCleanResult(long FreedBytes, int Deleted, int Skipped);

internal static class TempCleaner
{
    /// <summary>Files written in the last day may belong to something still working, so they stay.</summary>
    private static readonly TimeSpan MinimumAge = TimeSpan.FromHours(24);

    /// <summary>
    /// The locations by name. Windows' folder is "" under Mono, so its two entries are left out
    /// there.
    /// </summary>
    private static IEnumerable<(string Name, string Folder)> Candidates()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return ("Your temporary files", Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar));
        if (windows.Length > 0)
        {
            yield return ("Windows temporary files", Path.Combine(windows, "Temp"));
            yield return ("Windows Update downloads", Path.Combine(windows, "SoftwareDistribution", "Download"));
        }
    }

    /// <summary>
    /// Existing folders only, each once: an administrator's temp folder can be Windows' own.
    /// </summary>
    private static List<(string Name, string Folder)> Locations() =>
        [.. Candidates()
            .Where(c => Directory.Exists(c.Folder))
            .GroupBy(c => Path.GetFullPath(c.Folder).TrimEnd(Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())];

    /// <summary>Measures what Clean would delete in each location.</summary>
    public static List<TempLocation> Scan()
    {
        var cutoff = DateTime.Now - MinimumAge;
        var list = new List<TempLocation>();
        foreach (var (name, folder) in Locations())
        {
            long bytes = 0;
            int files = 0;
            foreach (var file in FilesUnder(folder).Where(f => f.LastWriteTime < cutoff))
            {
                bytes += file.Length;
                files++;
            }
            list.Add(new TempLocation(name, folder, bytes, files));
        }
        return list;
    }

    /// <summary>
    /// Deletes every temporary file older than 24 hours.
    /// Progress names the location being cleared and, every 200 files, the running count.
    /// </summary>
    public static TempCleanResult Clean(IProgress<string>? progress)
    {
        var cutoff = DateTime.Now - MinimumAge;
        long freed = 0;
        int deleted = 0, skipped = 0;
        foreach (var (name, folder) in Locations())
        {
            progress?.Report($"Clearing {name.ToLowerInvariant()}…");
            // The list is taken first, so deleting never disturbs the walk.
            foreach (var file in FilesUnder(folder).Where(f => f.LastWriteTime < cutoff).ToList())
            {
                var size = file.Length;
                if (TryDelete(file))
                {
                    freed += size;
                    if (++deleted % 200 == 0)
                    {
                        progress?.Report($"Clearing {name.ToLowerInvariant()}… {deleted:N0} files deleted");
                    }
                }
                else
                {
                    skipped++;
                }
            }
        }
        progress?.Report($"Done — {deleted:N0} files deleted.");
        return new TempCleanResult(freed, deleted, skipped);
    }

    /// <summary>
    /// Every file under a folder. Folders that can't be read are passed over, and links or
    /// junctions are not entered, so the walk never leaves the folder it was given.
    /// </summary>
    internal static IEnumerable<FileInfo> FilesUnder(string folder) =>
        FoldersUnder(folder).SelectMany(directory =>
        {
            try
            {
                return directory.GetFiles();
            }
            catch
            {
                return Array.Empty<FileInfo>();
            }
        });

    /// <summary>The folder and every folder below it, depth first, without following links.</summary>
    private static IEnumerable<DirectoryInfo> FoldersUnder(string folder)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(folder));
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            yield return directory;
            DirectoryInfo[] subfolders;
            try
            {
                subfolders = directory.GetDirectories();
            }
            catch
            {
                continue;
            }
            foreach (var sub in subfolders.Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0))
            {
                pending.Push(sub);
            }
        }
    }

    /// <summary>
    /// Deletes one file. Read-only temporary files are made writable first; a file that is in use
    /// or protected gives false and stays.
    /// </summary>
    internal static bool TryDelete(FileInfo file)
    {
        try
        {
            if (file.IsReadOnly)
            {
                file.IsReadOnly = false;
            }
            file.Delete();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
