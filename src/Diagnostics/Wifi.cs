namespace WindowsRepairAssistant.Diagnostics;

/// <summary>One network as the adapter reported it.</summary>
internal sealed record WifiNetwork(string Ssid, string Bssid, int Signal, string Band, int Channel, string Security);

/// <summary>The channel occupancy for a band, the best channel, and advice about the current one.</summary>
internal sealed record ChannelAdvice(string Band, IReadOnlyList<(int Channel, double Occupancy)> Channels, int Best,
                                     int? Current, string Advice, bool CurrentIsFine);

/// <summary>The networks found, the current connection, channel advice per band, and any problem met while scanning.</summary>
internal sealed record WifiScanResult(List<WifiNetwork> Networks, WifiInfo? Connection, ChannelAdvice? Advice24,
                                      ChannelAdvice? Advice5, string? Problem, bool NeedsLocationPermission);
