/*
 * Lets the app start a page's live updates when shown and stop them on navigation.
 */
namespace WindowsRepairAssistant.Views;

/// <summary>A page that keeps its data up to date while it is shown, so the rest of the app knows
/// to stop that work once the user moves on to a different page.</summary>
internal interface ILivePage
{
    void Start();
    void Stop();
}
