/*
 * Pulls the stop code, four bugcheck parameters and a likely driver out of a dump file without
 * symbols. Parse checks size and signature, reads the code and parameters from fixed header
 * offsets, then builds a module table with ReadModules and looks up addresses from three places:
 * parameters chosen by stop code through AddressParameters, the saved instruction pointer, and
 * stack slots. Every lookup result feeds one ranking that prefers modules outside the kernel core.
 * Reads go through U32 and U64, which return 0 past the end of the data instead of throwing.
 */
using System.IO;
using System.Text;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// Reads a Windows 64-bit kernel-memory crash dump (PAGEDU64) just far enough
/// to identify the driver that crashed, without needing any symbols.
///
/// The dump carries a table of the loaded modules with each one's name, base
/// address, and image size. Matching the addresses in the bugcheck
/// parameters, the saved context and the captured stack against those ranges
/// names the driver.
/// </summary>
internal static class MinidumpParser
{
    /// <summary>
    /// Confidence is "high", "medium", "low", or empty when no driver was named.
    /// </summary>
    internal sealed record Result(uint StopCode, ulong[] Parameters, string? Driver, string Confidence);

    public static Result? Parse(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // The minimum size covers every fixed header offset read later, the furthest being 0x203C.
        if (data.Length < 0x2100) return null;

        // Header: 'PAGEDU64' at offset 0.
        if (Encoding.ASCII.GetString(data, 0, 8) != "PAGEDU64") return null;

        // Once the signature matches, this code and these parameters are always returned, even if
        // the driver search fails.
        uint code = BitConverter.ToUInt32(data, 0x38);
        var parameters = new ulong[]
        {
            U64(data, 0x40),
            U64(data, 0x48),
            U64(data, 0x50),
            U64(data, 0x58)
        };

        string? driver = null;
        string confidence = "";

        try
        {
            var modules = ReadModules(data);
            if (modules.Count > 0)
            {
                // Which parameters are meaningful addresses depends on the code.
                var suspects = new List<Module>();

                // Each address parameter names at most one module, the first whose range holds it.
                foreach (var param in AddressParameters(code, parameters))
                {
                    var m = modules.FirstOrDefault(mod => mod.Contains(param));
                    if (m is not null) suspects.Add(m);
                }

                // The instruction pointer in the saved context, when the
                // header points at one.
                uint ctxOffset = U32(data, 0x200C);
                // The instruction pointer is read 0xF8 bytes into the context, so its 8 bytes need
                // the context to extend to 0x100.
                if (ctxOffset > 0 && ctxOffset + 0x100 <= data.Length)
                {
                    ulong rip = U64(data, (int)ctxOffset + 0xF8);
                    var m = modules.FirstOrDefault(mod => mod.Contains(rip));
                    if (m is not null) suspects.Add(m);
                }

                // The stack the dump captured: every slot holding a kernel
                // address inside a module names a driver the call went through.
                var stack = new List<Module>();
                uint stackOffset = U32(data, 0x2028);
                uint stackSize = U32(data, 0x202C);
                // The stack region must lie inside the file and be under 1 MB; it is scanned in
                // 8-byte slots.
                if (stackOffset > 0 && stackSize > 0 && stackSize < 0x100000 &&
                    stackOffset + stackSize <= data.Length)
                {
                    for (int at = (int)stackOffset; at + 8 <= stackOffset + stackSize; at += 8)
                    {
                        ulong value = U64(data, at);
                        // Canonical kernel addresses are near the top of the range.
                        if (value < 0xFFFF800000000000UL) continue;

                        var m = modules.FirstOrDefault(mod => mod.Contains(value));
                        if (m is not null) stack.Add(m);
                    }
                }

                // ntoskrnl and hal are where most crashes surface, not what
                // caused them. Prefer a third-party module: first one the
                // parameters or context point into, then one from the stack.

                var culprit = suspects.FirstOrDefault(m => !KernelCore.Contains(m.Name))
                           ?? stack.FirstOrDefault(m => !KernelCore.Contains(m.Name));

                // Example: parameters point into ntoskrnl.exe and the stack holds hal.dll then a
                // third-party driver; the suspects have no non-core module, so the stack driver is
                // chosen with medium confidence.
                if (culprit is not null)
                {
                    driver = culprit.Name;
                    // If it was reached directly from the bugcheck parameters,
                    // that is the strongest evidence there is.
                    confidence = suspects.Any(m => m == culprit) ? "high" : "medium";
                }
                else if ((suspects.FirstOrDefault() ?? stack.FirstOrDefault()) is { } any)
                {
                    // Only kernel core modules were hit, so the first one is still reported,
                    // marked low.
                    driver = any.Name;
                    confidence = "low";
                }
            }
        }
        catch { /* best effort: a dump we cannot fully read still named the stop code */ }

        // driver stays null and confidence empty when no module matched any address.
        return new Result(code, parameters, driver, confidence);
    }

    /// <summary>Which bugcheck parameters are addresses, per the stop-code docs.</summary>
    private static IEnumerable<ulong> AddressParameters(uint code, ulong[] parameters) => code switch
    {
        0x0A or 0xC5 or 0xD1 => new[] { parameters[3] },
        0x1E or 0x3B or 0x7E or 0x8E or 0x1000001E or 0x1000007E or 0x1000008E => new[] { parameters[1] },
        0x50 or 0x10000050 => new[] { parameters[2] },
        0xD5 or 0xD6 => new[] { parameters[2] },
        0xFC => new[] { parameters[0] },
        0x139 => Array.Empty<ulong>(),
        _ => Array.Empty<ulong>()
    };

