using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MirScriptEditor;

/// <summary>
/// Test support: runs window code on an STA thread with the main form built as Program.Main
/// builds it, reaches private members by name, pumps messages, and answers modal dialogs.
/// </summary>
internal static class Ui
{
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>A fresh empty folder under the temp directory.</summary>
    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "mse-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Mono keeps one control for posting async continuations, owned by the first thread that
    // made a window, so every window test runs on this one STA thread.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();
    static readonly Thread UiThread = StartUiThread();

    static Thread StartUiThread()
    {
        Thread thread = new Thread(() => { foreach (Action work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>
    /// Runs body on the UI thread. conf.ini and the per-user data folder point into a temp
    /// folder, so tests never touch a real configuration.
    /// </summary>
    public static void Run(Action<string> body)
    {
        string home = TempDir();
        // The update check goes to this machine, where nothing answers on port 9.
        Environment.SetEnvironmentVariable("MIRSCRIPTEDITOR_UPDATE_URL", "http://127.0.0.1:9/editor/latest.json");
        Exception failure = null;
        ManualResetEventSlim done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            string oldConfig = ConfigManager.ConfigPath, oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            ConfigManager.ConfigPath = Path.Combine(home, "conf.ini");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            try { body(home); }
            catch (Exception ex) { failure = ex; }
            finally
            {
                ConfigManager.ConfigPath = oldConfig;
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
                foreach (Form form in new List<Form>(OpenForms())) form.Dispose();
                done.Set();
            }
        });
        if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("window test did not finish");
        try { Directory.Delete(home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        if (failure != null) throw new Exception("window test failed: " + failure.Message, failure);
    }

    /// <summary>Builds and shows the main form inside Run, and disposes it afterwards.</summary>
    public static void WithMainForm(Action<MainForm, string> body)
    {
        Run(home =>
        {
            // Errors in window events fail the test, as Program.Main logs them instead of closing.
            List<Exception> errors = new List<Exception>();
            ThreadExceptionEventHandler keep = (sender, e) => errors.Add(e.Exception);
            Application.ThreadException += keep;
            try
            {
                using (MainForm form = new MainForm())
                {
                    form.WindowState = FormWindowState.Normal;
                    form.Show();
                    Pump(300);
                    try { body(form, home); }
                    finally
                    {
                        // Nothing asks about unsaved edits while the test closes the window.
                        foreach (TabPage page in new List<TabPage>(Get<Dictionary<TabPage, bool>>(form, "_tabDirty").Keys))
                            Get<Dictionary<TabPage, bool>>(form, "_tabDirty")[page] = false;
                    }
                }
            }
            finally { Application.ThreadException -= keep; }
            if (errors.Count != 0) throw new Exception("error in a window event", errors[0]);
        });
    }

    public static List<Form> OpenForms()
    {
        List<Form> forms = new List<Form>();
        foreach (Form form in Application.OpenForms) forms.Add(form);
        return forms;
    }

    public static T Get<T>(object target, string name)
    {
        Type type = target as Type ?? target.GetType();
        object instance = target is Type ? null : target;
        for (; type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, All);
            if (field != null) return (T)field.GetValue(instance);
            PropertyInfo property = type.GetProperty(name, All);
            if (property != null) return (T)property.GetValue(instance, null);
        }
        throw new MissingMemberException(name);
    }

    public static void Set(object target, string name, object value)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, All);
            if (field != null) { field.SetValue(target, value); return; }
        }
        throw new MissingMemberException(name);
    }

    /// <summary>Calls a method by name; the overload is chosen by argument count.</summary>
    public static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        object instance = target is Type ? null : target;
        for (; type != null; type = type.BaseType)
            foreach (MethodInfo method in type.GetMethods(All))
                if (method.Name == name && method.GetParameters().Length == args.Length)
                {
                    try { return method.Invoke(instance, args); }
                    catch (TargetInvocationException ex) { throw ex.InnerException; }
                }
        throw new MissingMethodException(name);
    }

    /// <summary>Processes messages for the given time, or until the condition holds.</summary>
    public static bool Pump(int milliseconds, Func<bool> until = null)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < end)
        {
            Application.DoEvents();
            if (until != null && until()) return true;
            Thread.Sleep(10);
        }
        return until == null || until();
    }

    /// <summary>
    /// While the returned object lives, every modal window other than the given ones is
    /// answered: answer sees the window and says how it closes (null leaves it open). The
    /// texts seen are collected in Seen.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly List<string> Seen = new List<string>();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        readonly HashSet<Form> known;

        public Dialogs(Func<Form, DialogResult?> answer)
        {
            known = new HashSet<Form>(OpenForms());
            timer.Tick += delegate
            {
                foreach (Form form in OpenForms())
                {
                    if (known.Contains(form) || !form.Visible || !form.Modal) continue;
                    DialogResult? result = answer(form);
                    if (result == null) continue;
                    Seen.Add(form.Text + ": " + Text(form));
                    form.DialogResult = result.Value;
                }
            };
            timer.Start();
        }

        static string Text(Control control)
        {
            string text = "";
            foreach (Control child in control.Controls) text += child.Text + " " + Text(child);
            return text;
        }

        public void Dispose() { timer.Dispose(); }
    }
}
