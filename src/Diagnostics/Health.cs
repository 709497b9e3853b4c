using System.Text.Json;
using Microsoft.Win32;

namespace WindowsRepairAssistant.Diagnostics;
