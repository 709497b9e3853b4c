/*
 * Holds the business's display name, contact and website constants, and builds the help and issues
 * messages from the phone constant at compile time.
 */
namespace WindowsRepairAssistant;

internal static class BusinessInfo
{
    public const string AppName = "Bluepine PC Checker";
    public const string Name = "Bluepine Tech Support";
    public const string Phone = "555-010-0123";
    public const string Website = "bluepine.example";
    public const string WebsiteUrl = "https://bluepine.example";
    /// <summary>
    /// Interpolated constants need every part to be const, so changing Phone updates both messages.
    /// </summary>
    public const string NeedHelp = $"Need help? Call us: {Phone}";
    public const string IssuesMessage = $"We found some issues. Bluepine Tech Support can fix this for you — call {Phone}.";
}
