using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AtlasDecompiler.Tests;

/// <summary>Runs a test body on its own UI thread with a Windows Forms message loop to pump.</summary>
internal static class Ui
{
    /// <summary>A data folder of the tests' own, so no run touches the user's key or spec cache.</summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "atlas-tests-" + Guid.NewGuid().ToString("N"));

    static Ui()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    /// <summary>
    /// One UI thread for the whole run: Mono's Windows Forms marshals posted continuations to the
    /// thread that made its first synchronization context, so that thread must live on.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    private static readonly Thread Loop = StartLoop();

    private static Thread StartLoop()
    {
        var t = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var a in Work.GetConsumingEnumerable()) a();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }

    public static void Run(Action body)
    {
        Exception? err = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception e) { err = e; }
            finally { done.Set(); }
        });
        done.Wait();
        if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
    }

    /// <summary>Pumps messages until the condition holds or the time runs out.</summary>
    public static bool Pump(Func<bool> until, int ms = 20000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!until())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    public static object? Call(object o, string method, params object?[] args) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(o, args);

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    public static Button Button(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    /// <summary>Brings the button's tab to the front, as a user would, then clicks it.</summary>
    public static Button Click(Control root, string text)
    {
        var b = Button(root, text);
        for (Control? c = b; c != null; c = c.Parent)
            if (c is TabPage page && page.Parent is TabControl tabs) tabs.SelectedTab = page;
        Application.DoEvents();
        b.PerformClick();
        return b;
    }

    /// <summary>Answers the next file or folder dialog with the path, as a user would choose it.</summary>
    public static void Answer(string path)
    {
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm");
            if (form == null) return;
            t.Stop();
            var dialog = form.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
            if (dialog is FolderBrowserDialog fb) { fb.SelectedPath = path; form.DialogResult = DialogResult.OK; return; }
            // A file is typed into the file name box and opened, as the user does.
            T Field<T>(string name) => (T)typeof(FileDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog)!;
            Field<ComboBox>("fileNameComboBox").Text = path;
            Field<Button>("openSaveButton").PerformClick();
        };
        t.Start();
    }

    /// <summary>Chooses files into MainForm's slots the way the slot buttons do.</summary>
    public static void Choose(MainForm f, params (string slot, string path)[] files)
    {
        var slots = Get<Dictionary<string, string>>(f, "_slots");
        foreach (var (slot, path) in files) slots[slot] = path;
        Call(f, "RefreshFileLabel");
    }
}
