/*
 * Stand-in for Windows' WMI scripting locator (WbemScripting.SWbemLocator), which Mono cannot
 * create: Visual Basic's CreateObject finds this class by its ProgId instead. It holds only what
 * Wmi.Query and DiskInventory call: ConnectServer, ExecQuery, and rows whose Properties_ yield Name
 * and Value or answer Item(name). It answers from the stand-in machine's rows in
 * $STANDIN_MACHINE/wmi.json, keyed by namespace and class. The select list picks the properties, a
 * WHERE clause of =, <> and AND over quoted strings and numbers filters the rows, and ASSOCIATORS OF
 * follows the rows of the association class. An unknown namespace or class fails, as WMI does.
 */
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WbemScripting;

[ComVisible(true), ProgId("WbemScripting.SWbemLocator")]
public sealed class SWbemLocator
{
    public SWbemServices ConnectServer(string server, string space)
    {
        string machine = Environment.GetEnvironmentVariable("STANDIN_MACHINE")
            ?? throw new COMException("The stand-in machine is not set (STANDIN_MACHINE).");
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(machine, "wmi.json")));
        foreach (var entry in document.RootElement.EnumerateObject())
        {
            if (string.Equals(entry.Name, space, StringComparison.OrdinalIgnoreCase))
                return new SWbemServices(entry.Value.Clone());
        }
        throw new COMException("Invalid namespace " + space, unchecked((int)0x8004100E));
    }
}

public sealed class SWbemServices
{
    private static readonly Regex Select = new(@"^\s*SELECT\s+(?<names>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Associators = new(
        @"^\s*ASSOCIATORS\s+OF\s+\{(?<class>\w+)\.(?<key>\w+)=['""](?<value>[^'""]*)['""]\}\s+WHERE\s+AssocClass\s*=\s*(?<assoc>\w+)\s+ResultClass\s*=\s*(?<result>\w+)\s*$",
        RegexOptions.IgnoreCase);
    private static readonly Regex Condition = new(@"^\s*(?<name>\w+)\s*(?<op>=|<>|!=)\s*(?:'(?<text>[^']*)'|(?<text>\S+))\s*$");
    private static readonly Regex Reference = new(@"(?<class>\w+)\.(?<key>\w+)=['""](?<value>[^'""]*)['""]");

    private readonly JsonElement classes;

    internal SWbemServices(JsonElement classes) => this.classes = classes;

    public IEnumerable ExecQuery(string wql)
    {
        if (Associators.Match(wql) is { Success: true } assoc)
            return Associated(assoc).Select(row => new SWbemObject(row.EnumerateObject().Select(p => (p.Name, p.Value))));

        var select = Select.Match(wql);
        if (!select.Success)
            throw new COMException("Invalid query", unchecked((int)0x80041017));
        var names = select.Groups["names"].Value.Split(',').Select(n => n.Trim()).ToList();
        var conditions = select.Groups["where"].Success
            ? Regex.Split(select.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(c => Condition.Match(c)).ToList()
            : [];
        if (conditions.Any(c => !c.Success))
            throw new COMException("Invalid query", unchecked((int)0x80041017));

        return Rows(select.Groups["class"].Value)
            .Where(row => conditions.All(c => Matches(row, c.Groups["name"].Value, c.Groups["text"].Value) == (c.Groups["op"].Value == "=")))
            .Select(row => new SWbemObject(names.Contains("*")
                ? row.EnumerateObject().Select(p => (p.Name, p.Value))
                : names.Select(n => (n, Property(row, n)))))
            .ToList();
    }

    private IEnumerable<JsonElement> Rows(string className)
    {
        foreach (var entry in classes.EnumerateObject())
        {
            if (string.Equals(entry.Name, className, StringComparison.OrdinalIgnoreCase))
                return entry.Value.EnumerateArray().ToList();
        }
        throw new COMException("Invalid class " + className, unchecked((int)0x80041010));
    }

    /// <summary>Each association row names two objects; the rows naming the source lead to the result class's rows.</summary>
    private IEnumerable<JsonElement> Associated(Match query)
    {
        bool IsSource(Match reference) =>
            Same(reference.Groups["class"].Value, query.Groups["class"].Value) && Same(reference.Groups["key"].Value, query.Groups["key"].Value)
            && Same(reference.Groups["value"].Value, query.Groups["value"].Value);

        foreach (var link in Rows(query.Groups["assoc"].Value))
        {
            var references = link.EnumerateObject().Select(p => Reference.Match(p.Value.ToString())).Where(m => m.Success).ToList();
            if (!references.Any(IsSource))
                continue;
            foreach (var target in references.Where(r => !IsSource(r) && Same(r.Groups["class"].Value, query.Groups["result"].Value)))
            {
                foreach (var row in Rows(query.Groups["result"].Value).Where(row => Matches(row, target.Groups["key"].Value, target.Groups["value"].Value)))
                    yield return row;
            }
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Matches(JsonElement row, string name, string text) =>
        Same(Convert.ToString(SWbemObject.ToValue(Property(row, name)), CultureInfo.InvariantCulture) ?? "", text);

    private static JsonElement Property(JsonElement row, string name) =>
        row.EnumerateObject().FirstOrDefault(p => Same(p.Name, name)).Value;
}

public sealed class SWbemObject
{
    internal SWbemObject(IEnumerable<(string Name, JsonElement Value)> properties) =>
        Properties_ = new SWbemPropertySet(properties.Select(p => new SWbemProperty(p.Name, ToValue(p.Value))).ToList());

    public SWbemPropertySet Properties_ { get; }

    /// <summary>WMI hands numbers, text, flags and arrays back as plain values; an absent property is null.</summary>
    internal static object? ToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out long whole) ? whole : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => value.EnumerateArray().Select(ToValue).ToArray(),
        _ => null,
    };
}

public sealed class SWbemPropertySet(List<SWbemProperty> properties) : IEnumerable
{
    public SWbemProperty Item(string name) =>
        properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new COMException("Not found", unchecked((int)0x80041002));

    public IEnumerator GetEnumerator() => properties.GetEnumerator();
}

public sealed class SWbemProperty(string name, object? value)
{
    public string Name { get; } = name;
    public object? Value { get; } = value;
}
