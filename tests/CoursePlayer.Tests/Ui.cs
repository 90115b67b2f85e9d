using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoursePlayer.Tests
{
    /// <summary>
    /// One UI thread for every test (Mono's X11 driver wants a single one), and a closer for the
    /// modal message boxes and dialogs that would block a test: it records each message's text and
    /// answers with what the test asked for.
    /// </summary>
    public static class Ui
    {
        private static readonly Control invoker;
        private static readonly System.Windows.Forms.Timer closer;

        /// <summary>Texts of the message boxes shown since the last Reset.</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>The answer given to a message box (OK, Yes, Cancel, ...).</summary>
        public static DialogResult MessageAnswer = DialogResult.OK;

        /// <summary>Acts on any other modal dialog; return true once it is handled.</summary>
        public static Func<Form, bool> OnDialog = form => { form.DialogResult = DialogResult.Cancel; return true; };

        static Ui()
        {
            // The program finds its folder as Path.GetDirectoryName(BaseDirectory), which needs the
            // trailing separator that a program's own domain has and the test domain lacks.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = baseDirectory;
            Directory.SetCurrentDirectory(baseDirectory);
            var ready = new ManualResetEvent(false);
            Control created = null;
            var thread = new Thread(() =>
            {
                created = new Control();
                created.CreateControl();
                var handle = created.Handle;
                ready.Set();
                // 课程管理 > 退出 ends the loop with Application.ExitThread: start it again, with the
                // context that brings the program's awaits back to this thread (Mono drops it).
                while (true)
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    Application.Run();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            invoker = created;
            closer = (System.Windows.Forms.Timer)invoker.Invoke(new Func<System.Windows.Forms.Timer>(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    try { CloseModals(); }
                    catch (Exception ex) { Messages.Add("closer failed: " + ex.Message); }
                };
                timer.Start();
                return timer;
            }));
        }

        public static void Reset()
        {
            Messages.Clear();
            MessageAnswer = DialogResult.OK;
            OnDialog = form => { form.DialogResult = DialogResult.Cancel; return true; };
        }

        public static void Run(Action action)
        {
            Exception error = null;
            invoker.Invoke(new Action(() =>
            {
                try { action(); } catch (Exception ex) { error = ex; }
            }));
            if (error != null) throw new Exception("UI action failed: " + error.Message, error);
        }

        public static T Run<T>(Func<T> func)
        {
            T result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>Lets the UI thread work until the condition holds or the time is up.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (Run(condition)) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        // A form that is closing can still be listed on the next tick: answer each form once.
        private static readonly HashSet<Form> answered = new HashSet<Form>();

        private static void CloseModals()
        {
            foreach (Form form in new List<Form>(Application.OpenForms.Cast()))
            {
                if (!form.Modal || !form.Visible || answered.Contains(form)) continue;
                answered.Add(form);
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                {
                    Messages.Add((string)text.GetValue(form));
                    form.DialogResult = MessageAnswer;
                }
                else
                {
                    bool handled;
                    try { handled = OnDialog(form); }
                    catch (Exception ex) { Messages.Add("dialog handler failed: " + ex.Message); form.DialogResult = DialogResult.Cancel; handled = true; }
                    if (!handled) answered.Remove(form);
                }
            }
        }

        private static IEnumerable<Form> Cast(this FormCollection forms)
        {
            foreach (Form form in forms) yield return form;
        }

        /// <summary>Calls a private member of an object, as its event would.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            const BindingFlags all = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
            MethodInfo info = target.GetType().GetMethod(method, all, null, Array.ConvertAll(args, a => a.GetType()), null)
                ?? target.GetType().GetMethod(method, all);
            return info.Invoke(target, args);
        }

        /// <summary>Answers a save-file dialog (Mono's dialog form) with a path.</summary>
        public static bool SaveAs(Form dialog, string path)
        {
            FieldInfo owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
            if (!(owner?.GetValue(dialog) is FileDialog fileDialog)) return false;
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", field).GetValue(fileDialog)).Text = path;
            ((Button)typeof(FileDialog).GetField("openSaveButton", field).GetValue(fileDialog)).PerformClick();
            return true;
        }

        /// <summary>A control of a form by its Name.</summary>
        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(target);
        }
    }
}
