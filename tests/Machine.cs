using System.Text.Json.Nodes;

namespace WindowsRepairAssistant.Tests;

/// <summary>The stand-in machine the build laid out for the tests, and a way to change one of its facts.</summary>
internal static class Machine
{
    public static string Folder => Environment.GetEnvironmentVariable("STANDIN_MACHINE")!;

    /// <summary>Changes a fact in one of the machine's JSON files for the length of a test, then puts it back.</summary>
    public static IDisposable Change(string file, Action<JsonNode> change)
    {
        string path = Path.Combine(Folder, file), before = File.ReadAllText(path);
        var data = JsonNode.Parse(before)!;
        change(data);
        Write(path, data.ToJsonString());
        return new Restore(() => Write(path, before));
    }

    /// <summary>Writes a machine file, waiting while a page's worker thread has it open for reading, as Mono keeps Windows' sharing rules.</summary>
    private static void Write(string path, string text) => Ui.WaitFor(() =>
    {
        try
        {
            File.WriteAllText(path, text);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    });

    /// <summary>Puts something back when disposed.</summary>
    public sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
