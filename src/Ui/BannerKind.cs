/*
 * Defines the three kinds of notification banner: info, warning, success.
 */

namespace WindowsRepairAssistant.Ui;

internal enum BannerKind { Info, Warning, Success }
