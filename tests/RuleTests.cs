using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace GeneralsLauncher.Tests
{
    public class RuleTests
    {
        static byte[] Sign(byte[] data)
        {
            var file = Path.Combine(Launcher.Temporary(), "release.json");
            File.WriteAllBytes(file, data);
            ReleaseServer.Run("openssl", "dgst", "-sha256", "-sign", Path.Combine(ReleaseServer.Stubs, "release-key.pem"), "-out", file + ".sig", file);
            return File.ReadAllBytes(file + ".sig");
        }
        static Release Verify(params object[] changes)
        {
            var fields = new Dictionary<string, object> {
                { "schema", 1 }, { "platform", "windows-x86" }, { "version", "1.0" }, { "engineUrl", "https://localhost/e.exe" },
                { "sha256", new string('a', 64) }, { "bytes", 10 }, { "sourceCommit", new string('b', 40) }, { "packageUrl", "https://localhost/p.zip" },
                { "packageSha256", new string('c', 64) }, { "packageBytes", 10 }, { "unpackedBytes", 10 } };
            for (var i = 0; i < changes.Length; i += 2) fields[(string)changes[i]] = changes[i + 1];
            var data = Encoding.UTF8.GetBytes(Updates.Json.Serialize(fields));
            return Updates.VerifyManifest(data, Sign(data));
        }

        [Fact]
        public void ManifestIsAcceptedOnlyWithItsExactSignatureAndSize()
        {
            var data = Encoding.UTF8.GetBytes(Updates.Json.Serialize(new Release { schema = 1, platform = "windows-x86", version = "1.0", engineUrl = "https://localhost/e.exe", sha256 = new string('a', 64), bytes = 10, sourceCommit = new string('b', 40) }));
            var signature = Sign(data);
            Assert.Equal("1.0", Updates.VerifyManifest(data, signature).version);
            data[data.Length - 2] ^= 1;
            Assert.Throws<InvalidDataException>(() => Updates.VerifyManifest(data, signature));
            var large = new byte[65537];
            Assert.Throws<InvalidDataException>(() => Updates.VerifyManifest(large, Sign(large)));
            Assert.Throws<InvalidDataException>(() => Updates.VerifyManifest(data, new byte[1025]));
        }

        public static TheoryData<string, object> BrokenFields = new TheoryData<string, object> {
            { "schema", 2 }, { "platform", "windows-x64" }, { "version", new string('1', 81) }, { "bytes", 0 }, { "bytes", Updates.MaxEngineBytes + 1 },
            { "sha256", "abc" }, { "sourceCommit", new string('g', 40) }, { "engineUrl", "http://localhost/e.exe" }, { "packageBytes", 0 } };

        [Theory, MemberData(nameof(BrokenFields))]
        public void ManifestFieldRulesAreEnforced(string field, object value)
        {
            Assert.Throws<InvalidDataException>(() => Verify(field, value));
        }

        [Fact]
        public void PackageFieldsAreCheckedOnlyWithAPackageUrl()
        {
            Assert.Equal("1.0", Verify("packageUrl", null, "packageBytes", 0).version);
        }

        [Theory]
        [InlineData("http://localhost/release.json")]
        [InlineData("https://user:secret@localhost/release.json")]
        [InlineData("https://localhost/release.json#top")]
        public void OnlyPlainHttpsUrlsAreAccepted(string url)
        {
            Assert.Throws<InvalidDataException>(() => Updates.SecureUrl(url));
        }

        [Theory]
        [InlineData(404, false, typeof(IOException))]
        [InlineData(200, false, typeof(InvalidDataException))]
        [InlineData(200, true, typeof(InvalidDataException))]
        public async Task DownloadRefusesAFailedAnswerAndAnOversizedBody(int status, bool chunked, Type refusal)
        {
            var url = "http://localhost:" + ReleaseServer.FreePort() + "/";
            using (var listener = new HttpListener { Prefixes = { url } })
            using (var client = new HttpClient())
            {
                listener.Start();
                var serving = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    context.Response.StatusCode = status;
                    // Without a length the body is sent chunked, so only the streaming check can stop it.
                    if (chunked) context.Response.SendChunked = true; else context.Response.ContentLength64 = 1000;
                    try { context.Response.OutputStream.Write(new byte[1000], 0, 1000); context.Response.Close(); } catch (HttpListenerException) { }
                });
                var target = Path.Combine(Launcher.Temporary(), "download");
                Assert.IsType(refusal, await Record.ExceptionAsync(() => Updates.Download(client, new Uri(url), target, 100, null, CancellationToken.None)));
                // A declared length over the limit is refused before the file is made.
                Assert.Equal(chunked, File.Exists(target));
                await serving;
            }
        }

        static string Archive(string[] names, int mode)
        {
            var archive = Path.Combine(Launcher.Temporary(), "client.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                foreach (var name in names)
                {
                    var entry = zip.CreateEntry(name);
                    entry.ExternalAttributes = mode << 16;
                    using (var writer = new StreamWriter(entry.Open())) writer.Write("abc");
                }
            return archive;
        }

        [Fact]
        public void GoodArchiveIsExtractedWhole()
        {
            var destination = Path.Combine(Launcher.Temporary(), "payload");
            var progress = new List<int>();
            Updates.ExtractPackage(Archive(new[] { "generalszh.exe", "ZH_Generals/INI.big" }, 0), destination, 6, progress.Add, CancellationToken.None);
            Assert.Equal("abc", File.ReadAllText(Path.Combine(destination, "ZH_Generals", "INI.big")));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(destination, "generalszh.exe")));
            Assert.Equal(100, progress.Last());
            Assert.Throws<IOException>(() => Updates.ExtractPackage(Archive(new[] { "a.txt" }, 0), destination, 3, null, CancellationToken.None));
        }

        [Theory]
        [InlineData("../outside.txt", 0, 0)]
        [InlineData("/rooted.txt", 0, 0)]
        [InlineData("c:drive.txt", 0, 0)]
        [InlineData("link", 0xA1FF, 0)]
        [InlineData("CON.txt", 0, 0)]
        [InlineData("dot.", 0, 0)]
        [InlineData("space ", 0, 0)]
        [InlineData("a.txt|A.txt", 0, 0)]
        [InlineData("a.txt", 0, 1)]
        [InlineData("a.txt", 0, -1)]
        public void UnsafeOrMissizedArchiveIsRefusedBeforeAnyFileIsWritten(string names, int mode, int sizeError)
        {
            var destination = Path.Combine(Launcher.Temporary(), "payload");
            var entries = names.Split('|');
            Assert.Throws<InvalidDataException>(() => Updates.ExtractPackage(Archive(entries, mode), destination, 3 * entries.Length + sizeError, null, CancellationToken.None));
            Assert.Empty(Directory.GetFiles(destination, "*", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData(4, false)]
        [InlineData(3, true)]
        public void DownloadWithAWrongSizeOrHashIsRefused(long bytes, bool otherHash)
        {
            var file = Path.Combine(Launcher.Temporary(), "engine.download");
            File.WriteAllText(file, "abc");
            var hash = otherHash ? new string('0', 64) : Updates.Hash(file);
            var release = new Release { bytes = bytes, sha256 = hash, packageBytes = bytes, packageSha256 = hash };
            Assert.Throws<InvalidDataException>(() => Updates.VerifyEngine(file, release));
            Assert.Throws<InvalidDataException>(() => Updates.VerifyPackage(file, release));
        }

        [Fact]
        public void OnlyTheInstallStagingFolderIsCleanedUp()
        {
            var parent = Launcher.Temporary();
            var staging = Path.Combine(parent, ".generals-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(staging, "payload"));
            File.WriteAllText(Path.Combine(staging, "payload", "generalszh.exe"), "");
            var other = Path.Combine(parent, "game");
            Directory.CreateDirectory(other);
            Assert.Throws<IOException>(() => Updates.DeleteInstallStaging(other, parent));
            Assert.Throws<IOException>(() => Updates.DeleteInstallStaging(staging, other));
            Updates.DeleteInstallStaging(staging, parent);
            Assert.False(Directory.Exists(staging));
            Assert.True(Directory.Exists(other));
        }

        [Fact]
        public void InstallKeepsThePreviousEngineAndWaitsForTheGameToClose()
        {
            var root = Launcher.Temporary();
            var engine = Path.Combine(root, "generalszh.exe");
            File.WriteAllText(Path.Combine(root, "first"), "1");
            Updates.Install(root, Path.Combine(root, "first"));
            Assert.Equal("1", File.ReadAllText(engine));
            File.WriteAllText(Path.Combine(root, "second"), "2");
            Updates.Install(root, Path.Combine(root, "second"));
            Assert.Equal("2", File.ReadAllText(engine));
            Assert.Equal("1", File.ReadAllText(Path.Combine(root, "generalszh.previous.exe")));
            var game = Path.Combine(Launcher.Temporary(), "generalszh");
            File.Copy("/bin/sleep", game);
            using (var running = Process.Start(game, "30"))
                try
                {
                    File.WriteAllText(Path.Combine(root, "third"), "3");
                    Assert.Throws<InvalidOperationException>(() => Updates.Install(root, Path.Combine(root, "third")));
                    Assert.Equal("2", File.ReadAllText(engine));
                }
                finally { running.Kill(); }
        }

        [Theory]
        [InlineData("Играть", "generalszh.exe|MapsZH.big|TexturesZH.big|INIZH.big|ZH_Generals/INI.big", "tls://bad address", "https://localhost/release.json", "Для Online укажи tls://имя-сервера:порт. Локальный тест: 127.0.0.1:29900.")]
        [InlineData("Установить", "notes.txt", "", "https://localhost/release.json", "Установка не завершена: Для новой установки нужна пустая папка. Существующие файлы не будут перезаписаны.")]
        [InlineData("Проверить обновления", "generalszh.exe|MapsZH.big", "", "http://localhost/release.json", "Обновление не завершено: Нужен адрес HTTPS без логина, пароля и фрагмента.")]
        [InlineData("Откатить", "generalszh.exe|MapsZH.big", "", "https://localhost/release.json", "Предыдущая версия появится после первого обновления.")]
        public void MistakesEndInTheLaunchersOwnMessage(string button, string files, string endpoint, string updateUrl, string message)
        {
            var game = Launcher.Temporary();
            foreach (var file in files.Split('|'))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, file)));
                File.WriteAllText(Path.Combine(game, file), "");
            }
            var before = Directory.GetFileSystemEntries(game, "*", SearchOption.AllDirectories);
            using (var launcher = new Launcher(new Settings { installDirectory = game, online = endpoint != "", onlineEndpoint = endpoint, updateUrl = updateUrl }))
            {
                launcher.Click(button, DialogResult.OK);
                Assert.Equal(message, launcher.Status);
                Assert.Equal(before, Directory.GetFileSystemEntries(game, "*", SearchOption.AllDirectories));
            }
        }
    }
}
