// Drives the launcher's own main window from the tests: RealMain runs on a thread of its own, as
// the program starts it, and the tests post clicks and read controls through Invoke, the way a
// user's clicks reach the window. Dialogs are found in Application.OpenForms.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    // Closes the main window and ends the stand-in when the run is over, so the test agent exits cleanly.
    [SetUpFixture]
    public class RunEnd
    {
        [OneTimeTearDown]
        public void End()
        {
            try { if (form != null && form.IsHandleCreated) form.Invoke((Action)(() => form.Close())); } catch { }
            T.KillGroup(Stub.Proc);
        }
    }

    // A fixture that drives the main window: started before each test; after it, what the test left
    // open is closed, top dialog first, and the launcher is logged out.
    public abstract class UiFixture
    {
        [SetUp] public void Up() { Ui.Start(); }
        [TearDown] public void Down() { Ui.CloseDialogs(); Ui.Do(() => token = ""); }
    }

    static class Ui
    {
        static Thread th;
        public static string AppData;

        // Starts the main window once per test run, at the stand-in's address, with a scratch %APPDATA%.
        public static void Start()
        {
            if (th != null) return;
            Stub.Start();
            AppData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Directory.CreateDirectory(Path.Combine(AppData, "CS15Launcher"));
            File.WriteAllText(Path.Combine(AppData, "CS15Launcher", "lastver.txt"), AppVer);
            th = new Thread(() => RealMain(new string[0]));
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
            Assert.IsTrue(T.WaitFor(() => form != null && form.IsHandleCreated && Call(() => form.Visible), 30000), "main window did not open");
        }

        public static R Call<R>(Func<R> f) { return (R)form.Invoke(f); }
        public static void Do(Action a) { form.Invoke(a); }
        public static void Post(Action a) { form.BeginInvoke(a); }

        public static Form[] Forms() { return Call(() => Application.OpenForms.Cast<Form>().Where(x => x.Visible).ToArray()); }

        public static Form WaitForm(string title, int ms = 20000)
        {
            Form found = null;
            T.WaitFor(() => (found = Forms().LastOrDefault(x => Call(() => x.Text).Contains(title))) != null, ms);
            Assert.IsNotNull(found, "no window titled " + title + "; open: " + string.Join(" | ", Forms().Select(x => Call(() => x.Text))));
            return found;
        }

        public static void WaitGone(Form f, int ms = 20000) { Assert.IsTrue(T.WaitFor(() => !Forms().Contains(f), ms), "window stayed open: " + f.Text); }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls) { yield return c; foreach (Control k in All(c)) yield return k; }
        }

        // The first visible control whose text starts with the given text.
        public static Control Find(Control root, string text, int ms = 10000)
        {
            Control found = null;
            T.WaitFor(() => (found = Call(() => All(root).FirstOrDefault(c => c.Visible && c.Text.StartsWith(text)))) != null, ms);
            Assert.IsNotNull(found, "no control '" + text + "' in " + Call(() => root.Text));
            return found;
        }

        public static C[] OfType<C>(Control root) where C : Control { return Call(() => All(root).OfType<C>().ToArray()); }

        public static string Texts(Control root) { return Call(() => string.Join("\n", All(root).Where(c => c.Visible && !(c is TextBox)).Select(c => c.Text))); }

        // A click as the control itself raises it (Pill.PerformClick, or Control.OnClick).
        public static void Click(Control c)
        {
            Post(() =>
            {
                Pill p = c as Pill;
                if (p != null) p.PerformClick();
                else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
            });
        }

        public static void Click(Control root, string text) { Click(Find(root, text)); }

        public static void Type(TextBox t, string text) { Do(() => t.Text = text); }

        // The first visible pill whose text starts with text (waits for it), and a click on it.
        public static Pill Btn(Control root, string text)
        {
            Pill p = null;
            T.WaitFor(() => (p = Call(() => All(root).OfType<Pill>().FirstOrDefault(x => x.Visible && x.Text.StartsWith(text)))) != null, 10000);
            Assert.IsNotNull(p, "no pill " + text + " in: " + string.Join(" | ", OfType<Pill>(root).Select(x => x.Text)));
            return p;
        }

        public static void Press(Control root, string text) { Click(Btn(root, text)); }

        public static void Shows(Control f, string text) { Assert.IsTrue(T.WaitFor(() => Texts(f).Contains(text), 10000), "'" + text + "' not shown in:\n" + Texts(f)); }
        public static void Gone(Control f, string text) { Assert.IsTrue(T.WaitFor(() => !Texts(f).Contains(text), 10000), "'" + text + "' still shown in:\n" + Texts(f)); }

        // Closes what a test left open, top dialog first.
        public static void CloseDialogs()
        {
            foreach (var x in Forms().Reverse()) if (x != form) { Post(() => x.Close()); WaitGone(x); }
        }

        // Presses the button of an open message box (Mono shows it as a form of its own).
        public static void Answer(string buttonText, int ms = 15000)
        {
            Control b = null;
            T.WaitFor(() => (b = Call(() => Application.OpenForms.Cast<Form>().SelectMany(f => All(f)).OfType<Button>().FirstOrDefault(x => x.Visible && x.Text.Replace("&", "") == buttonText))) != null, ms);
            Assert.IsNotNull(b, "no message box button " + buttonText);
            Post(() => ((Button)b).PerformClick());
        }
    }
}
