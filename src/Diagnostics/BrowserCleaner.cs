/*
 * Finds Chrome, Edge, Brave and Firefox in the user's profile, measures each kind of browsing data
 * they keep, clears the kinds the user ticks and closes a browser on request. Targets names the
 * files and folders behind each kind, so Scan measures exactly what Clean removes. Passwords
 * (Login Data, logins.json), autofill (Web Data, formhistory.sqlite), bookmarks, extensions and
 * open tabs are never among them. Firefox keeps history and bookmarks in one database, places.sqlite,
 * so its history is cleared inside that database through SQLite, leaving bookmarked pages in place.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace WindowsRepairAssistant.Diagnostics;

internal static class BrowserCleaner
{
    /// <summary>The Chromium browsers: name, process name and User Data folder under LocalApplicationData.</summary>
    private static readonly (string Name, string Process, string[] Folder)[] Chromium =
    [
        ("Google Chrome", "chrome", ["Google", "Chrome", "User Data"]),
        ("Microsoft Edge", "msedge", ["Microsoft", "Edge", "User Data"]),
        ("Brave", "brave", ["BraveSoftware", "Brave-Browser", "User Data"]),
    ];

    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>Every supported browser that has at least one profile, with its data measured.</summary>
    public static List<BrowserInfo> Scan()
    {
        var list = new List<BrowserInfo>();

        void Add(string name, string process, bool firefox, string folder, Func<string, bool> isProfile)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            List<string> profiles = [.. Directory.GetDirectories(folder).Where(isProfile).OrderBy(p => p)];
            if (profiles.Count == 0)
            {
                return;
            }
            var sizes = new Dictionary<BrowserData, long>();
            foreach (BrowserData kind in Enum.GetValues(typeof(BrowserData)))
            {
                sizes[kind] = profiles.Sum(p => Files(firefox, p, kind).Sum(f => f.Length));
            }
            list.Add(new BrowserInfo(name, process, firefox, folder, profiles, sizes));
        }

        foreach (var (name, process, folder) in Chromium)
        {
            // Chromium names its profiles "Default" and "Profile 1", "Profile 2" and so on.
            Add(name, process, false, Path.Combine([Local, .. folder]),
                p => Path.GetFileName(p) is var n && (n == "Default" || n.StartsWith("Profile ", StringComparison.Ordinal)));
        }
        Add("Mozilla Firefox", "firefox", true,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles"),
            _ => true);
        return list;
    }

    /// <summary>
    /// The files and folders behind one kind of data in one profile. Firefox keeps its cache in a
    /// twin of the profile folder under LocalApplicationData.
    /// </summary>
    private static IEnumerable<string> Targets(bool firefox, string profile, BrowserData kind)
    {
        if (firefox && kind == BrowserData.Cache)
        {
            return [Path.Combine(Local, "Mozilla", "Firefox", "Profiles", Path.GetFileName(profile), "cache2")];
        }
        string[] names = (firefox, kind) switch
        {
            (false, BrowserData.Cache) => ["Cache", "Code Cache", "GPUCache"],
            (false, BrowserData.History) => ["History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal",
                                             "Shortcuts", "Shortcuts-journal", "Network Action Predictor", "Network Action Predictor-journal"],
            (false, _) => ["Cookies", "Cookies-journal", Path.Combine("Network", "Cookies"), Path.Combine("Network", "Cookies-journal")],
            (true, BrowserData.History) => ["places.sqlite", "places.sqlite-wal"],
            (true, _) => ["cookies.sqlite", "cookies.sqlite-wal", "cookies.sqlite-shm"],
        };
        return names.Select(n => Path.Combine(profile, n));
    }

    private static IEnumerable<FileInfo> Files(bool firefox, string profile, BrowserData kind) =>
        Targets(firefox, profile, kind).SelectMany(t =>
            Directory.Exists(t) ? TempCleaner.FilesUnder(t) : File.Exists(t) ? [new FileInfo(t)] : Enumerable.Empty<FileInfo>());

    /// <summary>
    /// Clears the ticked kinds in every profile. A file in use is skipped and counted; anything
    /// else that goes wrong stops the clean and is reported with what was freed so far.
    /// </summary>
    public static CleanResult Clean(BrowserInfo browser, bool cache, bool history, bool cookies)
    {
        long freed = 0;
        int locked = 0;
        var done = new List<string>();
        foreach (var (kind, wanted) in new[] { (BrowserData.Cache, cache), (BrowserData.History, history), (BrowserData.Cookies, cookies) })
        {
            if (!wanted)
            {
                continue;
            }
            try
            {
                foreach (var profile in browser.Profiles)
                {
                    if (browser.IsFirefox && kind == BrowserData.History)
                    {
                        var places = new FileInfo(Path.Combine(profile, "places.sqlite"));
                        if (!places.Exists)
                        {
                            continue;
                        }
                        long before = Files(true, profile, kind).Sum(f => f.Length);
                        if (ClearFirefoxHistory(places.FullName))
                        {
                            freed += Math.Max(0, before - Files(true, profile, kind).Sum(f => f.Length));
                        }
                        else
                        {
                            locked++;
                        }
                        continue;
                    }
                    foreach (var file in Files(browser.IsFirefox, profile, kind).ToList())
                    {
                        var size = file.Length;
                        if (TempCleaner.TryDelete(file))
                        {
                            freed += size;
                        }
                        else
                        {
                            locked++;
                        }
                    }
                }
                done.Add(kind.ToString().ToLowerInvariant());
            }
            catch (Exception ex)
            {
                return new CleanResult(freed, locked, done, $"Clearing the {kind.ToString().ToLowerInvariant()} stopped: {ex.Message}");
            }
        }
        return new CleanResult(freed, locked, done, null);
    }

    /// <summary>
    /// Asks every window of the browser to close, as clicking its close box would, for up to ten
    /// seconds. Whatever is still running after that (a background process, or a window held open
    /// by a "leave this page?" question) is ended.
    /// </summary>
    public static void CloseBrowser(BrowserInfo browser)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            var windows = 0;
            var processes = Process.GetProcessesByName(browser.ProcessName);
            foreach (var process in processes)
            {
                using (process)
                {
                    try
                    {
                        if (process.MainWindowHandle != IntPtr.Zero && process.CloseMainWindow())
                        {
                            windows++;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            if (processes.Length == 0)
            {
                return;
            }
            // Without windows left, the rest are helpers that end with the main process shortly.
            Thread.Sleep(windows > 0 ? 500 : 2000);
            if (windows == 0)
            {
                break;
            }
        }
        foreach (var process in Process.GetProcessesByName(browser.ProcessName))
        {
            using (process)
            {
                try
                {
                    process.Kill();
                    // Kill returns before the process has ended: wait, bounded, until it has. Polled,
                    // as Mono's WaitForExit doesn't wait for a process it didn't start.
                    for (var until = DateTime.UtcNow.AddSeconds(5); !process.HasExited && DateTime.UtcNow < until;)
                    {
                        Thread.Sleep(100);
                    }
                }
                catch
                {
                }
            }
        }
    }

    // ---- Firefox history, inside places.sqlite ----

    /// <summary>
    /// Deletes every visit and every page that nothing else refers to: a bookmarked page or one
    /// with a keyword has a foreign_count above zero and stays. Tables that older or newer Firefox
    /// versions lack are passed over. False means the database was locked (Firefox is using it);
    /// other failures throw with SQLite's message.
    /// </summary>
    private static bool ClearFirefoxHistory(string places)
    {
        string[] required =
        [
            "DELETE FROM moz_historyvisits",
            "DELETE FROM moz_places WHERE foreign_count = 0",
            "UPDATE moz_places SET visit_count = 0, last_visit_date = NULL",
        ];
        string[] optional =
        [
            "DELETE FROM moz_inputhistory",
            "DELETE FROM moz_places_metadata",
            "DELETE FROM moz_annos WHERE place_id NOT IN (SELECT id FROM moz_places)",
            "DELETE FROM moz_origins WHERE id NOT IN (SELECT origin_id FROM moz_places)",
        ];
        if (sqlite3_open_v2(Utf8(places), out var db, SqliteOpenReadWrite, IntPtr.Zero) != SqliteOk)
        {
            sqlite3_close(db);
            throw new IOException("places.sqlite could not be opened.");
        }
        try
        {
            sqlite3_busy_timeout(db, 2000);
            int Run(string sql) => sqlite3_exec(db, Utf8(sql), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            var code = Run("BEGIN IMMEDIATE");
            if (code is SqliteBusy or SqliteLocked)
            {
                return false;
            }
            foreach (var sql in required)
            {
                if (Run(sql) != SqliteOk)
                {
                    var message = Marshal.PtrToStringAnsi(sqlite3_errmsg(db));
                    Run("ROLLBACK");
                    throw new IOException("Firefox's history database said: " + message);
                }
            }
            foreach (var sql in optional)
            {
                Run(sql);
            }
            Run("COMMIT");
            // Gives the freed pages back to the disk.
            Run("VACUUM");
            return true;
        }
        finally
        {
            sqlite3_close(db);
        }
    }

    private const int SqliteOk = 0, SqliteBusy = 5, SqliteLocked = 6, SqliteOpenReadWrite = 2;

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");

    // Windows 10 and later ship SQLite as winsqlite3.dll in the system folder.
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_open_v2(byte[] fileName, out IntPtr db, int flags, IntPtr vfs);

    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr argument, IntPtr errorMessage);

    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_busy_timeout(IntPtr db, int milliseconds);

    [DllImport("winsqlite3.dll")]
    private static extern IntPtr sqlite3_errmsg(IntPtr db);

    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_close(IntPtr db);
}
