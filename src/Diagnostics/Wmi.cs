/*
 * Runs WQL queries through the WbemScripting COM locator using late-bound dynamic calls, and
 * copies each result object into a case-insensitive dictionary of property names to raw values.
 * Query connects to the local machine, reads every row, and releases its COM objects whether or
 * not it throws. TryQuery turns any failure into an empty list. The extension helpers read those
 * dictionaries and turn missing, null or unconvertible values into empty strings, null or empty
 * arrays instead of exceptions.
 */
using System.Runtime.InteropServices;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>Thin access to Windows Management Instrumentation through the shell's WMI scripting layer,
/// so no native WMI binding is needed.</summary>
internal static class Wmi
{
    /// <summary>Runs a WMI query in the given namespace and returns every row's properties by name.</summary>
    public static List<Dictionary<string, object?>> Query(string wql, string ns = @"root\cimv2")
    {
        var rows = new List<Dictionary<string, object?>>();
        // The ProgID is resolved at run time (Visual Basic's CreateObject, which Mono also serves),
        // so a machine without the scripting component fails here with a readable message.
        dynamic locator = Microsoft.VisualBasic.Interaction.CreateObject("WbemScripting.SWbemLocator");
        dynamic? services = null;
        try
        {
            // "." names the local computer.
            services = locator.ConnectServer(".", ns);
            var collection = services!.ExecQuery(wql);
            // Every row is copied fully inside the try, so callers never hold COM objects that
            // have already been released below.
            foreach (dynamic item in (System.Collections.IEnumerable)collection)
            {
                // Case-insensitive keys let callers write property names in any casing.
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (dynamic prop in (System.Collections.IEnumerable)item.Properties_)
                {
                    string name = prop.Name;
                    row[name] = prop.Value;
                }
                rows.Add(row);
            }
        }
        finally
        {
            // services is only set once ConnectServer succeeds, which is why it needs the null
            // check; the locator is always released.
            if (services != null && Marshal.IsComObject(services)) Marshal.ReleaseComObject(services);
            if (Marshal.IsComObject(locator)) Marshal.ReleaseComObject(locator);
        }
        return rows;
    }

    /// <summary>Like <see cref="Query"/>, but a namespace or query that isn't available simply yields
    /// nothing instead of an exception.</summary>
    public static List<Dictionary<string, object?>> TryQuery(string wql, string ns = @"root\cimv2")
    {
        // Any exception, including a missing namespace or an unavailable locator, becomes an empty
        // list, so callers cannot tell a failure from a query that matched nothing.
        try { return Query(wql, ns); } catch { return new List<Dictionary<string, object?>>(); }
    }

    // --- Typed helpers for a property dictionary ---

    public static string Str(this Dictionary<string, object?> row, string key) =>
        row.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "" : "";

    /// <summary>
    /// Returns null for an absent, null or non-numeric value: the string "12" gives 12, while "abc"
    /// gives null.
    /// </summary>
    public static long? Long(this Dictionary<string, object?> row, string key)
    {
        if (!row.TryGetValue(key, out var v) || v == null) return null;
        try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    /// <summary>Reads an unsigned-short array property (for example IEEE device error codes).</summary>
    public static ushort[] UShorts(this Dictionary<string, object?> row, string key)
    {
        // A missing key, a null, or any value that isn't an array gives an empty array.
        if (!row.TryGetValue(key, out var v) || v is not Array arr) return Array.Empty<ushort>();
        var list = new List<ushort>();
        foreach (var item in arr)
        {
            // Entries that don't convert, such as negatives or values above 65535, are dropped, so
            // the result can be shorter than the source.
            try { list.Add(Convert.ToUInt16(item, System.Globalization.CultureInfo.InvariantCulture)); } catch { /* skip odd entries */ }
        }
        return list.ToArray();
    }

    /// <summary>Reads an unsigned-short array property as a NUL-terminated character string.</summary>
    public static string CharArray(this Dictionary<string, object?> row, string key)
    {
        // Reading stops at the first zero, so {72, 105, 0, 88} gives "Hi".
        var units = row.UShorts(key).TakeWhile(c => c != 0);
        return new string(units.Select(c => (char)c).ToArray()).Trim();
    }
}
