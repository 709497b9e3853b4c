/*
 * Measures the uncached sequential and random 4 KB read and write speed of a drive and compares
 * each result with a typical range for that drive's class. ListDrives builds the drive list, and
 * Categorize asks the Windows storage WMI classes what kind of disk sits under each drive letter.
 * Run creates one temporary file and one aligned 1 MB buffer. It then runs four tests in a fixed
 * order: sequential write, sequential read, random read and random write. The later tests only
 * touch the bytes the sequential write put down.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace WindowsRepairAssistant.Diagnostics;

// A raw speed test — the kind most review sites report. It writes and reads a file
// on the chosen drive, in a few different ways, and reports MB/s for each. It
// bypasses the file system cache so the numbers are the drive's own speed.
//
// The user picks the drive, and a drive is only judged by its real type.
internal static class DiskSpeedTest
{
    private const uint GenericRead = 0x8000_0000, GenericWrite = 0x4000_0000;
    private const uint CreateAlways = 2;
    private const uint FileFlagNoBuffering = 0x2000_0000;   // bypass the system cache
    private const uint FileFlagWriteThrough = 0x8000_0000;  // flush each write to the drive
    private const uint FileFlagDeleteOnClose = 0x0400_0000;
    private const uint FileAttributeTemporary = 0x100;
    private const int BlockSize = 1 << 20;                  // 1 MB
    private const int SmallBlock = 4096;                    // 4 KB, for the random tests

    // MediaType values stored on MSFT_PhysicalDisk.
    private const int MediaHdd = 3, MediaSsd = 4;
    // BusType values (the storage bus protocols Windows reports).
    private const int BusNvme = 17;
    private const int BusUsb = 7, BusSd = 12, BusMmc = 13;

    /// <summary>
    /// SetLastError lets Run read the failure code with Marshal.GetLastWin32Error when the returned
    /// handle is invalid.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    // What a modern drive of each class typically manages. These make the bar charts
    // show how a result compares with what the drive SHOULD be able to do, rather than
    // only being comparable with other results from this same tool.
    //
    // (low, high) in MB/s — uncached, incompressible data.
    private static (double low, double high)[] Typical(string category) => category switch
    {
        "NVMe SSD" => [(1500, 7000), (1000, 6500), (35, 90), (90, 260)],
        "SATA SSD" => [(380, 560), (300, 530), (18, 55), (45, 160)],
        "HDD" => [(80, 250), (75, 240), (0.4, 2.0), (0.6, 4.0)],
        _ => [(25, 400), (10, 300), (2, 25), (0.5, 20)],
    };

    /// <summary>
    /// Returns only drives that are ready and are removable or fixed, with the system drive first
    /// and the rest in root order. A drive that throws while being read is skipped.
    /// </summary>
    public static List<SpeedTestDrive> ListDrives()
    {
        // The system drive's root comes from the system directory, for example "C:\\", and falls
        // back to "C:\\" when none can be found.
        var system = Path.GetPathRoot(SystemInfo.SystemDirectory) ?? "C:\\";

        var list = new List<SpeedTestDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || d.DriveType is not (DriveType.Removable or DriveType.Fixed)) continue;
                list.Add(new SpeedTestDrive(d.Name, d.VolumeLabel, Categorize(d.Name, d.DriveType),
                    d.AvailableFreeSpace, string.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase)));
            }
            catch { }
        }
        // OrderByDescending on a bool puts true first, so the system drive leads the list.
        return list.OrderByDescending(d => d.IsSystem).ThenBy(d => d.Root).ToList();
    }

    /// <summary>
    /// Returns "NVMe SSD", "SATA SSD", "HDD" or "USB / memory card". Any lookup that finds nothing
    /// or throws falls back to a label based only on the DriveType.
    /// </summary>
    private static string Categorize(string root, DriveType type)
    {
        try
        {
            // Windows maps the drive to a partition, the partition to a physical disk,
            // and the physical disk says whether it is an NVMe drive, an SSD, a hard
            // drive, or something removable.
            var letter = root.TrimEnd('\\', ':');
            // The letter comes from the root, so "D:\\" becomes "D".
            var part = Wmi.Query($"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{letter}'",
                @"root\Microsoft\Windows\Storage").FirstOrDefault();
            long? number = part is null ? null : Wmi.Long(part, "DiskNumber");
            if (number is null) return type == DriveType.Removable ? "USB / memory card" : "Drive";

            var disk = Wmi.Query($"SELECT MediaType, BusType FROM MSFT_PhysicalDisk WHERE DeviceId = '{number}'",
                @"root\Microsoft\Windows\Storage").FirstOrDefault();
            if (disk is null) return type == DriveType.Removable ? "USB / memory card" : "Drive";

            var media = Wmi.Long(disk, "MediaType");
            var bus = Wmi.Long(disk, "BusType");

            // The bus is checked before the media type, so an NVMe or USB disk that reports an SSD
            // media type is still classed by its bus.
            if (bus == BusNvme) return "NVMe SSD";
            if (bus is BusUsb or BusSd or BusMmc) return "USB / memory card";
            if (media == MediaSsd) return "SATA SSD";
            if (media == MediaHdd) return "HDD";
        }
        catch { }
        return type == DriveType.Removable ? "USB / memory card" : "Drive";
    }

    /// <param name="drive">The drive to test.</param>
    /// <param name="maxFileBytes">The largest test file to write.</param>
    /// <param name="secondsPerTest">How long each of the four tests runs.</param>
    public static SpeedTestResult Run(SpeedTestDrive drive, long maxFileBytes, double secondsPerTest,
        IProgress<SpeedTestProgress> progress, CancellationToken token)
    {
        // "USB / memory card" and "Drive" both become "Other", which picks the wide fallback row
        // in Typical.
        var kind = drive.Kind is "NVMe SSD" or "SATA SSD" or "HDD" ? drive.Kind : "Other";

        // The file should be far bigger than any cache, but must fit comfortably on the
        // drive. Measurements are made on files of at least 64 MB.
        var size = Math.Min(maxFileBytes, (long)(drive.FreeBytes * 0.10)) / BlockSize * BlockSize;
        // Ten percent of free space, rounded down to whole MB, must reach 64 MB. For example, 700
        // MB free gives 70 MB, which passes; 600 MB free gives 60 MB, which fails.
        if (size < 64L * BlockSize)
            return new SpeedTestResult(drive, kind, 0, [],
                "There isn't enough free space on this drive for a speed test (it needs about 700 MB free).", false);

        // On the system drive put the file in the temp folder; on any other drive put
        // it at the top level, where the folder the app happens to run from is ignored.
        var testFile = Path.Combine(drive.IsSystem ? Path.GetTempPath() : drive.Root,
            $"WRA-speedtest-{Guid.NewGuid():N}.tmp");
        // The rows are indexed by test: 0 is sequential read, 1 is sequential write, 2 is random
        // read and 3 is random write.
        var typical = Typical(kind);

        var measurements = new List<SpeedMeasurement>();

        unsafe
        {
            // Unbuffered I/O requires the transfer buffer to be sector aligned.
            var buffer = (byte*)NativeMemory.AlignedAlloc((nuint)BlockSize, (nuint)SmallBlock);
            try
            {
                // The buffer is filled with random bytes once, so the written data is
                // incompressible, and then reused by every test.
                Random.Shared.NextBytes(new Span<byte>(buffer, BlockSize));
                // Share mode 0 opens the file exclusively. Delete-on-close removes the file when
                // the handle is disposed at the end of the try block, before the finally block
                // runs.
                using var handle = CreateFileW(testFile, GenericRead | GenericWrite, 0, IntPtr.Zero, CreateAlways,
                    FileAttributeTemporary | FileFlagNoBuffering | FileFlagWriteThrough | FileFlagDeleteOnClose,
                    IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    // Error 5 gets the message that suggests running as administrator; every other
                    // code is shown as a number.
                    var err = Marshal.GetLastWin32Error();
                    return new SpeedTestResult(drive, kind, 0, [],
                        err == 5
                            ? "Windows didn't allow a test file on this drive. Try running as administrator."
                            : $"Could not create the test file (error {err}).", false);
                }

                // The write test gets 1.5 times the time budget and fills 0–25% of the progress
                // bar. w is the number of bytes actually written and can be less than size if time
                // runs out.
                long w = Sequential(handle, buffer, size, true, secondsPerTest * 1.5, p => progress?.Report(new SpeedTestProgress(p * 25, "Sequential write")), token, out var ws);
                // Speed uses decimal MB. For example, 671,088,640 bytes in 2 s gives 335.5 MB/s.
                measurements.Add(new SpeedMeasurement("Sequential write", w / 1e6 / ws, null, typical[1].low, typical[1].high));

                // The read test and both random tests cover only the first w bytes, so they never
                // go past the data that was written.
                long r = Sequential(handle, buffer, w, false, secondsPerTest, p => progress?.Report(new SpeedTestProgress(25 + p * 25, "Sequential read")), token, out var rs);
                measurements.Add(new SpeedMeasurement("Sequential read", r / 1e6 / rs, null, typical[0].low, typical[0].high));

                var (rr, rsec) = Random4K(handle, buffer, w, false, secondsPerTest, p => progress?.Report(new SpeedTestProgress(50 + p * 25, "Random 4 KB read")), token);
                // The block count gives both MB/s and IOPS. For example, 10,000 blocks in 2 s
                // gives 20.48 MB/s and 5,000 IOPS.
                measurements.Add(new SpeedMeasurement("Random 4 KB read", rr * (double)SmallBlock / 1e6 / rsec, rr / rsec, typical[2].low, typical[2].high));

                var (wr, wsec) = Random4K(handle, buffer, w, true, secondsPerTest, p => progress?.Report(new SpeedTestProgress(75 + p * 25, "Random 4 KB write")), token);
                measurements.Add(new SpeedMeasurement("Random 4 KB write", wr * (double)SmallBlock / 1e6 / wsec, wr / wsec, typical[3].low, typical[3].high));

                return new SpeedTestResult(drive, kind, w, measurements, null, false);
            }
            catch (OperationCanceledException)
            {
                // On cancel, whatever measurements are already finished are returned, marked as
                // cancelled, with no error text.
                return new SpeedTestResult(drive, kind, size, measurements, null, true);
            }
            catch (Exception ex)
            {
                return new SpeedTestResult(drive, kind, size, measurements, "The test stopped: " + ex.Message, false);
            }
            finally
            {
                NativeMemory.AlignedFree(buffer);
                // If the file is still there after the handle closes, it is deleted here; any
                // failure to delete is ignored.
                try { if (File.Exists(testFile)) File.Delete(testFile); } catch { }
            }
        }
    }

    // Streams the whole file one block at a time. Returns the bytes moved and the time taken.
    private static unsafe long Sequential(SafeFileHandle handle, byte* buffer, long bytes, bool write,
        double maxSeconds, Action<double> progress, CancellationToken token, out double seconds)
    {
        var span = new Span<byte>(buffer, BlockSize);
        var sw = Stopwatch.StartNew();
        long done = 0;
        // Offsets advance one whole block at a time, so every transfer stays aligned as unbuffered
        // I/O needs.
        while (done < bytes)
        {
            token.ThrowIfCancellationRequested();
            // A read that returns 0 bytes means the end of the file was reached, which ends the
            // loop.
            if (write) RandomAccess.Write(handle, span, done);
            else if (RandomAccess.Read(handle, span, done) == 0) break;
            done += BlockSize;
            // Progress is reported every 16 blocks. The fraction is the larger of the bytes done
            // and the time used, so the bar follows whichever limit is closer.
            if (done / BlockSize % 16 == 0)
                progress(Math.Max((double)done / bytes, sw.Elapsed.TotalSeconds / maxSeconds));
            // The time limit only stops the loop once at least 64 MB have moved, so even a slow
            // drive is measured over that much data.
            if (sw.Elapsed.TotalSeconds >= maxSeconds && done >= 64L * BlockSize) break;
        }
        // The 1 ms floor keeps the MB/s division in Run from dividing by zero.
        seconds = Math.Max(0.001, sw.Elapsed.TotalSeconds);
        return done;
    }

    // Reads or writes 4 KB blocks at random offsets for a fixed time — the way a real
    // workload (a boot, an application, a browser) hits the disk.
    private static unsafe (long blocks, double seconds) Random4K(SafeFileHandle handle, byte* buffer, long fileBytes,
        bool write, double seconds, Action<double> progress, CancellationToken token)
    {
        var span = new Span<byte>(buffer, SmallBlock);

        // Offsets are whole multiples of 4 KB inside the file, which keeps each random transfer
        // aligned.
        long blocksInFile = fileBytes / SmallBlock;
        var rng = new Random(12345); // fixed seed so repeat runs are comparable

        var sw = Stopwatch.StartNew();
        long done = 0;

        // Unlike Sequential, this loop is limited only by time; it may touch the same block more
        // than once.
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            token.ThrowIfCancellationRequested();
            long offset = rng.NextInt64(blocksInFile) * SmallBlock;
            if (write) RandomAccess.Write(handle, span, offset);
            else RandomAccess.Read(handle, span, offset);
            done++;
            // Progress is reported every 256 operations, as the share of the time budget used so
            // far.
            if (done % 256 == 0) progress(sw.Elapsed.TotalSeconds / seconds);
        }
        return (done, Math.Max(0.001, sw.Elapsed.TotalSeconds));
    }

    /// <summary>
    /// net48 has no NativeMemory: the aligned block is carved from a larger unmanaged one, whose
    /// start is kept in the word just before it.
    /// </summary>
    private static unsafe class NativeMemory
    {
        public static void* AlignedAlloc(nuint size, nuint alignment)
        {
            var raw = Marshal.AllocHGlobal((nint)(size + alignment + (nuint)sizeof(nint)));
            var aligned = ((nuint)(void*)raw + (nuint)sizeof(nint) + alignment - 1) & ~(alignment - 1);
            ((nint*)aligned)[-1] = raw;
            return (void*)aligned;
        }

        public static void AlignedFree(void* block) => Marshal.FreeHGlobal(((nint*)block)[-1]);
    }

    /// <summary>
    /// net48 has no RandomAccess: the same positioned transfers go through ReadFile and WriteFile
    /// with the file offset in an OVERLAPPED, as RandomAccess does on Windows.
    /// </summary>
    private static unsafe class RandomAccess
    {
        private const int ErrorHandleEof = 38;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle file, byte* buffer, int count, out int done, NativeOverlapped* overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle file, byte* buffer, int count, out int done, NativeOverlapped* overlapped);

        public static int Read(SafeFileHandle handle, Span<byte> buffer, long offset) => Transfer(handle, buffer, offset, false);

        public static void Write(SafeFileHandle handle, ReadOnlySpan<byte> buffer, long offset) => Transfer(handle, buffer, offset, true);

        private static int Transfer(SafeFileHandle handle, ReadOnlySpan<byte> buffer, long offset, bool write)
        {
            var at = new NativeOverlapped { OffsetLow = (int)offset, OffsetHigh = (int)(offset >> 32) };
            fixed (byte* data = buffer)
            {
                int done;
                if (write ? WriteFile(handle, data, buffer.Length, out done, &at) : ReadFile(handle, data, buffer.Length, out done, &at))
                    return done;
                // A read that starts past the end fails with ERROR_HANDLE_EOF, which RandomAccess reports as 0 bytes.
                int error = Marshal.GetLastWin32Error();
                if (!write && error == ErrorHandleEof) return 0;
                throw new IOException($"The drive reported error {error}.");
            }
        }
    }
}
