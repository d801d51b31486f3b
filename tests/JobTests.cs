/*
 * Integration tests that drive Urban Rotor through the engine's status endpoint on a fixed
 * loopback port. One test opens the window and checks that it starts the engine and stops it on
 * close. One fakes another build already answering on that port, one runs the server alone and
 * stops it with its token, and one runs the quiet installer against a temporary home. All four
 * share the port, so one that leaves something listening can upset the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class JobTests {
  const string origin = "http://127.0.0.1:8766";
  static readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// No proxy and a two-second timeout make a call with nothing listening fail fast instead of
  /// stalling the polling loops.
  /// </summary>
  static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) };

  static Dictionary<string, object> Status() =>
    new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(http.GetStringAsync(origin + "/api/app/status").Result);

  /// <summary>
  /// Any failure counts as not answering: a refused connection, a timeout or a body that isn't a
  /// JSON object.
  /// </summary>
  static bool Answers() { try { Status(); return true; } catch { return false; } }

  static bool WaitFor(Func<bool> condition) {
    // Polls every 100 ms for up to 30 seconds, then returns false so the assertion fails instead
    // of hanging.
    for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(100)) if (condition()) return true;
    return false;
  }

  // Runs the window as Main does, on an STA thread of its own, and returns its loading label once it is shown.
  static Label Open(out UrbanRotorWindow window) {
    UrbanRotorWindow opened = null; var shown = new ManualResetEventSlim();
    // A background thread keeps an unclosed window from holding the test process open; Open blocks
    // until Shown fires, so opened is set by then.
    var thread = new Thread(() => { opened = new UrbanRotorWindow(); opened.Shown += delegate { shown.Set(); }; Application.Run(opened); }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA); thread.Start(); shown.Wait();
    window = opened;
    // Single throws unless the window holds exactly one Label directly.
    return (Label)window.Invoke((Func<Label>)(() => opened.Controls.OfType<Label>().Single()));
  }

  /// <summary>
  /// Invoke runs read on the control's own UI thread and hands back its result.
  /// </summary>
  static T On<T>(Control control, Func<T> read) => (T)control.Invoke(read);

  static Process Run(string program, string arguments, string home = null) {
    // HOME and XDG_DATA_HOME are redirected only when a home is given, so the installer writes
    // under the temporary folder.
    var info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, program) + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true };
    if (home != null) { info.EnvironmentVariables["HOME"] = home; info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share"); }
    return Process.Start(info);
  }

  [Fact]
  public void WindowStartsItsEngineShowsThePageAndStopsTheEngineOnClose() {
    Assert.False(Answers());
    var loading = Open(out var window);
    Assert.True(WaitFor(() => !On(loading, () => loading.Visible)), On(loading, () => loading.Text));
    Assert.Equal(typeof(UrbanRotorWindow).Assembly.GetName().Version.ToString(3), Status()["build"]);
    window.Invoke((Action)window.Close);
    Assert.True(WaitFor(() => !Answers()));
  }

  [Fact]
  public void WindowReportsAnotherBuildAndStartsNoEngine() {
    // Claims the port before the window opens and answers every request with a status from build
    // 8.2.0.
    var listener = new HttpListener(); listener.Prefixes.Add(origin + "/"); listener.Start();
    Task.Run(async () => {
      var body = Encoding.UTF8.GetBytes("{\"appId\":\"fenverio.unified\",\"build\":\"8.2.0\",\"token\":\"t\"}");
      // Closing the listener makes GetContextAsync throw, which ends this loop.
      try { while (true) { var context = await listener.GetContextAsync(); context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } } catch { }
    });
    try {
      var loading = Open(out var window);
      Assert.True(WaitFor(() => On(loading, () => loading.Text).Contains("Urban Rotor 8.2.0 est encore ouvert")), On(loading, () => loading.Text));
      // A null private server field shows that no engine was started.
      Assert.Null(typeof(UrbanRotorWindow).GetField("server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window));
      window.Invoke((Action)window.Close);
    } finally { listener.Close(); }
  }

  [Fact]
  public async Task ServerAnswersUntilStoppedWithItsToken() {
    using (var server = Run("Urban Rotor.exe", "--server")) {
      Assert.True(WaitFor(Answers));
      var stop = new HttpRequestMessage(HttpMethod.Post, origin + "/api/app/stop");
      // The stop request carries the token from the server's own status.
      stop.Headers.Add("X-Simulator-Token", (string)Status()["token"]);
      await http.SendAsync(stop);
      Assert.True(server.WaitForExit(30000));
      Assert.Equal(0, server.ExitCode);
    }
  }

  [Fact]
  public void QuietInstallOverAnEarlierOneStopsAtTheShortcutAndRollsBack() {
    string home = Path.Combine(Path.GetTempPath(), "urban-rotor-" + Guid.NewGuid().ToString("N")), programs = Path.Combine(home, ".local", "share", "Programs");
    string target = Path.Combine(programs, "FenverioSimulator");
    // The marker stands in for an earlier install and must survive the rollback.
    Directory.CreateDirectory(target); File.WriteAllText(Path.Combine(target, "marker"), "earlier");
    try {
      using (var installer = Run("Installer.exe", "/quiet", home)) {
        // Reading stderr to the end before WaitForExit keeps a full pipe from blocking the child.
        string error = installer.StandardError.ReadToEnd(); installer.WaitForExit();
        Assert.Contains("Unmanaged activation is not supported", error);
        Assert.Equal(1, installer.ExitCode);
      }
      Assert.True(File.Exists(Path.Combine(target, "marker")));
      // No leftover *.installing-* folders remain beside the target.
      Assert.Empty(Directory.GetDirectories(programs, "*.installing-*"));
    } finally { Directory.Delete(home, true); }
  }
}
