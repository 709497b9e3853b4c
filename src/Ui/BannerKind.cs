/*
 * Defines the three kinds of notification banner: info, warning, success.
 */
using System.Drawing.Drawing2D;

namespace WindowsRepairAssistant.Ui;

internal enum BannerKind { Info, Warning, Success }
