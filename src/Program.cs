/*
 * Guards a Relink install: it checks the files named in an embedded, RSA-signed manifest, restores
 * any that differ from a bundled gzip copy or an HTTPS download, then launches Relink.exe and
 * watches its folder until the client exits. Main sets Root first, which every path helper depends
 * on. It then runs a one-shot verification, defers to an updater lock, or takes a per-folder mutex
 * and shows a hidden form whose Shown event starts Run on a worker thread. Run calls QuickCheck
 * before launch, then calls Check about every twelve seconds. A FileSystemWatcher feeds Dirty, and
 * Check uses Dirty with the cached Stamps to pick which files to rehash; status text reaches the
 * form only through Show.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class RelinkGuard {
  /// <summary>
  /// Public key that ReadManifest uses to verify the manifest signature.
  /// </summary>
  const string PublicKey = "<RSAKeyValue><Modulus>2ZgXhnouWd0MyrJjGGceDdbX0ec67cWWy+cSXU/OICtJ970sE0mUmiuJkvud9TdEX7NZ1gaXJCZKp8CsTLeJ1jpr+jgRpOEfWPpEVwWxzk6hCGXMdWkRNIAhx9/yLZCIEabtTOdy3ebsu9RTpIQ2DU6vKu6RYH2VGGPLB2nI1Lz/1rpzeYIkRhMR2v26f2WHPRXHmYrn0pysIORku+fAzhg0Bh+YXrysD5h968oXiy5s9DNwZ7lhvDOpB2zD4AqjnNWIDpb1O7HQNldg1h2GiKqy5ejVs6icpH2L2g2k79oCvNfX88KEtwEQYmnMB7sjcVid7XAX4xEwlbIxga06jTwsAbpKNOFj1uCKONs1vT1xybLNcQROnHJQwLT5KwHyz7t6oLG6IjMF/wr6WRqEuzSwfgokR4XKed4/v+CmkKMkd0JSG5xnPextluAJjnoNfEen7hYPk/8FPDIX4JLyF1P+UWUS6QOcjNYeLN5V6nc877zaFxUj+iSXVe3ZruJR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  /// <summary>
  /// ReadManifest rejects any manifest whose version string is not exactly equal to this.
  /// </summary>
  const string Version = "1.1.2";
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 256 * 1024 };
  /// <summary>
  /// Maps a manifest path to "length:lastWriteTicks:creationTicks", recorded only after the file
  /// last hashed correct; an incremental Check skips a file whose stamp is unchanged.
  /// </summary>
  static readonly ConcurrentDictionary<string, string> Stamps = new ConcurrentDictionary<string, string>();
  /// <summary>
  /// Paths the watcher reported as changed; an entry forces a rehash in the next incremental Check,
  /// which removes it.
  /// </summary>
  static readonly ConcurrentDictionary<string, bool> Dirty = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
  static string Root;
  /// <summary>
  /// Client being watched, kept so the catch in Run can still stop it.
  /// </summary>
  static Process ActiveChild;
  static Form Window;
  static Label Status;
  static ProgressBar Progress;

  /// <summary>
  /// Shape shared by the update lock file and the marker file; the marker only ever gets schema and
  /// pid written.
  /// </summary>
  public sealed class UpdateLock { public int schema; public int pid; public string expiresAt; public string executable; public bool silentPatch; }
  /// <summary>
  /// path is relative to Root with '/' separators, sha256 is lowercase hex, bytes is the exact
  /// expected size, and url is optional.
  /// </summary>
  public sealed class Item { public string path, sha256, url; public long bytes; }
  public sealed class Manifest { public int schema; public string version; public Item[] files; }
  public sealed class Envelope { public string payload, signature; }

  /// <summary>
  /// Returns true, and Main then exits with 0 without launching, only when a silent-patch lock
  /// names Root\Relink.exe, expires within the next 11 minutes, and names a running pid. It also
  /// holds or creates a marker for that pid and finds the lock unchanged afterwards.
  /// </summary>
  static bool QueueQuietUpdateLaunch() {
    try {
      var lockPath = Path.Combine(Root, ".relink-update-lock.json");
      SafePath(lockPath);
      if (!File.Exists(lockPath) || new FileInfo(lockPath).Length > 4096) return false;
      var request = Json.Deserialize<UpdateLock>(File.ReadAllText(lockPath));
      DateTime expires;
      if (request == null || request.schema != 1 || !request.silentPatch || request.pid <= 0
          || !string.Equals(Path.GetFullPath(request.executable), Path.Combine(Root, "Relink.exe"), StringComparison.OrdinalIgnoreCase)
          || !DateTime.TryParse(request.expiresAt, out expires) || expires.ToUniversalTime() <= DateTime.UtcNow
          || expires.ToUniversalTime() > DateTime.UtcNow.AddMinutes(11)) return false;
      // GetProcessById throws ArgumentException for a pid that is not running, which the catch
      // turns into false.
      using (var updater = Process.GetProcessById(request.pid)) if (updater.HasExited) return false;
      var markerPath = Path.Combine(Root, ".relink-update-open.request");
      SafePath(markerPath);
      var owns = false;
      // A marker already holding the same pid counts as owned, so a repeated launch during one
      // update does not try to create it again.
      if (File.Exists(markerPath) && new FileInfo(markerPath).Length <= 4096) {
        var marker = Json.Deserialize<UpdateLock>(File.ReadAllText(markerPath));
        owns = marker != null && marker.schema == 1 && marker.pid == request.pid;
      }
      if (!owns) {
        // CreateNew throws IOException when a marker for another pid already exists, so that case
        // returns false.
        using (var marker = new FileStream(markerPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
          var bytes = Encoding.UTF8.GetBytes(Json.Serialize(new { schema = 1, pid = request.pid }));
          marker.Write(bytes, 0, bytes.Length);
          marker.Flush(true);
        }
      }
      // The lock is read again after the marker is written; if the updater removed it or changed
      // its pid meanwhile, the normal start continues.
      if (!File.Exists(lockPath)) return false;
      var current = Json.Deserialize<UpdateLock>(File.ReadAllText(lockPath));
      return current != null && current.schema == 1 && current.pid == request.pid && current.silentPatch;
    } catch (IOException) { return false; }
    catch (ArgumentException) { return false; }
    catch (Win32Exception) { return false; }
    catch (InvalidOperationException) { return false; }
  }

  /// <summary>
  /// Throws unless the path resolves strictly inside Root (Root itself fails, because a separator
  /// must follow it). It also throws if any existing component, walking up through every ancestor
  /// to the drive root, is a reparse point.
  /// </summary>
  static void SafePath(string path) {
    var full = Path.GetFullPath(path);
    if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("修复路径无效。");
    for (var part = full; part != null; part = Path.GetDirectoryName(part))
      if ((File.Exists(part) || Directory.Exists(part)) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0) throw new IOException("程序目录包含不支持的链接，请重新安装 Relink。");
  }
  static string Target(Item item) {
    // Manifest paths use '/', so they are converted to the platform separator before combining
    // with Root.
    var full = Path.GetFullPath(Path.Combine(Root, item.path.Replace('/', Path.DirectorySeparatorChar)));
    SafePath(full);
    return full;
  }
  /// <summary>
  /// Lowercase hex without dashes, the same form the manifest regex requires, so a plain string
  /// comparison works.
  /// </summary>
  static string Sha(Stream stream) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
  static bool Correct(Item item, string path) {
    SafePath(path);
    // The size check runs first so a file of the wrong length is rejected without hashing it.
    if (!File.Exists(path) || new FileInfo(path).Length != item.bytes) return false;
    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024)) return Sha(stream) == item.sha256;
  }
  /// <summary>
  /// Loads the "RelinkIntegrity" resource, verifies the SHA-256 RSA signature over the raw payload
  /// bytes before parsing anything from them, then validates every entry.
  /// </summary>
  static Manifest ReadManifest() {
    string source;
    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RelinkIntegrity")) {
      if (stream == null || stream.Length > 256 * 1024) throw new IOException("修复清单缺失。");
      using (var reader = new StreamReader(stream, Encoding.UTF8)) source = reader.ReadToEnd();
    }
    var envelope = Json.Deserialize<Envelope>(source);
    var payload = Convert.FromBase64String(envelope.payload);
    var signature = Convert.FromBase64String(envelope.signature);
    using (var rsa = new RSACryptoServiceProvider()) {
      // PersistKeyInCsp false keeps the imported key out of the persistent key container store.
      rsa.PersistKeyInCsp = false; rsa.FromXmlString(PublicKey);
      if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("修复清单签名无效，请使用官方安装包修复。");
    }
    var manifest = Json.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
    // Between 2 and 128 entries are accepted.
    if (manifest.schema != 1 || manifest.version != Version || manifest.files == null || manifest.files.Length < 2 || manifest.files.Length > 128) throw new IOException("修复清单版本不符。");
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var item in manifest.files) {
      // Directory segments allow only letters, digits, '_' and '-', and only the last segment may
      // contain dots. So "resources/app.asar" passes while "a/../b" fails; duplicates are caught
      // case-insensitively and sizes must be 1 to 400,000,000 bytes.
      if (item.path == null || !Regex.IsMatch(item.path, @"^(?:[A-Za-z0-9_-]+/)*[A-Za-z0-9_.-]+$") || item.path.Split('/').Any(part => part == "." || part == "..") || !names.Add(item.path) || !Regex.IsMatch(item.sha256 ?? "", "^[a-f0-9]{64}$") || item.bytes < 1 || item.bytes > 400000000L) throw new IOException("修复文件信息无效。");
      // Called only for its SafePath check; the result is discarded.
      Target(item);
      if (!string.IsNullOrEmpty(item.url)) {
        var url = new Uri(item.url);
        // A repair URL must be https, without credentials, query or fragment, and its path must
        // start with /relink/releases/repair-.
        if (url.Scheme != "https" || !string.IsNullOrEmpty(url.UserInfo) || !string.IsNullOrEmpty(url.Query) || !string.IsNullOrEmpty(url.Fragment) || !url.AbsolutePath.StartsWith("/relink/releases/repair-")) throw new IOException("修复下载地址无效。");
      }
    }
    if (!names.Contains("Relink.exe") || !names.Contains("resources/app.asar")) throw new IOException("修复清单缺少主程序。");
    return manifest;
  }
  /// <summary>
  /// With full true every file is hashed. Otherwise a file is rehashed when it is in Dirty, has no
  /// stamp, or its stamp differs; for example, a file marked by the watcher is rehashed even if its
  /// size and times match its stamp.
  /// </summary>
  static List<Item> Check(Manifest manifest, bool full) {
    var bad = new List<Item>();
    foreach (var item in manifest.files) {
      var path = Target(item);
      var stamp = "missing"; if (File.Exists(path)) { var info = new FileInfo(path); stamp = info.Length + ":" + info.LastWriteTimeUtc.Ticks + ":" + info.CreationTimeUtc.Ticks; }
      bool marked; string old;
      if (!full && !Dirty.TryRemove(item.path, out marked) && Stamps.TryGetValue(item.path, out old) && stamp == old) continue;
      bool ok = Correct(item, path);
      // A failing file loses its stamp, so the next incremental pass hashes it again.
      if (!ok) { Stamps.TryRemove(item.path, out old); bad.Add(item); } else Stamps[item.path] = stamp;
    }
    return bad;
  }
  /// <summary>
  /// Faster pre-launch check: only resources/app.asar is hashed and the rest are compared by size.
  /// Stamps and Dirty are left untouched.
  /// </summary>
  static List<Item> QuickCheck(Manifest manifest) {
    var bad = new List<Item>();
    foreach (var item in manifest.files) {
      var path = Target(item);
      bool ok = item.path == "resources/app.asar" ? Correct(item, path) : File.Exists(path) && new FileInfo(path).Length == item.bytes;
      if (!ok) bad.Add(item);
    }
    return bad;
  }
  /// <summary>
  /// Windows gives a new process the BelowNormal class of a BelowNormal parent, so the guard
  /// switches to Normal just for the start and drops back in finally.
  /// </summary>
  static Process StartClient(ProcessStartInfo start) {
    // 修复只是后台工作，绝不能让检查与 Relink 抢占 CPU 资源。
    var current = Process.GetCurrentProcess();
    try { current.PriorityClass = ProcessPriorityClass.Normal; } catch {}
    try { return Process.Start(start); }
    finally { try { current.PriorityClass = ProcessPriorityClass.BelowNormal; } catch {} }
  }
  /// <summary>
  /// Does nothing when no window exists, as in --verify-only. Invoke blocks the worker until the
  /// label is set, and the first message makes the hidden window visible.
  /// </summary>
  static void Show(string message) {
    if (Window == null) return;
    Window.Invoke(new Action(delegate { Status.Text = message; if (!Window.Visible) { Window.ShowInTaskbar = true; Window.Show();} }));
  }
  /// <summary>
  /// Prefers resources/recovery/&lt;sha256&gt;.gz and otherwise downloads item.url. It decompresses
  /// into a temp file beside the target, verifies it, then swaps it in; the finally deletes any
  /// leftover temp.
  /// </summary>
  static void Restore(Item item) {
    var target = Target(item);
    var source = Path.Combine(Root, "resources", "recovery", item.sha256 + ".gz");
    SafePath(source);
    Directory.CreateDirectory(Path.GetDirectoryName(target)); SafePath(target);
    // The temp file sits in the target's folder so File.Replace and File.Move stay on one volume.
    var temp = target + ".relink-repair-" + Guid.NewGuid().ToString("N");
    try {
      Stream input; WebResponse response = null;
      if (File.Exists(source)) input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
      else {
        if (string.IsNullOrEmpty(item.url)) throw new IOException("修复资源缺失，请重新运行官方安装包。");
        Show("正在下载修复文件…");
        // The response is kept compressed because the body itself is the gzip stream decompressed
        // below; redirects are refused.
        var request = (HttpWebRequest)WebRequest.Create(item.url); request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.AutomaticDecompression = DecompressionMethods.None;
        response = request.GetResponse();
        // An unknown length (-1) passes here; the decompressed size is still capped in the loop.
        if (((HttpWebResponse)response).StatusCode != HttpStatusCode.OK || response.ContentLength > 400000000L) { response.Close(); throw new IOException("修复下载未完成。"); }
        input = response.GetResponseStream();
      }
      try {
        using (input) using (var gzip = new GZipStream(input, CompressionMode.Decompress)) using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          var buffer = new byte[64 * 1024]; long written = 0; int read;
          // With bytes 1000, chunks of 640 and then 400 reach 1040, which throws before the second
          // chunk is written; a short output fails later in Correct.
          while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0) { written += read; if (written > item.bytes) throw new IOException("修复文件大小不符。"); output.Write(buffer, 0, read); }
          output.Flush(true);
        }
      } finally { if (response != null) response.Close(); }
      if (!Correct(item, temp)) throw new IOException("修复文件校验失败，已停止安装。");
      Show("正在修复 Relink…");
      SafePath(target);
      if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  /// <summary>
  /// Restores in order; the first failure propagates to Run's catch and the remaining items are not
  /// tried.
  /// </summary>
  static void Repair(IEnumerable<Item> items) { foreach (var item in items) Restore(item); }
  static void Stop(Process process) {
    if (process.HasExited) return;
    // /T /F force-kills the whole process tree; each wait is capped at ten seconds.
    using (var kill = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"), "/PID " + process.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })) kill.WaitForExit(10000);
    if (!process.WaitForExit(10000)) throw new IOException("无法结束受损客户端，请关闭后重试。");
  }
  static async Task Run() {
    try {
      var manifest = ReadManifest();
      // 启动优先于全量校验：先快速核对文件大小与主程序资源，通过后立即放行。
      var bad = QuickCheck(manifest);
      // Any exception from repair goes to the catch, so the client is not launched.
      if (bad.Count > 0) { Show("检测到程序文件异常，正在修复…"); Repair(bad); }
      Window.Invoke(new Action(delegate { Window.Hide(); }));
      var start = new ProcessStartInfo(Path.Combine(Root, "Relink.exe"), "--relink-protected-start");
      start.UseShellExecute = false; start.WorkingDirectory = Root;
      // Removing these variables keeps the Electron executable from starting as a plain Node
      // runtime or with injected Node options.
      start.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE"); start.EnvironmentVariables.Remove("NODE_OPTIONS");
      // No using block here: a disposed Process could not be stopped by the catch below.
      var process = StartClient(start);
      {
        ActiveChild = process;
        using (var watcher = new FileSystemWatcher(Root)) {
          // The first loop pass skips the wait and does a full hash.
          bool initial = true;
          watcher.IncludeSubdirectories = true;
          watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
          // Watcher paths are converted to the manifest's '/' form before this case-insensitive
          // lookup.
          var protectedPaths = new HashSet<string>(manifest.files.Select(item => item.path), StringComparer.OrdinalIgnoreCase);
          Action<string> changedPath = delegate(string full) {
            if (full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
              var relative = full.Substring(Root.Length + 1).Replace('\\', '/');
              if (protectedPaths.Contains(relative)) Dirty[relative] = true;
            }
          };
          FileSystemEventHandler changed = delegate(object s, FileSystemEventArgs e) { changedPath(e.FullPath); };
          watcher.Changed += changed; watcher.Deleted += changed; watcher.Created += changed;
          // A rename marks both the new and the old name.
          watcher.Renamed += delegate(object s, RenamedEventArgs e) { changed(s, e); changedPath(e.OldFullPath); };
          // After a watcher error, events may have been lost, so clearing Stamps makes the next
          // incremental pass rehash every file.
          watcher.Error += delegate { Stamps.Clear(); };
          watcher.EnableRaisingEvents = true;
          var exited = new TaskCompletionSource<bool>();
          process.EnableRaisingEvents = true;
          process.Exited += delegate { exited.TrySetResult(true); };
          // Exited can fire before the handler is attached; this check covers a client that
          // already ended.
          if (process.HasExited) exited.TrySetResult(true);
          while (!process.HasExited) {
            if (!initial) {
              // Waits up to 12 seconds but wakes at once when the client exits.
              var ended = await Task.WhenAny(exited.Task, Task.Delay(12000));
              if (ended == exited.Task) break;
            }
            if (process.HasExited) break;
            bad = Check(manifest, initial); initial = false;
            // A file that failed has no stamp, so this incremental pass rehashes it; only files
            // still bad after 750 ms stop the client.
            if (bad.Count > 0) { await Task.Delay(750); if (process.HasExited) break; bad = Check(manifest, false); }
            if (bad.Count > 0) {
              Stop(process); Show("程序文件发生变化，客户端已退出。正在修复…"); Repair(bad);
              Show("修复完成，请重新打开 Relink。");
              // The button is found by the Name set in Main.
              Window.Invoke(new Action(delegate { Progress.Visible = false; Window.Controls["close"].Text = "完成"; }));
              // Returning leaves the window open with the final message until the user closes it.
              return;
            }
          }
        }
        // Cleared after a normal exit so the catch has nothing to stop.
        ActiveChild = null;
      }
      // Closing the form ends Application.Run and so Main.
      Window.BeginInvoke(new Action(delegate { Window.Close(); }));
    } catch (Exception) {
      try { if (ActiveChild != null && !ActiveChild.HasExited) Stop(ActiveChild); } catch {}
      Show("自动修复暂未完成。请检查网络和目录权限，或重新运行官方安装包。");
      Window.Invoke(new Action(delegate { Progress.Visible = false; Window.Controls["close"].Text = "关闭"; }));
    }
  }
  [STAThread]
  static int Main(string[] args) {
    Root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    // Exit code 0 means every file matched by full hash, 12 means some differ, and 13 means the
    // manifest or the check failed.
    if (args.Length == 1 && args[0] == "--verify-only") {
      try { return Check(ReadManifest(), true).Count == 0 ? 0 : 12; }
      catch { return 13; }
    }
    // Limits repair downloads to TLS 1.2.
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    if (QueueQuietUpdateLaunch()) return 0;
    try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch {}
    // Hashing the lowercased Root gives one mutex name per install folder within the Local
    // namespace.
    string mark; using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(Root.ToLowerInvariant()))) mark = Sha(stream);
    bool createdNew;
    using (var mutex = new System.Threading.Mutex(true, @"Local\RelinkGuard-" + mark, out createdNew)) {
      // A second guard for the same folder shows no window; it launches the client only when
      // QuickCheck finds nothing, and exits 0 either way.
      if (!createdNew) {
        try {
          if (QuickCheck(ReadManifest()).Count == 0) {
            StartClient(new ProcessStartInfo(Path.Combine(Root, "Relink.exe"), "--relink-protected-start") { UseShellExecute = false });
          }
        } catch {}
        return 0;
      }
      Application.EnableVisualStyles();
      // Opacity 0 and no taskbar entry keep Application.Run's first show from flashing; Shown
      // hides the form and restores opacity so Show can reveal it later.
      Window = new Form {
        Text = "Relink · 程序修复", Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), Size = new Size(480, 220),
        StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false,
        BackColor = Color.FromArgb(25, 32, 30), ForeColor = Color.FromArgb(232, 238, 225), Font = new Font("Microsoft YaHei UI", 10),
        ShowInTaskbar = false, Opacity = 0
      };
      Status = new Label { Left = 28, Top = 28, Width = 414, Height = 64, Text = "正在检查 Relink…" };
      Progress = new ProgressBar { Left = 28, Top = 108, Width = 414, Height = 5, Style = ProgressBarStyle.Marquee };
      var close = new Button { Name = "close", Left = 350, Top = 136, Width = 92, Text = "退出", FlatStyle = FlatStyle.Flat };
      // Exit ends the message loop without waiting for Run.
      close.Click += delegate { Application.Exit(); };
      Window.Controls.AddRange(new Control[] { Status, Progress, close });
      Window.Shown += delegate { Window.Hide(); Window.Opacity = 1; Task.Run(Run); };
      Application.Run(Window);
    }
    return Environment.ExitCode;
  }
}
