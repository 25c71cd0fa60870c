using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// Each test runs the packed guard as a user would, as a process on a fresh copy of out/.
public sealed class GuardTests : IDisposable {
  /// <summary>
  /// Four levels above the test binary folder; out/ and stubs/ are found from here.
  /// </summary>
  static readonly string Project = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
  /// <summary>
  /// xUnit makes a new instance for each test, so each test gets its own folder.
  /// </summary>
  readonly string Folder = Path.Combine(Path.GetTempPath(), "relink-" + Guid.NewGuid().ToString("N"));
  /// <summary>
  /// Holds the last process returned by Start, so Dispose can kill it if it is still running.
  /// </summary>
  Process guard;

  /// <summary>
  /// Folder does not exist yet, so cp -a creates it as the copy of out/.
  /// </summary>
  public GuardTests() { Run("cp", "-a", Path.Combine(Project, "out"), Folder); }
  public void Dispose() {
    // Every pid in the log is killed with SIGKILL before the folder is deleted; kill on an ended
    // pid only fails.
    foreach (var pid in ClientPids()) Run("kill", "-9", pid.ToString());
    if (guard != null && !guard.HasExited) guard.Kill();
    Directory.Delete(Folder, true);
  }

  /// <summary>
  /// Wraps each argument in double quotes and waits for exit; the exit code is ignored.
  /// </summary>
  static void Run(string file, params string[] args) {
    using (var process = Process.Start(new ProcessStartInfo(file, string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false })) process.WaitForExit();
  }
  Process Start(params string[] args) {
    // The guard runs from the temp folder, so a log that appears in Folder shows the client was
    // given the install folder as its working folder.
    var start = new ProcessStartInfo("mono", "\"" + F("RelinkGuard.exe") + "\" " + string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
    start.EnvironmentVariables["PATH"] = Path.Combine(Project, "stubs") + ":" + start.EnvironmentVariables["PATH"];
    return guard = Process.Start(start);
  }
  string F(string path) { return Path.Combine(Folder, path); }
  /// <summary>
  /// An empty result means no client has started yet.
  /// </summary>
  string[] Log() { return File.Exists(F("relink-stand-in.log")) ? File.ReadAllLines(F("relink-stand-in.log")) : new string[0]; }
  int[] ClientPids() { return Log().Select(line => int.Parse(line.Split(' ')[0])).ToArray(); }
  static bool WaitFor(Func<bool> condition, int seconds = 30) {
    // Polls every 200 ms until the deadline, then checks once more.
    for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(200)) if (condition()) return true;
    return condition();
  }
  /// <summary>
  /// An IOException, such as the file being missing, counts as not holding the bytes.
  /// </summary>
  bool Holds(string path, byte[] bytes) { try { return File.ReadAllBytes(F(path)).SequenceEqual(bytes); } catch (IOException) { return false; } }
  string Recovery(string path) {
    // The name is the lowercase hex SHA-256 of the file's current bytes plus .gz, so call it while
    // the file still holds its good contents.
    using (var sha = SHA256.Create()) return F("resources/recovery/" + BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(F(path)))).Replace("-", "").ToLowerInvariant() + ".gz");
  }
  int Verify() { var process = Start("--verify-only"); process.WaitForExit(); return process.ExitCode; }

  [Fact]
  public void VerifyOnlyTellsGoodBadAndRefusedFiles() {
    Assert.Equal(0, Verify());
    var exe = File.ReadAllBytes(F("Relink.exe"));
    // Flips the low bit of the middle byte; the second flip below restores the file.
    exe[exe.Length / 2] ^= 1; File.WriteAllBytes(F("Relink.exe"), exe);
    Assert.Equal(12, Verify());
    exe[exe.Length / 2] ^= 1; File.WriteAllBytes(F("Relink.exe"), exe);
    File.Move(F("resources/app.asar"), F("app.asar.copy"));
    Run("ln", "-s", F("app.asar.copy"), F("resources/app.asar"));
    Assert.Equal(13, Verify());
  }

  [Fact]
  public void ProtectedStartRunsClientInInstallFolder() {
    var process = Start();
    Assert.True(WaitFor(() => Log().Length > 0));
    // Gives a second start time to show up, so the equality check proves only one client ran.
    Thread.Sleep(1000);
    Assert.Equal(new[] { "--relink-protected-start" }, Log().Select(line => line.Substring(line.IndexOf(' ') + 1)));
    // Plain kill sends SIGTERM; the guard must then exit with 0.
    Run("kill", ClientPids()[0].ToString());
    Assert.True(process.WaitForExit(30000));
    Assert.Equal(0, process.ExitCode);
  }

  [Fact]
  public void RepairAtStartRestoresFilesThenStartsClient() {
    var asar = File.ReadAllBytes(F("resources/app.asar"));
    var exe = File.ReadAllBytes(F("Relink.exe"));
    File.Delete(F("resources/app.asar"));
    using (var stream = File.OpenWrite(F("Relink.exe"))) stream.SetLength(exe.Length / 2);
    Start();
    Assert.True(WaitFor(() => Log().Length > 0));
    Assert.Equal(asar, File.ReadAllBytes(F("resources/app.asar")));
    Assert.Equal(exe, File.ReadAllBytes(F("Relink.exe")));
  }

  void Lock(DateTime expires) {
    // expiresAt uses the round-trip "o" format.
    File.WriteAllText(F(".relink-update-lock.json"), "{\"schema\":1,\"pid\":" + Process.GetCurrentProcess().Id + ",\"expiresAt\":\"" + expires.ToString("o")
      + "\",\"executable\":\"" + F("Relink.exe") + "\",\"silentPatch\":true}");
  }

  [Fact]
  public void UpdateLockStepsAsideOnlyWhileCurrent() {
    Lock(DateTime.UtcNow.AddMinutes(5));
    var process = Start();
    Assert.True(process.WaitForExit(30000));
    Assert.Equal(0, process.ExitCode);
    Assert.Contains("\"pid\":" + Process.GetCurrentProcess().Id, File.ReadAllText(F(".relink-update-open.request")));
    Assert.Empty(Log());
    // The same lock, now already expired, must no longer stop a start.
    Lock(DateTime.UtcNow.AddMinutes(-1));
    Start();
    Assert.True(WaitFor(() => Log().Length > 0));
  }

  [Fact]
  public void ChangeWhileRunningEndsClientAndRepairs() {
    var process = Start();
    Assert.True(WaitFor(() => Log().Length > 0));
    var asar = File.ReadAllBytes(F("resources/app.asar"));
    File.AppendAllText(F("resources/app.asar"), "x");
    // The client must be gone and app.asar repaired within 25 seconds.
    Assert.True(WaitFor(() => !Directory.Exists("/proc/" + ClientPids()[0]) && Holds("resources/app.asar", asar), 25));
    Thread.Sleep(1000);
    // The guard keeps running after it repairs the file.
    Assert.False(process.HasExited);
  }

  [Fact]
  public void CheckErrorWhileRunningEndsClient() {
    Start();
    Assert.True(WaitFor(() => Log().Length > 0));
    File.Move(F("resources/app.asar"), F("app.asar.copy"));
    Run("ln", "-s", F("app.asar.copy"), F("resources/app.asar"));
    Assert.True(WaitFor(() => !Directory.Exists("/proc/" + ClientPids()[0]), 25));
  }

  [Fact]
  public void FailedRepairLeavesNoFileAndStartsNoClient() {
    var size = (int)new FileInfo(F("resources/app.asar")).Length;
    // Replaces the recovery copy with zeros of the same size, so the repaired bytes cannot match
    // the expected hash.
    using (var gzip = new GZipStream(File.Create(Recovery("resources/app.asar")), CompressionMode.Compress)) gzip.Write(new byte[size], 0, size);
    File.Delete(F("resources/app.asar"));
    var process = Start();
    Thread.Sleep(5000);
    Assert.False(process.HasExited);
    Assert.Empty(Log());
    Assert.Empty(Directory.GetFiles(F("resources"), "app.asar*"));
  }

  [Fact]
  public void RepairByDownloadFetchesMissingFileThenStartsClient() {
    using (var server = Process.Start(new ProcessStartInfo(Path.Combine(Project, "stubs/repair-server")) { UseShellExecute = false })) try {
      // Waits until the repair server accepts connections on port 8443.
      Assert.True(WaitFor(() => { try { using (new TcpClient("localhost", 8443)) return true; } catch (SocketException) { return false; } }));
      var asar = File.ReadAllBytes(F("resources/app.asar"));
      // Removes the local recovery copy, so only a download can restore the file.
      File.Delete(Recovery("resources/app.asar"));
      File.Delete(F("resources/app.asar"));
      Start();
      Assert.True(WaitFor(() => Log().Length > 0));
      Assert.Equal(asar, File.ReadAllBytes(F("resources/app.asar")));
    } finally { server.Kill(); }
  }
}
