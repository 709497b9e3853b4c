/*
 * The three answers a restore point prompt returns to callers.
 */
namespace WindowsRepairAssistant.Ui;

internal enum RestorePointChoice { Create, Skip, Cancel }
