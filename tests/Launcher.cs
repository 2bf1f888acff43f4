using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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

    /// <summary>
    /// stubs/release-server.py: publishes a release into its own folder and serves it on a free
    /// localhost port until disposed.
    /// </summary>
    sealed class ReleaseServer : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public readonly string Folder = Launcher.Temporary();
        public readonly int Port;
        readonly Process serving;
        public ReleaseServer(string version = "1.0")
        {
            Port = FreePort();
            Publish(version);
            serving = Start("python3", Path.Combine(Stubs, "release-server.py"), "serve", Folder, Port.ToString());
            // The server prints its URL once it listens.
            serving.StandardOutput.ReadLine();
        }
        public string Url { get { return "https://localhost:" + Port + "/release.json"; } }
        public void Publish(string version) { Run("python3", Path.Combine(Stubs, "release-server.py"), "publish", version, Folder, Port.ToString()); }
        /// <summary>
        /// A game folder made from the published package, as an install leaves it.
        /// </summary>
        public string Game()
        {
            var game = Path.Combine(Launcher.Temporary(), "game");
            System.IO.Compression.ZipFile.ExtractToDirectory(Directory.GetFiles(Folder, "client-*.zip").Single(), game);
            return game;
        }
        public void Dispose() { serving.Kill(); serving.WaitForExit(); }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }
        public static Process Start(string file, params string[] arguments)
        {
            var info = new ProcessStartInfo(file, string.Join(" ", arguments.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(info);
        }
        public static void Run(string file, params string[] arguments)
        {
            using (var process = Start(file, arguments))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " завершился с кодом " + process.ExitCode);
            }
        }
        static string FindStubs()
        {
            for (var folder = AppDomain.CurrentDomain.BaseDirectory; ; folder = Path.GetDirectoryName(folder))
                if (Directory.Exists(Path.Combine(folder, "stubs"))) return Path.Combine(folder, "stubs");
        }
    }
}
