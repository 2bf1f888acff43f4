/*
 * Windows Forms window that installs, updates, rolls back and starts a game client kept in a
 * chosen folder. Install and update create a CancellationTokenSource and raise the busy state
 * through SetBusy, and their finally blocks dispose the source and clear the busy state, so Cancel
 * and the close guard only matter while one of them runs. Both fetch a signed release description,
 * check it with the Updates helpers and require the files it names to come from the same host and
 * port. SaveSettings copies the text boxes and check boxes to a JSON file under local application
 * data, and most operations call it before touching the game folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace GeneralsLauncher {
sealed class LauncherForm : Form {
    readonly TextBox installPath;
    readonly Button browse;
    readonly TextBox endpoint;
    readonly TextBox updateUrl;
    readonly CheckBox online;
    readonly CheckBox windowed;
    readonly Label status;
    readonly Button play;
    readonly Button update;
    readonly Button rollback;
    readonly ProgressBar progress;
    readonly Button cancel;
    /// <summary>
    /// Created at the start of an install or update and disposed and set back to null in its
    /// finally block, so it is null whenever no long operation runs and the Cancel handler has to
    /// check for that.
    /// </summary>
    CancellationTokenSource cancellation;
    /// <summary>
    /// Set only through SetBusy; while true, FormClosing refuses to close the window so a
    /// half-finished install or update is not abandoned.
    /// </summary>
    bool busy;
    /// <summary>
    /// Always the current text of the read-only path box, so every path below follows the last
    /// folder chosen, loaded or installed.
    /// </summary>
    string root { get { return installPath.Text; } }
    string SettingsFile {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GeneralsLauncher","launcher-settings.json"); }
    }
    /// <summary>
    /// Only two files are checked here; LaunchGame and InstallGame check a longer list before they
    /// use the folder.
    /// </summary>
    bool IsInstalled {
        get { return File.Exists(Path.Combine(root,"generalszh.exe")) && File.Exists(Path.Combine(root,"MapsZH.big")); }
    }
    public LauncherForm() {
        Text="Generals Zero Hour — лаунчер"; ClientSize=new Size(600,570); FormBorderStyle=FormBorderStyle.FixedSingle;
        MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",10F); BackColor=Color.FromArgb(24,30,38); ForeColor=Color.FromArgb(235,240,245);
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AddLabel("GENERALS  /  ZERO HOUR",26,24,540,35,19); AddLabel("Запуск и обновление клиента Windows",28,66,530,25,10);
        AddLabel("Папка игры",28,105,540,23,10); installPath=new TextBox{ReadOnly=true}; installPath.SetBounds(28,132,426,29); Controls.Add(installPath);
        browse=new Button(); ButtonStyle(browse,"Выбрать…",465,130,107,Color.FromArgb(50,66,84)); browse.Height=32;
        online=new CheckBox(); online.Text="Подключать Online"; online.SetBounds(28,181,250,28);
        windowed=new CheckBox(); windowed.Text="В окне"; windowed.SetBounds(390,181,160,28);
        Controls.Add(online); Controls.Add(windowed);
        AddLabel("Адрес Online-сервера",28,221,540,23,10); endpoint=new TextBox(); endpoint.SetBounds(28,248,544,29); Controls.Add(endpoint);
        AddLabel("Адрес загрузки и обновлений (HTTPS)",28,287,540,23,10); updateUrl=new TextBox(); updateUrl.SetBounds(28,314,544,29); Controls.Add(updateUrl);
        play=new Button(); update=new Button(); rollback=new Button(); cancel=new Button();
        ButtonStyle(play,"Играть",28,364,170,Color.FromArgb(48,116,79));
        ButtonStyle(update,"Проверить обновления",209,364,208,Color.FromArgb(50,66,84));
        ButtonStyle(rollback,"Откатить",428,364,144,Color.FromArgb(50,66,84));
        progress=new ProgressBar(); progress.SetBounds(28,423,544,9); Controls.Add(progress);
        ButtonStyle(cancel,"Отменить",428,444,144,Color.FromArgb(50,66,84)); cancel.Height=32; cancel.Enabled=false;
        status=new Label(); status.SetBounds(28,490,544,65); Controls.Add(status);
        // One button serves both roles: with the two marker files present it launches the game
        // synchronously, otherwise it starts the asynchronous install, whose errors go to the
        // status line instead of a message box.
        play.Click += async delegate { if (IsInstalled) RunGuarded(LaunchGame); else await InstallGame(); };
        update.Click += async delegate { await UpdateGame(); };
        rollback.Click += delegate { RunGuarded(Rollback); };
        cancel.Click += delegate { if (cancellation!=null) cancellation.Cancel(); };
        browse.Click += delegate { RunGuarded(ChooseDirectory); };
        // Closing is blocked while busy, and also when saving the settings fails, so typed values
        // are not silently lost.
        FormClosing += delegate(object sender, FormClosingEventArgs args) {
            if (busy) { args.Cancel=true; status.Text="Дождись завершения обновления."; return; }
            try { SaveSettings(); } catch(Exception e) { MessageBox.Show(e.Message,Text); args.Cancel=true; }
        };
        try {
            var legacy=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"launcher-settings.json");
            // The file under local application data wins; the one next to the launcher executable
            // is read only when that file is missing.
            var file=File.Exists(SettingsFile)?SettingsFile:legacy;
            var settings=File.Exists(file)?Updates.Json.Deserialize<Settings>(File.ReadAllText(file)):new Settings();
            // Fallback order: the saved directory, then the launcher's own folder if it already
            // holds MapsZH.big (trailing backslash removed to match other stored paths), then a
            // fresh folder under local application data.
            installPath.Text=!string.IsNullOrEmpty(settings.installDirectory)?settings.installDirectory:
                File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"MapsZH.big"))?AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'):
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GeneralsZeroHour");
            endpoint.Text=settings.onlineEndpoint??""; updateUrl.Text=settings.updateUrl??""; online.Checked=settings.online; windowed.Checked=settings.windowed;
            status.Text=IsInstalled?"Готов к запуску. Обновления сохранят игровые ресурсы и настройки.":"Выбери папку и нажми «Установить». Для скачивания нужен Tailscale.";
            // Sets the Play or Install caption and enables Update and Rollback only when a game is
            // found.
            SetBusy(false);
        } catch(Exception e) { status.Text="Не удалось прочитать настройки: "+e.Message; }
    }
    void AddLabel(string text,int x,int y,int width,int height,int size) {
        var l=new Label{Text=text,Font=new Font("Segoe UI",size)}; l.SetBounds(x,y,width,height); Controls.Add(l);
    }
    void ButtonStyle(Button button,string text,int x,int y,int width,Color color) {
        button.Text=text; button.SetBounds(x,y,width,44); button.BackColor=color; button.ForeColor=ForeColor; button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderSize=0; Controls.Add(button);
    }
    /// <summary>
    /// Used for the synchronous actions, so an exception is shown both in the status line and in a
    /// warning box instead of escaping the click handler.
    /// </summary>
    void RunGuarded(Action action) { try { action(); } catch(Exception e) { status.Text=e.Message; MessageBox.Show(this,e.Message,"Generals",MessageBoxButtons.OK,MessageBoxIcon.Warning); } }
    void SaveSettings() {
        var settings=new Settings(); settings.updateUrl=updateUrl.Text.Trim(); settings.onlineEndpoint=endpoint.Text.Trim(); settings.installDirectory=root; settings.online=online.Checked; settings.windowed=windowed.Checked;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        // Writing to a temporary file first and then replacing or moving it means an interrupted
        // write leaves the previous settings file whole; the encoding is UTF-8 without a byte
        // order mark.
        var temporary=SettingsFile+".tmp"; File.WriteAllText(temporary,Updates.Json.Serialize(settings),new System.Text.UTF8Encoding(false));
        if (File.Exists(SettingsFile)) File.Replace(temporary,SettingsFile,null); else File.Move(temporary,SettingsFile);
    }
    void ChooseDirectory() {
        using(var dialog=new FolderBrowserDialog{Description="Выбери пустую папку для установки или папку уже установленной игры.",ShowNewFolderButton=true,SelectedPath=root})
            if (dialog.ShowDialog(this)==DialogResult.OK) { installPath.Text=dialog.SelectedPath; SaveSettings(); SetBusy(false); status.Text=IsInstalled?"Игра найдена. Можно запускать.":"Папка выбрана. Нажми «Установить»."; }
    }
    /// <summary>
    /// Downloads the release description and its signature file (the description URL plus ".sig")
    /// into the given directory, verifies them through Updates.VerifyManifest and only then trusts
    /// the engine and package URLs it contains.
    /// </summary>
    async Task<Release> FetchRelease(HttpClient client,string directory) {
        var url=Updates.SecureUrl(updateUrl.Text.Trim()); var release=Path.Combine(directory,"release.json"); var signature=Path.Combine(directory,"release.json.sig");
        await Updates.Download(client,url,release,65536,null,cancellation.Token);
        await Updates.Download(client,new Uri(url.AbsoluteUri+".sig"),signature,1024,null,cancellation.Token);
        var result=Updates.VerifyManifest(File.ReadAllBytes(release),File.ReadAllBytes(signature));
        // Authority compares host and port, so a signed description cannot point the download at
        // another server; the package URL is only checked when present.
        if (Updates.SecureUrl(result.engineUrl).Authority!=url.Authority || (!string.IsNullOrEmpty(result.packageUrl) && Updates.SecureUrl(result.packageUrl).Authority!=url.Authority)) throw new InvalidDataException("Файлы должны находиться на том же сервере, что и описание обновления.");
        return result;
    }
    async Task InstallGame() {
        string staging=null, parent=null;
        try {
            // Normalised to a full path without a trailing backslash so the parent computed next
            // is the folder that will hold the staging directory.
            var destination=Path.GetFullPath(root).TrimEnd('\\');
            parent=Path.GetDirectoryName(destination);
            // A path without a parent and network paths starting with two backslashes are refused,
            // because staging is built beside the destination and moved into place with
            // Directory.Move, which needs both on the same volume.
            if (string.IsNullOrEmpty(parent) || destination.StartsWith(@"\\",StringComparison.Ordinal)) throw new IOException("Выбери отдельную папку на локальном диске.");
            if (File.Exists(destination) || Directory.Exists(destination) && Directory.GetFileSystemEntries(destination).Length!=0) throw new IOException("Для новой установки нужна пустая папка. Существующие файлы не будут перезаписаны.");
            // The URL is validated before the busy state is entered, so a malformed address fails
            // without creating folders or disabling the window.
            var url=Updates.SecureUrl(updateUrl.Text.Trim()); cancellation=new CancellationTokenSource(); SetBusy(true); SaveSettings(); Directory.CreateDirectory(parent);
            // A random hidden-style name in the parent folder keeps parallel or leftover staging
            // folders from colliding and keeps the final move a rename on one volume.
            staging=Path.Combine(parent,".generals-install-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            status.Text="Проверка установочного пакета…";
            using(var handler=new HttpClientHandler{AllowAutoRedirect=false}) using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(30)}) {
                var release=await FetchRelease(client,staging);
                if (string.IsNullOrEmpty(release.packageUrl)) throw new InvalidDataException("На сервере пока нет полного установочного пакета.");
                // Room for the archive, the unpacked files and a 256 MiB margin. Example: a 2 GiB
                // package unpacking to 3 GiB needs 5.25 GiB, shown as 6 GB after Math.Ceiling.
                long requiredFree=release.packageBytes+release.unpackedBytes+268435456;
                if (new DriveInfo(Path.GetPathRoot(destination)).AvailableFreeSpace<requiredFree)
                    throw new IOException("Недостаточно места. Для установки нужно примерно "+Math.Ceiling(requiredFree/1024.0/1024/1024)+" ГБ свободного места.");
                var archive=Path.Combine(staging,"client.zip");
                // Progress is integer percent of the expected size: 512 MiB received of 2048 MiB
                // gives 51200/2048 = 25; Math.Min keeps the bar at 100 if more arrives.
                await Updates.Download(client,Updates.SecureUrl(release.packageUrl),archive,release.packageBytes,received => { progress.Value=(int)Math.Min(100,received*100/release.packageBytes); status.Text=string.Format("Скачивание: {0:N0} / {1:N0} МБ ({2}%)",received/1048576.0,release.packageBytes/1048576.0,progress.Value); },cancellation.Token);
                // Package verification runs on the thread pool to keep the window responsive; it
                // takes no token, so cancellation is checked right after it returns.
                status.Text="Проверка загруженного архива…"; await Task.Run(() => Updates.VerifyPackage(archive,release)); cancellation.Token.ThrowIfCancellationRequested();
                var payload=Path.Combine(staging,"payload"); Action<int> extractionProgress=p => { progress.Value=p; status.Text="Распаковка: "+p+"%"; };
                // Reports from the background extraction run on the UI thread and are waited for,
                // so none arrives after the extraction has ended and overwrites the final status.
                await Task.Run(() => Updates.ExtractPackage(archive,payload,release.unpackedBytes,percent => Invoke(extractionProgress,percent),cancellation.Token),cancellation.Token);
                // The extracted payload must contain every file LaunchGame later requires,
                // otherwise the install stops before anything reaches the destination.
                foreach (var required in new[]{"generalszh.exe","MapsZH.big","TexturesZH.big","INIZH.big","ZH_Generals/INI.big"})
                    if (!File.Exists(Path.Combine(payload,required))) throw new InvalidDataException("В установочном пакете отсутствует "+required);
                Updates.VerifyEngine(Path.Combine(payload,"generalszh.exe"),release);
                // The running launcher is copied into the new folder so the desktop shortcut,
                // which targets this copy, keeps working after install.
                File.Copy(Application.ExecutablePath,Path.Combine(payload,"Generals Launcher.exe"),true);
                Directory.CreateDirectory(Path.Combine(payload,"UserData"));
                // Last cancellation point: after this the empty destination is removed and the
                // payload renamed into place, so a cancel cannot leave a partly moved game.
                cancellation.Token.ThrowIfCancellationRequested();
                // Directory.Move fails when the target exists, and the earlier check allowed only
                // an empty folder here.
                if (Directory.Exists(destination)) Directory.Delete(destination);
                Directory.Move(payload,destination);
                installPath.Text=destination; SaveSettings(); status.Text="Игра установлена. Нажми «Играть».";
                // A shortcut failure still leaves a working install, so it only changes the status
                // text.
                try { CreateShortcut(); } catch(Exception e) { status.Text="Игра установлена, но ярлык не создан: "+e.Message; }
            }
        } catch(OperationCanceledException) { status.Text="Установка отменена. Можно начать заново."; }
        catch(Exception e) { status.Text="Установка не завершена: "+e.Message; }
        finally {
            // Cleanup failures are appended to the status rather than thrown, so they cannot hide
            // the message set by the try or catch blocks.
            if (staging!=null && Directory.Exists(staging)) { try { Updates.DeleteInstallStaging(staging,parent); } catch(IOException) { status.Text+=" Временные файлы остались рядом с папкой игры."; } catch(UnauthorizedAccessException) { status.Text+=" Не удалось очистить временные файлы."; } }
            if (cancellation!=null) { cancellation.Dispose(); cancellation=null; }
            SetBusy(false);
        }
    }
    void CreateShortcut() {
        // Late-bound COM through dynamic; both COM objects are released in the finally block
        // below.
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        var shortcut=shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Generals Launcher.lnk"));
        // IconLocation with ",0" takes the first icon embedded in the launcher copy.
        try { shortcut.TargetPath=Path.Combine(root,"Generals Launcher.exe"); shortcut.WorkingDirectory=root; shortcut.IconLocation=shortcut.TargetPath+",0"; shortcut.Save(); }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }
    void LaunchGame() {
        // Only one running game is allowed from the launcher.
        if (Updates.IsGameRunning()) throw new InvalidOperationException("Игра уже открыта. Для двух тестовых клиентов используй отдельный батник.");
        foreach (var required in new[]{"generalszh.exe","MapsZH.big","TexturesZH.big","INIZH.big","ZH_Generals/INI.big"})
            if (!File.Exists(Path.Combine(root,required))) throw new FileNotFoundException("Лаунчер должен находиться в собранной папке игры. Не найден: "+required);
        var address=endpoint.Text.Trim();
        if (online.Checked && !System.Text.RegularExpressions.Regex.IsMatch(address,@"^(tls://[A-Za-z0-9][A-Za-z0-9.-]*:[0-9]{1,5}|127\.0\.0\.1:[0-9]{1,5})$")) throw new InvalidDataException("Для Online укажи tls://имя-сервера:порт. Локальный тест: 127.0.0.1:29900.");
        SaveSettings();
        var userData=Path.Combine(root,"UserData"); Directory.CreateDirectory(userData);
        var info=new ProcessStartInfo(Path.Combine(root,"generalszh.exe"));
        // Example with both boxes ticked: "-win -nologo -onlineServer " followed by the endpoint
        // text; with neither, just "-nologo".
        info.UseShellExecute=false; info.WorkingDirectory=root; info.Arguments=(windowed.Checked?"-win ":"")+"-nologo"+(online.Checked?" -onlineServer "+address:"");
        // These variables only reach the child process because UseShellExecute is false; they
        // point the game at this folder, its ZH_Generals subfolder and the UserData folder created
        // above.
        info.EnvironmentVariables["GENERALSZH_USER_DATA"]=userData; info.EnvironmentVariables["CNC_GENERALS_ZH_PATH"]=root; info.EnvironmentVariables["CNC_GENERALS_PATH"]=Path.Combine(root,"ZH_Generals"); info.EnvironmentVariables["CNC_ZH_LANGUAGE"]="english"; info.EnvironmentVariables["CNC_GENERALS_LANGUAGE"]="english";
        // The Process object is disposed at once; the launcher does not wait for the game to exit.
        using(Process.Start(info)){}
        status.Text="Игра запущена.";
    }
    void Rollback() {
        var previous=Path.Combine(root,"generalszh.previous.exe");
        if (!File.Exists(previous)) throw new InvalidOperationException("Предыдущая версия появится после первого обновления.");
        if (Updates.IsGameRunning()) throw new InvalidOperationException("Перед откатом закрой игру.");
        if (MessageBox.Show(this,"Вернуть предыдущую версию игры?",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
        // The saved previous executable is copied and the copy handed to Updates.Install, so the
        // previous file stays in place; the copy is deleted in finally if it still exists.
        var temporary=Path.Combine(root,"rollback-"+Guid.NewGuid().ToString("N")+".tmp");
        try { File.Copy(previous,temporary); Updates.Install(root,temporary); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        status.Text="Предыдущая версия восстановлена.";
    }
    async Task UpdateGame() {
        string staging=null;
        try {
            var url=Updates.SecureUrl(updateUrl.Text.Trim()); SaveSettings(); cancellation=new CancellationTokenSource(); SetBusy(true);
            status.Text="Проверка подписанного описания обновления…";
            // Staging lives inside the game folder, and the finally block deletes only its
            // top-level files before removing it.
            staging=Path.Combine(root,".update-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            using(var handler=new HttpClientHandler{AllowAutoRedirect=false}) using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(30)}) {
                var release=Path.Combine(staging,"release.json"); var signature=Path.Combine(staging,"release.sig");
                await Updates.Download(client,url,release,65536,null,cancellation.Token);
                await Updates.Download(client,new Uri(url.AbsoluteUri+".sig"),signature,1024,null,cancellation.Token);
                var info=Updates.VerifyManifest(File.ReadAllBytes(release),File.ReadAllBytes(signature));
                var engineUrl=Updates.SecureUrl(info.engineUrl); if (engineUrl.Authority!=url.Authority) throw new InvalidDataException("Файл обновления должен находиться на том же сервере.");
                var install=Path.Combine(root,"generalszh.exe");
                // A matching SHA-256 of the installed executable means no download; the comparison
                // ignores letter case of the hex text.
                if (File.Exists(install) && string.Equals(Updates.Hash(install),info.sha256,StringComparison.OrdinalIgnoreCase)) { status.Text="Установлена актуальная версия: "+info.version; return; }
                // The running-game check comes only after an update is known to exist, so checking
                // while playing still reports that the version is current.
                if (Updates.IsGameRunning()) throw new InvalidOperationException("Обновление найдено. Закрой игру и повтори проверку.");
                if (MessageBox.Show(this,"Установить версию "+info.version+"?\nПредыдущая версия сохранится для отката.",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes) { status.Text="Обновление отложено."; return; }
                var download=Path.Combine(staging,"engine.download");
                await Updates.Download(client,engineUrl,download,info.bytes,received => { progress.Value=(int)Math.Min(100,received*100/info.bytes); status.Text="Загрузка "+info.version+": "+progress.Value+"%"; },cancellation.Token);
                // The downloaded file is verified against the signed description before
                // Updates.Install receives it.
                Updates.VerifyEngine(download,info); Updates.Install(root,download);
                status.Text="Установлена версия "+info.version+". Можно играть.";
            }
        } catch(OperationCanceledException) { status.Text="Обновление отменено. Установленная игра не изменена."; }
        catch(Exception e) { status.Text="Обновление не завершено: "+e.Message; }
        finally { if (staging!=null && Directory.Exists(staging)) { try { foreach (var file in Directory.GetFiles(staging)) File.Delete(file); Directory.Delete(staging); } catch(IOException) { status.Text+=" Временные файлы остались в папке игры."; } catch(UnauthorizedAccessException) { status.Text+=" Не удалось удалить временные файлы."; } } if (cancellation!=null) { cancellation.Dispose(); cancellation=null; } SetBusy(false); }
    }
    /// <summary>
    /// Inputs are locked while busy; Update and Rollback also need an installed game, and the
    /// progress bar is reset only when an operation starts.
    /// </summary>
    void SetBusy(bool value) { busy=value; play.Enabled=browse.Enabled=endpoint.Enabled=updateUrl.Enabled=online.Enabled=windowed.Enabled=!value; update.Enabled=rollback.Enabled=!value && IsInstalled; cancel.Enabled=value; play.Text=IsInstalled?"Играть":"Установить"; if (value) progress.Value=0; }
}
}
