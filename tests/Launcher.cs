using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GeneralsLauncher.Tests
{
    /// <summary>
    /// The launcher's window as a player drives it: shown under Xvfb with its per-user settings in
    /// a temporary folder, its buttons clicked, events pumped and prompts answered.
    /// </summary>
    sealed class Launcher : IDisposable
    {
        public readonly string Data = Temporary();
        public readonly LauncherForm Form;
        public Launcher(Settings settings = null)
        {
            // Mono takes local application data from XDG_DATA_HOME at each call.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllText(SettingsFile, Updates.Json.Serialize(settings));
            }
            Form = new LauncherForm();
            Form.Show();
        }
        public string SettingsFile { get { return Path.Combine(Data, "GeneralsLauncher", "launcher-settings.json"); } }
        public Settings Saved { get { return Updates.Json.Deserialize<Settings>(File.ReadAllText(SettingsFile)); } }
        public TextBox InstallPath { get { return Form.Controls.OfType<TextBox>().ElementAt(0); } }
        public TextBox Endpoint { get { return Form.Controls.OfType<TextBox>().ElementAt(1); } }
        public TextBox UpdateUrl { get { return Form.Controls.OfType<TextBox>().ElementAt(2); } }
        public CheckBox Online { get { return Form.Controls.OfType<CheckBox>().ElementAt(0); } }
        public string Status { get { return Form.Controls.OfType<Label>().Last().Text; } }
        public Button Button(string text) { return Form.Controls.OfType<Button>().Single(b => b.Text == text); }
        /// <summary>
        /// Clicks the button and pumps events until no work runs, answering every prompt (a
        /// message box or the folder dialog is an open form of its own) with the given answer.
        /// </summary>
        public void Click(string text, DialogResult answer = DialogResult.Yes)
        {
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    foreach (var prompt in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList()) prompt.DialogResult = answer;
                };
                timer.Start();
                Button(text).PerformClick();
                var cancel = Button("Отменить");
                for (var stop = DateTime.Now.AddSeconds(60); cancel.Enabled; Thread.Sleep(10))
                {
                    if (DateTime.Now > stop) throw new TimeoutException(Status);
                    Application.DoEvents();
                }
                Application.DoEvents();
            }
        }
        public void Dispose() { Form.Dispose(); }

        public static string Temporary()
        {
            var path = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