    /// <summary>
    /// Matching is case-insensitive, so "NTOSKRNL.EXE" is treated as kernel core too.
    /// </summary>
    private static readonly HashSet<string> KernelCore = new(StringComparer.OrdinalIgnoreCase)
    {
        "ntoskrnl.exe", "ntkrnlmp.exe", "ntkrnlpa.exe", "ntkrpamp.exe", "hal.dll", "ntkrla57.exe"
    };

    private sealed record Module(string Name, ulong Base, uint Size)
    {
        /// <summary>
        /// The range is half-open: base 0xFFFFF80000000000 with size 0x1000 holds addresses up to
        /// 0xFFFFF80000000FFF.
        /// </summary>
        public bool Contains(ulong address) => address >= Base && address < Base + Size;
    }

    /// <summary>
    /// Reading the loaded-module table from the dump. The entry layout shifts
    /// a little between Windows versions, so the offsets are located rather
    /// than assumed: a DllBase is always a page-aligned kernel address with
    /// SizeOfImage 16 bytes further on, which is a small one.
    /// </summary>
    private static List<Module> ReadModules(byte[] data)
    {
        // The header gives where the table is, how many entries it has, and
        // the region of the file that the entries' names must lie in.
        uint listOffset = BitConverter.ToUInt32(data, 0x2030);   // table offset
        // Any of these four values that fails the checks below yields an empty table.
        uint entryCount = BitConverter.ToUInt32(data, 0x2034);   // entries
        uint namesStart = BitConverter.ToUInt32(data, 0x2038);   // name region offset
        uint namesSize = BitConverter.ToUInt32(data, 0x203C);    // name region bytes

        var found = new List<Module>();

        // Over 2048 entries, or a name region running past the file end, is treated as a layout
        // this reader does not understand.
        if (entryCount > 2048 || entryCount == 0 || listOffset == 0 || listOffset >= data.Length
            || namesStart == 0 || namesStart + namesSize > data.Length)
            return found;

        // Find the entry-to-entry stride by testing candidates: every entry
        // tried must point at a readable name inside the name region.
        int stride = 0;
        // Candidate strides run from 64 to 512 bytes in steps of 8, and the first that passes for
        // the leading entries (at most 40) wins.
        for (int s = 64; s <= 512 && stride == 0; s += 8)
        {
            // Larger strides would only reach further past the end, so the search stops here.
            if (listOffset + s * (long)entryCount > data.Length) break;

            bool good = true;
            for (int i = 0; i < Math.Min(entryCount, 40u) && good; i++)
            {
                // The first 4 bytes of each entry are taken as the file offset of its name.
                uint nameOffset = U32(data, (int)(listOffset + i * (long)s));
                good = nameOffset >= namesStart && nameOffset < namesStart + namesSize &&
                       ReadName(data, nameOffset) is { Length: > 3 };
            }
            if (good) stride = s;
        }
        if (stride == 0) return found;

        for (int i = 0; i < entryCount; i++)
        {
            int at = (int)(listOffset + (long)i * stride);
            // An entry whose name does not read is skipped without ending the scan.
            string? name = ReadName(data, U32(data, at));
            if (name is null) continue;

            // The image base is a page-aligned kernel address; its size sits
            // 16 bytes further on. Locate rather than hard-code.
            for (int f = 8; f + 20 <= stride; f += 8)
            {
                ulong address = U64(data, at + f);
                // Only slots holding a page-aligned kernel address are tried as the image base.
                if (address < 0xFFFF800000000000UL || (address & 0xFFF) != 0) continue;

                uint sizeOfImage = U32(data, at + f + 16);
                // Under a page, or 256MB and over, is not an image size.
                if (sizeOfImage < 0x1000 || sizeOfImage >= 0x10000000) break;
                // Only the file name part of the module path is kept.
                found.Add(new Module(Path.GetFileName(name), address, sizeOfImage));
                break;
            }
        }

        return found;
    }

    /// <summary>A counted UTF-16 name at this position, as a string, or null.</summary>
    private static string? ReadName(byte[] data, uint offset)
    {
        if (offset + 4 > data.Length) return null;

        // A 32-bit character count, followed by the characters themselves.
        uint length = U32(data, (int)offset);
        // Names are capped at 260 characters; a count of 12 means 24 bytes follow the 4-byte
        // count.
        if (length > 260 || length == 0 || offset + 4 + length * 2 > data.Length) return null;

        string name = Encoding.Unicode.GetString(data, (int)offset + 4, (int)length * 2);
        // Any character outside printable ASCII rejects the whole name, which is what lets the
        // stride search tell real entries from noise.
        return name.All(c => c >= ' ' && c < 127) ? name : null;
    }

    /// <summary>
    /// Returning 0 for out-of-range offsets lets callers' zero checks reject bad header values.
    /// </summary>
    private static uint U32(byte[] data, int offset) =>
        offset < 0 || offset + 4 > data.Length ? 0 : BitConverter.ToUInt32(data, offset);

    /// <summary>
    /// A 0 from here falls below the kernel address floor, so a short read never names a module.
    /// </summary>
    private static ulong U64(byte[] data, int offset) =>
        offset < 0 || offset + 8 > data.Length ? 0 : BitConverter.ToUInt64(data, offset);
}
