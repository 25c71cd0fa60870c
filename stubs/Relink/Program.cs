// Stand-in for the Relink client that the guard protects and starts: it logs its start to
// relink-stand-in.log in its working folder, then runs until it is ended.
using System.Diagnostics;
using System.IO;
using System.Threading;

internal static class Relink {
  static void Main(string[] args) {
    File.AppendAllText("relink-stand-in.log", Process.GetCurrentProcess().Id + " " + string.Join(" ", args) + "\n");
    Thread.Sleep(Timeout.Infinite);
  }
}
