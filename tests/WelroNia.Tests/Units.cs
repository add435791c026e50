using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The units, the window and the working directory are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelroNia.Tests
{
    /// <summary>
    /// A serial unit from stubs/, on a port of its own, for the life of a test.
    /// </summary>
    sealed class SerialUnit : IDisposable
    {
        readonly Process _process;
        readonly string _folder;

        public string Port { get; }
        public string SavedImage { get; }

        public SerialUnit(string kind, int build, int fpgaVersion)
        {
            _folder = Path.Combine(Path.GetTempPath(), "welronia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            Port = Path.Combine(_folder, "ttyUSB0");
            SavedImage = Path.Combine(_folder, "saved.bin");
            string program = Path.Combine(Updater.Repository, "stubs", "bin", "serial_unit");
            _process = Process.Start(new ProcessStartInfo(program,
                string.Format("-k {0} -b {1} -f {2} -s {3} {4}", kind, build, fpgaVersion, SavedImage, Port)) { UseShellExecute = false });
            WaitFor(() => File.Exists(Port));
        }

        public byte[] WaitForSavedImage(int length)
        {
            WaitFor(() => File.Exists(SavedImage) && new FileInfo(SavedImage).Length >= length);
            return File.ReadAllBytes(SavedImage);
        }

        static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "The serial unit didn't get there in time");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// The program's window, whose handlers the tests call as its buttons and worker do.
    /// </summary>
    static class Updater
    {
        public static string Repository
        {
            get
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "stubs")))
                    folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                return folder;
            }
        }

        public static UpdaterForm Open()
        {
            var form = new UpdaterForm();
            form.Show();
            return form;
        }

        public static object Run(UpdaterForm form, string method, params object[] arguments)
        {
            try
            {
                return typeof(UpdaterForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, arguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public static T Control<T>(UpdaterForm form, string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        /// <summary>
        /// Types a port name into the port box, which leaves no item chosen, as typing does.
        /// </summary>
        public static void TypePort(UpdaterForm form, string port)
        {
            var ports = Control<ComboBox>(form, "portCombo");
            // Under Mono, going from a later item straight to none lands on the first item.
            ports.SelectedIndex = 0;
            ports.SelectedIndex = -1;
            ports.Text = port;
            Assert.Null(ports.SelectedItem);
        }

        /// <summary>
        /// Clicks a button and waits for the work it starts, as the window's own loop runs meanwhile.
        /// </summary>
        public static void Click(UpdaterForm form, string button)
        {
            Control<Button>(form, button).PerformClick();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!Control<Button>(form, "connectButton").Enabled)
            {
                Assert.True(DateTime.UtcNow < deadline, "The work didn't end in time");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs the action and answers each message box that it shows; gives their texts, which Mono's
        /// message box keeps in a field of its own.
        /// </summary>
        public static List<string> AnswerMessageBoxes(Action action)
        {
            var texts = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open.GetType().Name == "MessageBoxForm").ToList())
                    {
                        texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return texts;
        }
    }
}
