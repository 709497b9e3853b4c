/*
 * Claims a requested amount of free memory in 128 MiB chunks straight from Windows, tries to pin
 * it in RAM, and runs a list of pattern steps over it for a set number of passes. SuggestedBytes
 * sizes the claim from the current memory status. Run allocates the chunks, cuts them into 16 MiB
 * segments, and for each pass and step writes every segment in parallel, then verifies every
 * segment in parallel. Mismatches from all worker threads go into one shared Errors object. The
 * finally block always unlocks and frees whatever was claimed, whether the run finishes, is
 * cancelled or throws.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WindowsRepairAssistant.Diagnostics;

internal static class MemoryTester
{
    /// <summary>
    /// Unit of allocation: SuggestedBytes rounds to it and Run counts allocated bytes in whole
    /// chunks. It must stay a multiple of SegmentBytes so each chunk splits into whole segments
    /// (128 / 16 = 8 per chunk).
    /// </summary>
    private const long ChunkBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Unit of parallel work and of progress. 16 MiB holds 2,097,152 ulong words, an even count
    /// that Fill and Check need because they handle two words per iteration.
    /// </summary>
    private const long SegmentBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Caps only the stored messages; Errors.Count still counts every mismatch.
    /// </summary>
    private const int MaxErrorDetails = 25;

    private const uint MemCommit = 0x1000;
    private const uint MemReserve = 0x2000;
    private const uint MemRelease = 0x8000;
    private const uint PageReadWrite = 0x04;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint VirtualAlloc(nint address, nuint size, uint type, uint protect);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualFree(nint address, nuint size, uint type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualLock(nint address, nuint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualUnlock(nint address, nuint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>
    /// How much free space the tester wants to claim: a slice of what's free, never so much that the machine starts paging.
    /// </summary>
    public static long SuggestedBytes(long? cap = null)
    {
        var memory = SystemProbes.ReadMemoryStatus();
        // Keeps back the larger of 1 GiB and an eighth of total RAM. For example, with 16 GiB
        // total and 10 GiB available, the reserve is 2 GiB and the allocation is 8 GiB.
        var reserve = Math.Max(1L << 30, memory.TotalBytes / 8);
        var allocation = memory.AvailableBytes - reserve;
        if (cap is { } limit) allocation = Math.Min(allocation, limit);
        // Rounds down to whole chunks, so a 1000 MiB allocation becomes 896 MiB (7 × 128).
        allocation = allocation / ChunkBytes * ChunkBytes;
        // If less is available than the reserve, the difference is negative and the result is 0.
        return Math.Max(0, allocation);
    }

    /// <summary>
    /// Returns a result even when cancelled. Other exceptions propagate, but only after the finally
    /// block has released memory.
    /// </summary>
    public static MemoryTestResult Run(long bytes, int passes, bool thorough, IProgress<MemoryTestProgress>? progress, CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();
        var warnings = new List<string>();
        var errors = new Errors();
        var chunks = new List<nint>();
        // Starts true and turns false if any single chunk fails to lock. The result reports it.
        var locked = true;
        int passesCompleted = 0;
        bool cancelled = false;

        var process = GetCurrentProcess();
        // VirtualLock can only pin pages that fit in the working set, so the minimum is raised to
        // the test size plus 256 MiB. For an 8 GiB test that is 8.25 GiB minimum and 8.5 GiB
        // maximum.
        var raised = SetProcessWorkingSetSize(process, (nint)(bytes + (256L << 20)), (nint)(bytes + (512L << 20)));

        try
        {
            // Allocates whole chunks until start reaches bytes, so a size that isn't a chunk
            // multiple rounds up. A 200 MiB request gets two chunks, or 256 MiB.
            for (var start = 0L; start < bytes; start += ChunkBytes)
            {
                token.ThrowIfCancellationRequested();
                var chunk = VirtualAlloc(IntPtr.Zero, (nuint)ChunkBytes, MemCommit | MemReserve, PageReadWrite);
                if (chunk == IntPtr.Zero)
                {
                    // start is the number of bytes already claimed here. The test continues with
                    // whatever chunks were obtained.
                    warnings.Add($"Windows only gave the test {SystemProbes.FormatBytes(start)} of the requested {SystemProbes.FormatBytes(bytes)}.");
                    break;
                }
                chunks.Add(chunk);
                // When the working set couldn't be raised, locking isn't attempted at all, because
                // of the short-circuit.
                if (!raised || !VirtualLock(chunk, (nuint)ChunkBytes)) locked = false;
                progress?.Report(new MemoryTestProgress(0, "Claiming free memory… " + SystemProbes.FormatBytes(start + ChunkBytes), 0, passes, 0));
            }

            if (!locked && chunks.Count > 0)
            {
                warnings.Add("Windows didn't let the test lock all of its memory in RAM, so a little of it may have been tested in the page file.");
            }

            var segments = new List<Segment>();
            foreach (var chunk in chunks)
            {
                for (var offset = 0L; offset < ChunkBytes; offset += SegmentBytes)
                {
                    // Index runs across all chunks. It keeps each segment's random stream distinct
                    // and throttles progress reports.
                    segments.Add(new Segment(chunk + (nint)offset, SegmentBytes, segments.Count));
                }
            }

            var steps = BuildSteps(thorough);
            // A step with a verify costs two units per segment, one for writing and one for
            // checking. 512 segments with the four default steps over one pass gives 4096 units.
            var units = (double)segments.Count * steps.Sum(s => s.Verify is null ? 1 : 2) * passes;
            var done = 0L;

            // Parallel.ForEach watches the token and throws OperationCanceledException, which the
            // catch below turns into the cancelled flag.
            var options = new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) };

            for (var pass = 1; pass <= passes && segments.Count > 0; pass++)
            {
                foreach (var step in steps)
                {
                    // Captures the current step and pass. The counters are read with Interlocked
                    // because worker threads call it while they are still updating them.
                    void Report(string phase) => progress?.Report(new MemoryTestProgress(
                        Math.Min(100d, 100L * Interlocked.Read(ref done) / units),
                        step.Name + " — " + phase,
                        pass,
                        passes,
                        Interlocked.Read(ref errors.Count)));

                    // The + binds tighter than |, so the sum is forced odd. For pass 1 of "Random
                    // data" (name length 11): 7919 + 11 × 104729 = 1159938, which becomes 1159939.
                    // The seed changes with each pass and step.
                    var seed = (ulong)pass * 7919 + (ulong)step.Name.Length * 104729 | 1;
                    Parallel.ForEach(segments, options, segment =>
                    {
                        step.Write(segment, seed);
                        Interlocked.Increment(ref done);
                        // Only every eighth segment reports, which keeps UI updates rare.
                        if (segment.Index % 8 == 0) Report(step.Verify is null ? "testing" : "writing");
                    });

                    // The verify runs only after every segment has been written, so a write to one
                    // segment can disturb another before it is checked.
                    if (step.Verify is { } verify)
                    {
                        Parallel.ForEach(segments, options, segment =>
                        {
                            verify(segment, seed, errors);
                            Interlocked.Increment(ref done);
                            if (segment.Index % 8 == 0) Report("checking");
                        });
                    }
                }
                // Set only after every step of the pass has finished, so a cancelled pass isn't
                // counted.
                passesCompleted = pass;
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        finally
        {
            // Runs over exactly the chunks that were obtained. A size of 0 with MemRelease frees
            // the whole allocation.
            foreach (var chunk in chunks)
            {
                VirtualUnlock(chunk, (nuint)ChunkBytes);
                VirtualFree(chunk, 0, MemRelease);
            }
            // Passing -1 for both sizes asks Windows to trim the working set back instead of
            // keeping the raised minimum.
            SetProcessWorkingSetSize(process, -1, -1);
        }

        // Counts what was actually obtained, which can be less than or more than the bytes
        // requested.
        var allocated = (long)chunks.Count * ChunkBytes;
        progress?.Report(new MemoryTestProgress(100, cancelled ? "Stopped" : "Finished", passesCompleted, passes, errors.Count));
        return new MemoryTestResult(allocated, passesCompleted, passes, errors.Count, errors.Details.ToList(), stopwatch.Elapsed, cancelled, locked, warnings);
    }

    /// <summary>
    /// The address test runs first; the thorough variant adds three more steps, each with a verify.
    /// </summary>
    private static List<Step> BuildSteps(bool thorough)
    {
        var steps = new List<Step>
        {
            new("Address test", WriteAddress, VerifyAddress),
            new("Checkerboard",
                (s, _) => Fill(s, 0x5555_5555_5555_5555UL, 0xAAAA_AAAA_AAAA_AAAAUL),
                (s, _, e) => Check(s, 0x5555_5555_5555_5555UL, 0xAAAA_AAAA_AAAA_AAAAUL, e)),
            new("Checkerboard (inverted)",
                (s, _) => Fill(s, 0xAAAA_AAAA_AAAA_AAAAUL, 0x5555_5555_5555_5555UL),
                (s, _, e) => Check(s, 0xAAAA_AAAA_AAAA_AAAAUL, 0x5555_5555_5555_5555UL, e)),
            new("Random data", WriteRandom, VerifyRandom),
        };

        if (thorough)
        {
            // These inserts put the zeros and ones fills right after the address test and before
            // the checkerboards.
            steps.Insert(1, new Step("All zeros", (s, _) => Fill(s, 0UL, 0UL), (s, _, e) => Check(s, 0UL, 0UL, e)));
            steps.Insert(2, new Step("All ones", (s, _) => Fill(s, ulong.MaxValue, ulong.MaxValue), (s, _, e) => Check(s, ulong.MaxValue, ulong.MaxValue, e)));
            // The write leaves the base pattern in place, which MovingInversions expects to find
            // and then flips.
            steps.Add(new Step("Moving inversions",
                (s, _) => Fill(s, 0x0F0F_0F0F_0F0F_0F0FUL, 0x0F0F_0F0F_0F0F_0F0FUL),
                MovingInversions));
        }

        return steps;
    }

    private static unsafe void Fill(Segment s, ulong even, ulong odd)
    {
        var pointer = s.Start;
        var count = s.Count;
        // Writes two words per iteration, so adjacent words hold complementary values in the
        // checkerboard steps.
        for (long index = 0; index < count; index += 2)
        {
            pointer[index] = even;
            pointer[index + 1] = odd;
        }
    }

    private static unsafe long Check(Segment s, ulong even, ulong odd, Errors errors)
    {
        var pointer = s.Start;
        var count = s.Count;
        long found = 0;
        for (long index = 0; index < count; index += 2)
        {
            // Logs each failing word separately, so a single pair can add two errors.
            if (pointer[index] != even) { errors.Add(pointer + index, even, pointer[index]); found++; }
            if (pointer[index + 1] != odd) { errors.Add(pointer + index + 1, odd, pointer[index + 1]); found++; }
        }
        return found;
    }

    private static unsafe void WriteAddress(Segment s, ulong seed)
    {
        var pointer = s.Start;
        for (long index = 0; index < s.Count; index++)
        {
            // Each word holds its own address XOR the seed. A write that lands at the wrong
            // address leaves a value that doesn't match its location.
            pointer[index] = unchecked((ulong)(nuint)(pointer + index)) ^ seed;
        }
    }

    private static unsafe long VerifyAddress(Segment s, ulong seed, Errors errors)
    {
        var pointer = s.Start;
        long found = 0;
        for (long index = 0; index < s.Count; index++)
        {
            var expected = unchecked((ulong)(nuint)(pointer + index)) ^ seed;
            if (pointer[index] != expected) { errors.Add(pointer + index, expected, pointer[index]); found++; }
        }
        return found;
    }

    /// <summary>
    /// xorshift64: cheap, and each segment keeps its own state, so no generator is shared between threads.
    /// </summary>
    private static ulong Next(ref ulong x)
    {
        x ^= x << 13;
        x ^= x >> 7;
        x ^= x << 17;
        return x;
    }

    private static unsafe void WriteRandom(Segment s, ulong seed)
    {
        // Derives the starting state from the seed and the segment index alone. That lets
        // VerifyRandom rebuild the same stream on any thread, in any order.
        var x = seed * 0x9E3779B97F4A7C15UL + (ulong)s.Index + 1;
        var pointer = s.Start;
        for (long index = 0; index < s.Count; index++) pointer[index] = Next(ref x);
    }

    private static unsafe long VerifyRandom(Segment s, ulong seed, Errors errors)
    {
        var x = seed * 0x9E3779B97F4A7C15UL + (ulong)s.Index + 1;
        var pointer = s.Start;
        long found = 0;
        for (long index = 0; index < s.Count; index++)
        {
            // Regenerates the value in the same order WriteRandom used, so expected and written
            // values line up word for word.
            var expected = Next(ref x);
            if (pointer[index] != expected) { errors.Add(pointer + index, expected, pointer[index]); found++; }
        }
        return found;
    }

    /// <summary>
    /// Starting from the pattern the write step left, go up reading each cell and writing its complement, then go down doing the same back.
    /// It catches faults that a straight fill-and-check misses, because every cell is read shortly before and after it's written.
    /// </summary>
    private static unsafe long MovingInversions(Segment s, ulong seed, Errors errors)
    {
        var pointer = s.Start;
        var count = s.Count;
        long found = 0;

        const ulong pattern = 0x0F0F_0F0F_0F0F_0F0FUL;

        for (long index = 0; index < count; index++)
        {
            if (pointer[index] != pattern) { errors.Add(pointer + index, pattern, pointer[index]); found++; }
            pointer[index] = ~pattern;
        }
        // The downward sweep reads back the complement left by the upward sweep and restores the
        // pattern, so the segment ends as the write step left it.
        for (long index = count - 1; index >= 0; index--)
        {
            if (pointer[index] != ~pattern) { errors.Add(pointer + index, ~pattern, pointer[index]); found++; }
            pointer[index] = pattern;
        }
        return found;
    }

    private sealed class Errors
    {
        /// <summary>
        /// A public field, so callers can update it with Interlocked.Increment and read it with
        /// Interlocked.Read.
        /// </summary>
        public long Count;
        public readonly ConcurrentQueue<string> Details = new();

        public unsafe void Add(ulong* address, ulong expected, ulong found)
        {
            Interlocked.Increment(ref Count);
            if (Details.Count < MaxErrorDetails)
            {
                // The XOR shows exactly which bits differ. Wrote 0x...5555 and read 0x...5557
                // gives 0x...0002, meaning bit 1 flipped.
                Details.Enqueue($"At 0x{(ulong)address:X12}: wrote 0x{expected:X16}, read back 0x{found:X16} (bits 0x{expected ^ found:X16} flipped)");
            }
        }
    }

    /// <summary>
    /// Verify returns the number of mismatches in the segment. When it is null, the step only
    /// writes and counts as one progress unit per segment.
    /// </summary>
    private sealed record Step(string Name, Action<Segment, ulong> Write, Func<Segment, ulong, Errors, long>? Verify);

    private readonly record struct Segment(nint Address, long Bytes, int Index)
    {
        public unsafe ulong* Start => (ulong*)Address;
        /// <summary>
        /// Number of ulong words in the segment, for example 2,097,152 for 16 MiB.
        /// </summary>
        public long Count => Bytes / 8;
    }
}

/// <summary>How a memory test went: what was tested, the errors found and any notes about the run.</summary>
internal sealed record MemoryTestResult(long TestedBytes, int PassesDone, int Passes, long Errors,
    List<string> ErrorDetails, TimeSpan Duration, bool Cancelled, bool Locked, List<string> Notes);

/// <summary>Reported while a memory test runs: percent done, the step, the pass and the errors so far.</summary>
internal sealed record MemoryTestProgress(double Percent, string Step, int Pass, int Passes, long Errors);
