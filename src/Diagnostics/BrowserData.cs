namespace WindowsRepairAssistant.Diagnostics;

/// <summary>Which kind of browsing data gets cleared.</summary>
internal enum BrowserData { Cache, History, Cookies }
