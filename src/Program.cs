/*
 * Starts a Windows Forms launcher and holds the update logic it relies on. A release manifest is
 * checked against an RSA public key embedded in the assembly before its JSON is parsed. The
 * manifest then supplies the size limits and SHA-256 digests used to check the engine executable
 * and an optional zip package after each is streamed to a new file. A package is unpacked in two
 * passes into a folder that must not exist yet: the first pass checks every entry and the total
 * size, and the second writes the files. Install refuses to run while a matching process is alive,
 * then swaps in the new executable and keeps the old one as a backup. Staging folders are deleted
 * only when their name and parent folder match the expected pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;
using System.Diagnostics;
namespace GeneralsLauncher
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded COM apartment on the UI thread for dialogs, the
        /// clipboard and drag-and-drop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, so it comes before Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
    public sealed class Settings
    {
        public bool online;
        public string updateUrl = "https://game-server.example/release.json";
        public string onlineEndpoint = "tls://game-server.example:29900";
        public string installDirectory = "";
        public bool windowed = true;
    }
    /// <summary>
    /// Field names are the manifest's JSON keys, because JavaScriptSerializer fills public fields
    /// by name; VerifyManifest gives the only accepted values and ranges.
    /// </summary>
    public sealed class Release
    {
        public int schema;
        public string version;
        public string platform;
        public string engineUrl;
        public string sha256;
        public long bytes;
        public string sourceCommit;
        public string packageUrl;
        public string packageSha256;
        public long packageBytes;
        public long unpackedBytes;
    }
    static class Updates
    {
        /// <summary>
        /// These are 512 MiB for the engine, 8 GiB for the package download and 16 GiB for the
        /// unpacked files.
        /// </summary>
        public const long MaxEngineBytes = 512L << 20;
        public const long MaxPackageBytes = 8L << 30;
        public const long MaxUnpackedBytes = 16L << 30;
        /// <summary>
        /// The character limit of 65536 matches the byte cap that VerifyManifest applies before
        /// parsing.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };
        /// <summary>
        /// BitConverter gives text like "AB-CD-...", so dashes are removed to get 64 lowercase hex
        /// characters.
        /// </summary>
        public static string Hash(string file)
        {
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// A null or relative string makes TryCreate fail, so it raises the same error as a wrong
        /// scheme; VerifyManifest calls this only as a check.
        /// </summary>
        public static Uri SecureUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidDataException("Нужен адрес HTTPS без логина, пароля и фрагмента.");
            return uri;
        }
        public static async Task Download(HttpClient client, Uri uri, string path, long limit, Action<long> progress, CancellationToken cancellation)
        {
            // ResponseHeadersRead streams the body instead of buffering it, so the size limit
            // applies while reading rather than after the whole body is in memory.
            using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                // Only 200 is accepted; other success codes such as 206 also throw.
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Сервер загрузки ответил: " + (int)response.StatusCode);
                var length = response.Content.Headers.ContentLength;
                // When Content-Length is missing, the lifted comparison with null is false, so
                // only the byte count in the loop enforces the limit.
                if (length > limit) throw new InvalidDataException("Загрузка превышает допустимый размер.");
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // The linked source adds a 60-minute cap on reading the body; waiting for
                    // headers is bounded only by the caller's token.
                    stopping.CancelAfter(TimeSpan.FromMinutes(60));
                    byte[] buffer = new byte[64 << 10];
                    long done = 0;
                    for (int read; (read = await source.ReadAsync(buffer, 0, buffer.Length, stopping.Token)) != 0; )
                    {
                        done += read;
                        // The check comes before the write, so at most limit bytes reach the disk.
                        if (done > limit) throw new InvalidDataException("Загрузка превышает допустимый размер.");
                        await target.WriteAsync(buffer, 0, read, stopping.Token);
                        // The callback gets the running byte total, not a percentage.
                        if (progress != null) progress(done);
                    }
                }
            }
        }
        public static Release VerifyManifest(byte[] data, byte[] signature)
        {
            // Oversized input is rejected before any key loading or hashing.
            if (data.Length > 65536 || signature.Length > 1024) throw new InvalidDataException("Слишком большой файл описания обновления.");
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ReleasePublicKey.xml")))
            using (var rsa = new RSACryptoServiceProvider())
            {
                // This keeps the imported public key out of the machine's key containers.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(reader.ReadToEnd());
                // The signature covers the raw bytes, so nothing is parsed until the whole
                // manifest is proven unchanged.
                if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Подпись обновления не прошла проверку. Файлы игры не изменены.");
            }
            // Encoding.UTF8.GetString keeps a leading byte-order mark, which would break the JSON
            // parse.
            var release = Json.Deserialize<Release>(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
            if (release == null || release.schema != 1 || release.platform != "windows-x86" ||
                string.IsNullOrEmpty(release.version) || release.version.Length > 80 ||
                release.bytes < 1 || release.bytes > MaxEngineBytes ||
                !Regex.IsMatch(release.sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                !Regex.IsMatch(release.sourceCommit ?? "", "^[a-fA-F0-9]{40}$"))
                throw new InvalidDataException("Неподдерживаемое описание обновления.");
            // The engine URL is required; a package is optional, and its fields are checked only
            // when packageUrl is present.
            SecureUrl(release.engineUrl);
            if (!string.IsNullOrEmpty(release.packageUrl))
            {
                SecureUrl(release.packageUrl);
                if (release.packageBytes < 1 || release.packageBytes > MaxPackageBytes ||
                    release.unpackedBytes < 1 || release.unpackedBytes > MaxUnpackedBytes ||
                    !Regex.IsMatch(release.packageSha256 ?? "", "^[a-fA-F0-9]{64}$"))
                    throw new InvalidDataException("Неподдерживаемый установочный пакет.");
            }
            return release;
        }
        public static void VerifyEngine(string path, Release release)
        {
            // Because of short-circuiting, a length mismatch skips hashing entirely.
            if (new FileInfo(path).Length != release.bytes || !string.Equals(Hash(path), release.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Размер или контрольная сумма загрузки не совпадает. Игра не изменена.");
        }
        public static void VerifyPackage(string path, Release release)
        {
            if (new FileInfo(path).Length != release.packageBytes || !string.Equals(Hash(path), release.packageSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Установочный архив повреждён. Установка отменена.");
        }
        public static void ExtractPackage(string archive, string destination, long expectedBytes, Action<int> progress, CancellationToken cancellation)
        {
            if (expectedBytes < 1 || expectedBytes > MaxUnpackedBytes) throw new InvalidDataException("Неверный ожидаемый размер архива.");
            // The trailing separator stops a sibling folder such as "dest2" from passing the
            // prefix check for "dest".
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (Directory.Exists(destination)) throw new IOException("Папка распаковки уже существует.");
            Directory.CreateDirectory(destination);
            // The set is case-insensitive, as Windows paths are, so entries "a.txt" and "A.TXT"
            // count as duplicates.
            var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            using (var zip = ZipFile.OpenRead(archive))
            {
                if (zip.Entries.Count < 1 || zip.Entries.Count > 20000) throw new InvalidDataException("Неверное число файлов в архиве.");
                foreach (var entry in zip.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    // Directory entries are skipped; the second pass creates folders as files need
                    // them.
                    if (name.EndsWith("/", StringComparison.Ordinal)) continue;
                    // The high 16 bits of ExternalAttributes hold a Unix mode, and type 0xA000
                    // marks a symbolic link.
                    if (name.StartsWith("/", StringComparison.Ordinal) || name.IndexOf(':') >= 0 || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                        throw new InvalidDataException("Недопустимый путь или ссылка в архиве.");
                    foreach (string part in name.Split('/'))
                    {
                        // Reserved device names are matched before the first dot, so "con.txt" is
                        // tested as "con" and rejected.
                        if (string.IsNullOrEmpty(part) || part == "." || part == ".." ||
                            part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                            Regex.IsMatch(part.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase))
                            throw new InvalidDataException("Недопустимое имя файла в архиве.");
                    }
                    // GetFullPath collapses the path before the containment check against root.
                    string output = Path.GetFullPath(Path.Combine(destination, name.Replace('/', Path.DirectorySeparatorChar)));
                    if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !entries.Add(output)) throw new InvalidDataException("Повторный путь или выход за пределы папки установки.");
                    // Subtracting instead of adding avoids overflow; for example, with expected
                    // 100, total 60 and length 50, 60 > 50 throws.
                    if (entry.Length < 0 || total > expectedBytes - entry.Length) throw new InvalidDataException("Распакованные файлы превышают заявленный размер.");
                    total += entry.Length;
                }
                // The declared sizes must add up to exactly the manifest's unpacked size.
                if (total != expectedBytes || total > MaxUnpackedBytes) throw new InvalidDataException("Неверный размер распакованных файлов.");
                // Starting at -1 makes sure the first computed percentage is reported.
                long written = 0; int percent = -1;
                foreach (var entry in zip.Entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    string name = entry.FullName.Replace('\\', '/');
                    if (name.EndsWith("/", StringComparison.Ordinal)) continue;
                    // This pass trusts the paths the first pass checked, since it walks the same
                    // entry list.
                    string output = Path.Combine(destination, name.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using (var source = entry.Open())
                    using (var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[64 << 10];
                        long copied = 0;
                        for (int count; (count = source.Read(buffer, 0, buffer.Length)) != 0; )
                        {
                            cancellation.ThrowIfCancellationRequested();
                            copied += count;
                            // The stream may not run past the size the entry declares; a shorter
                            // stream is caught after the loop.
                            if (copied > entry.Length) throw new InvalidDataException("Размер файла в архиве не совпадает.");
                            target.Write(buffer, 0, count);
                            written += count;
                            // For example, with 150 of 200 bytes written the value is 75;
                            // reporting only on change means at most 101 calls.
                            int value = (int)((written * 100) / expectedBytes);
                            if (progress != null && value != percent) { percent = value; progress(value); }
                        }
                        if (copied != entry.Length) throw new InvalidDataException("Файл в архиве обрезан.");
                    }
                }
            }
        }
        public static void DeleteInstallStaging(string path, string parent)
        {
            string full = Path.GetFullPath(path);
            string name = Path.GetFileName(full);
            string location = Path.GetDirectoryName(full).TrimEnd(Path.DirectorySeparatorChar);
            // Deletion happens only when the folder sits directly in parent and is named
            // ".generals-install-" plus 32 lowercase hex characters.
            if (!string.Equals(location, Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(name, "^\\.generals-install-[a-f0-9]{32}$")) throw new IOException("Отказ от очистки неизвестной папки.");
            DeleteTree(full);
        }
        static void DeleteTree(string path)
        {
            // Each folder is checked for a reparse point before it is listed, so junctions and
            // directory links are not followed.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Неожиданная ссылка во временной папке.");
            foreach (string file in Directory.GetFiles(path)) File.Delete(file);
            foreach (string folder in Directory.GetDirectories(path)) DeleteTree(folder);
            Directory.Delete(path);
        }
        public static bool IsGameRunning()
        {
            // Any process whose name starts with "generalszh", case-insensitively, counts; each
            // Process object is disposed as the loop goes.
            foreach (Process process in Process.GetProcesses())
                using (process)
                    if (process.ProcessName.StartsWith("generalszh", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public static void Install(string root, string staged)
        {
            if (IsGameRunning()) throw new InvalidOperationException("Сначала закрой обе игры, включая Sandboxie.");
            ReplaceEngine(root, staged);
        }
        static void ReplaceEngine(string root, string staged)
        {
            string destination = Path.Combine(root, "generalszh.exe");
            string backup = Path.Combine(root, "generalszh.previous.exe");
            // File.Replace needs the staged file on the same volume as root; the previous
            // executable becomes generalszh.previous.exe, and metadata errors are ignored.
            if (File.Exists(destination)) File.Replace(staged, destination, backup, true);
            else File.Move(staged, destination);
        }
    }
}
