using System.Reflection;
using System.Windows.Forms;

namespace WindowsRepairAssistant.Tests;

/// <summary>Runs a window test as Program runs the app: on an STA thread with WinForms' own synchronization context.</summary>
internal static class Ui
{
    /// <summary>
    /// One STA thread for every window test: Mono's WinForms posts all awaited continuations to a
    /// control made on the first thread that used it, so a second thread would never get them.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Tests = Start();

    private static System.Collections.Concurrent.BlockingCollection<Action> Start()
    {
        var tests = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var test in tests.GetConsumingEnumerable()) test();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tests;
    }

    public static void Run(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Tests.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            done.Set();
        });
        done.Wait();
        if (failure is not null) throw new Exception(failure.Message, failure);
    }

    /// <summary>Pumps the message loop until the condition holds, as a user waiting on the page would.</summary>
    public static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until) throw new TimeoutException("The window didn't get there in time.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Calls one of the form's own private handlers, as its buttons and menu do.</summary>
    public static object? Call(object target, string method, params object[] arguments) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, arguments);

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>Opens a page as MainForm does and waits until its cards are in.</summary>
    public static T Loaded<T>(T page) where T : Views.LoadingPage
    {
        page.EnsureLoaded();
        WaitFor(() => !All(page).OfType<WindowsRepairAssistant.Ui.MascotLoader>().Any());
        return page;
    }

    /// <summary>
    /// Answers the dialogs the page opens from now on, each with the next reply, as a user would:
    /// a button's caption, or what to do in the window (such as typing a file name). Said keeps
    /// each one's title and text (Mono's message box keeps it in a field, the app's own dialogs in
    /// their last label).
    /// </summary>
    public static Answers Answer(params object[] replies) => new(replies);

    public sealed class Answers : IDisposable
    {
        private readonly System.Windows.Forms.Timer timer = new() { Interval = 50 };
        private Form? last;

        public List<string> Said { get; } = [];

        public Answers(object[] replies)
        {
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f != last);
                if (dialog is null || Said.Count == replies.Length) return;
                last = dialog;
                var text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog) as string
                           ?? All(dialog).OfType<Label>().Last().Text;
                Said.Add(dialog.Text + ": " + text);
                if (replies[Said.Count - 1] is Action<Form> reply) reply(dialog);
                else All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == (string)replies[Said.Count - 1]).PerformClick();
            };
            timer.Start();
        }

        public void Dispose() => timer.Dispose();
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
