using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;

namespace WindowsRepairAssistant.Tests;

/// <summary>Runs a window test as Program runs the app: on an STA thread with WinForms' own synchronization context.</summary>
internal static class Ui
{
    /// <summary>
    /// Every window test runs on this one thread: Mono's WindowsFormsSynchronizationContext posts to
    /// the thread that first made one, so awaits on a second UI thread would never come back.
    /// </summary>
    private static readonly BlockingCollection<Action> Bodies = StartThread();

    public static void Run(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Bodies.Add(() =>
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

    private static BlockingCollection<Action> StartThread()
    {
        var bodies = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var body in bodies.GetConsumingEnumerable()) body();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return bodies;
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

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
