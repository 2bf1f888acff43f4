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

        [Fact]
        public void InstallPutsTheGameIntoANewFolder()
        {
            using (var server = new ReleaseServer())
            {
                var game = Path.Combine(Launcher.Temporary(), "game");
                using (var launcher = new Launcher(new Settings { installDirectory = game, updateUrl = server.Url }))
                {
                    launcher.Click("Установить");
                    Assert.StartsWith("Игра установлена", launcher.Status);
                    foreach (var file in new[] { "generalszh.exe", "MapsZH.big", "TexturesZH.big", "INIZH.big", "ZH_Generals/INI.big", "Generals Launcher.exe" })
                        Assert.True(File.Exists(Path.Combine(game, file)), file);
                    Assert.True(Directory.Exists(Path.Combine(game, "UserData")));
                    Assert.Equal(new[] { game }, Directory.GetFileSystemEntries(Path.GetDirectoryName(game)));
                    Assert.Equal(game, launcher.Saved.installDirectory);
                }
            }
        }

        [Fact]
        public void CancelStopsTheInstall()
        {
            using (var server = new ReleaseServer())
            {
                var game = Path.Combine(Launcher.Temporary(), "game");
                using (var launcher = new Launcher(new Settings { installDirectory = game, updateUrl = server.Url }))
                {
                    launcher.Button("Установить").PerformClick();
                    launcher.Form.Close();
                    Assert.Equal("Дождись завершения обновления.", launcher.Status);
                    launcher.Click("Отменить");
                    Assert.Equal("Установка отменена. Можно начать заново.", launcher.Status);
                    Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(game)));
                }
            }
        }

        [Fact]
        public void UpdateReplacesTheEngineAndKeepsThePreviousOne()
        {
            using (var server = new ReleaseServer())
            {
                var game = server.Game();
                var old = File.ReadAllBytes(Path.Combine(game, "generalszh.exe"));
                server.Publish("2.0");
                using (var launcher = new Launcher(new Settings { installDirectory = game, updateUrl = server.Url }))
                {
                    launcher.Click("Проверить обновления");
                    Assert.Equal("Установлена версия 2.0. Можно играть.", launcher.Status);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "generalszh-2.0.exe")), File.ReadAllBytes(Path.Combine(game, "generalszh.exe")));
                    Assert.Equal(old, File.ReadAllBytes(Path.Combine(game, "generalszh.previous.exe")));
                    launcher.Click("Проверить обновления");
                    Assert.Equal("Установлена актуальная версия: 2.0", launcher.Status);
                }
            }
        }

        [Fact]
        public void RollbackPutsThePreviousEngineBack()
        {
            var game = Launcher.Temporary();
            File.WriteAllText(Path.Combine(game, "MapsZH.big"), "");
            File.WriteAllText(Path.Combine(game, "generalszh.exe"), "new");
            File.WriteAllText(Path.Combine(game, "generalszh.previous.exe"), "old");
            using (var launcher = new Launcher(new Settings { installDirectory = game }))
            {
                launcher.Click("Откатить");
                Assert.Equal("Предыдущая версия восстановлена.", launcher.Status);
                Assert.Equal("old", File.ReadAllText(Path.Combine(game, "generalszh.exe")));
            }
        }

        [Fact]
        public void PlayStartsTheEngineWithTheSettings()
        {
            using (var server = new ReleaseServer())
            {
                var game = server.Game();
                using (var launcher = new Launcher(new Settings { installDirectory = game, online = true, onlineEndpoint = "tls://game.example:29900" }))
                {
                    launcher.Click("Играть");
                    Assert.Equal("Игра запущена.", launcher.Status);
                    var record = Path.Combine(game, "UserData", "generalszh-start.txt");
                    // The engine stand-in runs on its own; its record is read once it is whole.
                    var lines = new string[0];
                    for (var stop = DateTime.Now.AddSeconds(30); lines.Length < 7 && DateTime.Now < stop; Thread.Sleep(100))
                        if (File.Exists(record)) lines = File.ReadAllLines(record);
                    Assert.Equal(new[] {
                        "version=1.0", "arguments=-win -nologo -onlineServer tls://game.example:29900",
                        "GENERALSZH_USER_DATA=" + Path.Combine(game, "UserData"), "CNC_GENERALS_ZH_PATH=" + game,
                        "CNC_GENERALS_PATH=" + Path.Combine(game, "ZH_Generals"), "CNC_ZH_LANGUAGE=english", "CNC_GENERALS_LANGUAGE=english" }, lines);
                }
            }
        }
    }
}
