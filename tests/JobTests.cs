using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GeneralsLauncher.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartReadsSettingsAndClosingSavesThem()
        {
            var game = Launcher.Temporary();
            using (var launcher = new Launcher(new Settings { installDirectory = game, onlineEndpoint = "tls://one.example:1", updateUrl = "https://one.example/release.json", online = true, windowed = false }))
            {
                Assert.Equal(game, launcher.InstallPath.Text);
                Assert.Equal("tls://one.example:1", launcher.Endpoint.Text);
                Assert.Equal("https://one.example/release.json", launcher.UpdateUrl.Text);
                Assert.True(launcher.Online.Checked);
                Assert.NotNull(launcher.Button("Установить"));
                launcher.Endpoint.Text = "tls://two.example:2";
                launcher.Form.Close();
                Assert.Equal("tls://two.example:2", launcher.Saved.onlineEndpoint);
                Assert.Equal(game, launcher.Saved.installDirectory);
            }
        }

        [Fact]
        public void ChoosingAFolderWithTheGameSavesIt()
        {
            using (var launcher = new Launcher())
            {
                var game = launcher.InstallPath.Text;
                Directory.CreateDirectory(game);
                File.WriteAllText(Path.Combine(game, "generalszh.exe"), "");
                File.WriteAllText(Path.Combine(game, "MapsZH.big"), "");
                launcher.Click("Выбрать…", DialogResult.OK);
                Assert.Equal("Игра найдена. Можно запускать.", launcher.Status);
                Assert.Equal(game, launcher.Saved.installDirectory);
            }
        }

    }
}
