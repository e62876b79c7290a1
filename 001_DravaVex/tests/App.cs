using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Brisaria.Tests;
using DravaVex.Forms;
using Xunit;

namespace DravaVex.Tests
{
    /// <summary>
    /// The program started as Program starts it, on a UI thread of its own, over the stand-in's
    /// readers: the test clicks through BeginInvoke, reads through Invoke and answers the modal
    /// dialogs that a job opens.
    /// </summary>
    sealed class App : IDisposable
    {
#if GALVOLIX
        public const string Title = "GALVOLIX Card Enroll";
#else
        public const string Title = "QuanoVel Card Enroll";
#endif

        public static readonly string Database = Path.Combine(Path.GetTempPath(), "cards-" + Guid.NewGuid().ToString("N") + ".db");

        /// <summary>
        /// One UI thread for every start: Mono's WinForms posts the background worker's progress
        /// to the first UI thread only.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        public readonly Readers Readers;
        private static MainForm _last;

        public MainForm Form;
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();

        /// <summary>
        /// The card store is a new file for the test run; it is read once, when MainForm is first used.
        /// </summary>
        static App()
        {
            Setting("Database", Database);
        }

        /// <summary>
        /// Mono builds the app settings anew from the loaded configuration on every read, so a
        /// setting is changed in that configuration.
        /// </summary>
        public static void Setting(string key, string value)
        {
            _ = ConfigurationManager.AppSettings;
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration configuration = (Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add(key, value);
        }

        public App(Readers readers)
        {
            Readers = readers;
            Environment.SetEnvironmentVariable("ZCARDCLIENT_DIR", readers.Dir);
            MethodInfo main = typeof(MainForm).Assembly.GetType("DravaVex.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            UiThread.Add(() =>
            {
                main.Invoke(null, null);
                _ended.Set();
            });
            // A closed form may stay listed for a while after its run ends.
            WaitFor(() => (Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f != _last)) != null);
            _last = Form;
            // Reader selection is open once it lists the readers.
            WaitFor(() => On(() => Current is UserControls.ReaderSelectorControl selector &&
                                   Field<ComboBox>(selector, "comboBoxReader").Items.Count == Directory.GetDirectories(readers.Dir).Length));
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            var actions = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (Action action in actions.GetConsumingEnumerable())
                    action();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return actions;
        }

        public UserControls.Window Current => Field<UserControls.Window>(Form, "_currentControl");

        public static T Field<T>(object owner, string name)
        {
            Type type = owner.GetType();
            while (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) == null)
                type = type.BaseType;
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public T On<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        /// <summary>
        /// Clicks a button of the screen showing now, without waiting for what the click opens.
        /// </summary>
        public void Click(string button)
        {
            Form.BeginInvoke(new MethodInvoker(() => Field<Button>(Current, button).PerformClick()));
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 400 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Waits for a modal dialog, lets answer fill it in and returns its text: a message box's
        /// message, else the dialog's caption. Without an answer the dialog is closed.
        /// </summary>
        public string Dialog(Action<Form> answer = null)
        {
            Form dialog = null;
            WaitFor(() => (dialog = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible))) != null);
            return On(() =>
            {
                FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                string text = message != null ? (string)message.GetValue(dialog) : dialog.Text;
                if (answer != null)
                    answer(dialog);
                else
                    dialog.Close();
                return text;
            });
        }

        /// <summary>
        /// Answers the dialog that a job opens on its background worker. The UI thread waits until
        /// the dialog is gone: Mono's X11 caret is one for all threads, and the UI thread's
        /// painting would race the dialog's caret.
        /// </summary>
        public void WorkerDialog(Action<Form> answer)
        {
            var gate = new ManualResetEventSlim();
            Form.BeginInvoke(new MethodInvoker(gate.Wait));
            try
            {
                Form dialog = null;
                WaitFor(() => (dialog = OpenDialog()) != null);
                dialog.Invoke(new MethodInvoker(() => answer(dialog)));
                WaitFor(() => dialog.IsDisposed);
            }
            finally
            {
                gate.Set();
            }
        }

        private Form OpenDialog()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible && f.IsHandleCreated);
            }
            catch (InvalidOperationException)
            {
                // The list changed while it was read; the next poll reads it again.
                return null;
            }
        }

        /// <summary>
        /// The results screen, once shown: its title and description.
        /// </summary>
        public string Results()
        {
            WaitFor(() => On(() => Current is UserControls.ResultsControl));
            return On(() => ((UserControls.ResultsControl)Current).Title + ": " + ((UserControls.ResultsControl)Current).Description);
        }

        public void Dispose()
        {
            Form.BeginInvoke(new MethodInvoker(Form.Close));
            _ended.Wait(TimeSpan.FromSeconds(10));
            Readers.Dispose();
        }
    }
}
