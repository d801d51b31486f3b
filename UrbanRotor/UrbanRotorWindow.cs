/*
 * Runs a desktop shell that shows a locally served web application in WebView2 and keeps a Python
 * engine running behind it. When the form is shown, Start checks the status endpoint at the
 * loopback origin. If no matching engine answers, it launches the bundled pythonw with a bootstrap
 * script, puts it in a kill-on-close job object, and polls until the engine reports the same
 * build. The page and the window exchange fullscreen state through web messages. Closing asks the
 * engine to stop using its status token, then closes the job handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class UrbanRotorWindow : Form {
  /// <summary>
  /// Major.minor.build of this assembly, shown in the title. Ready accepts an engine only when its
  /// reported build string equals this value exactly.
  /// </summary>
  static readonly string Build = typeof(UrbanRotorWindow).Assembly.GetName().Version.ToString(3);
  readonly string root; readonly string origin; readonly HttpClient http; readonly Label loading;
  /// <summary>
  /// job holds the job object handle, and closing that handle ends the engine. closing lets the
  /// second pass through FormClosing complete.
  /// </summary>
  WebView2 view; Process server; IntPtr job; bool closing;
  bool fullscreen; System.Drawing.Rectangle normalBounds; FormWindowState normalState;
  /// <summary>
  /// Set by Ready when an engine answers with a different build. Start then reports that build
  /// instead of launching a second engine on the same port.
  /// </summary>
  string differentBuild;
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
  static extern IntPtr CreateJobObject(IntPtr attributes, string name);
  [DllImport("kernel32.dll")]
  static extern bool SetInformationJobObject(IntPtr handle, int infoClass, IntPtr info, uint length);
  [DllImport("kernel32.dll")]
  static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
  [DllImport("kernel32.dll")]
  static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Sends the current fullscreen flag to the page. It does nothing before the WebView2 core
  /// exists, so NavigationCompleted calls it again.
  /// </summary>
  void PublishDisplayState() {
    if (view!=null && view.CoreWebView2!=null)
      view.CoreWebView2.PostWebMessageAsJson("{\"type\":\"fenverio-native-display\",\"fullscreen\":"+(fullscreen ? "true" : "false")+"}");
  }
  /// <summary>
  /// Changes the window only when the request differs from the current state, but always publishes,
  /// so a repeated request still gets an answer. Entering saves the state and bounds (RestoreBounds
  /// when not Normal) and switches to Normal, so the borderless whole-screen Bounds takes effect.
  /// Leaving restores the border, then the bounds, then the state.
  /// </summary>
  void SetDisplay(bool enabled){
    if (enabled!=fullscreen) {
      if (enabled) {
        normalState=WindowState; normalBounds=WindowState==FormWindowState.Normal?Bounds:RestoreBounds;
        WindowState=FormWindowState.Normal; FormBorderStyle=FormBorderStyle.None; Bounds=Screen.FromControl(this).Bounds;
      } else {
        FormBorderStyle=FormBorderStyle.Sizable; Bounds=normalBounds; WindowState=normalState;
      }
      fullscreen=enabled;
    }
    PublishDisplayState();
  }
  void OwnServer(Process process) {
    // The extended limits carry the kill-on-job-close flag (0x2000) and are set through
    // information class 9. The engine then dies when the job handle closes or this process ends.
    // Any failed step throws, and the unmanaged buffer is freed either way.
    job=CreateJobObject(IntPtr.Zero,null); var info=new ExtendedLimits(); info.basic.flags=0x2000;
    var size=Marshal.SizeOf(typeof(ExtendedLimits)); var ptr=Marshal.AllocHGlobal(size);
    try { Marshal.StructureToPtr(info,ptr,false);
      if (job==IntPtr.Zero || !SetInformationJobObject(job,9,ptr,(uint)size) ||
          !AssignProcessToJobObject(job,process.Handle)) throw new Exception("Le groupe de processus local n’a pas pu être créé.");
    } finally { Marshal.FreeHGlobal(ptr); }
  }
  public UrbanRotorWindow(){
    root=AppDomain.CurrentDomain.BaseDirectory; origin="http://127.0.0.1:8766";
    // The proxy is bypassed for loopback calls. The two-second timeout bounds each status poll and
    // the stop call.
    http=new HttpClient(new HttpClientHandler{UseProxy=false}){Timeout=TimeSpan.FromSeconds(2)};
    loading=new Label{Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,Text="Ouverture d’Urban Rotor…",ForeColor=System.Drawing.Color.White,BackColor=System.Drawing.Color.FromArgb(11,20,30)};
    job=IntPtr.Zero;
    Text="Urban Rotor · "+Build; Width=1280; Height=920; MinimumSize=new System.Drawing.Size(900,650);
    StartPosition=FormStartPosition.CenterScreen; AutoScaleMode=AutoScaleMode.Dpi; Controls.Add(loading);
    // Start runs only once the form is visible, so the loading label shows during startup.
    Shown+=async(s,e)=>await Start(); FormClosing+=CloseApplication;
  }
  async Task<Dictionary<string,object>> State() {
    // Throws on a connection or parse failure; callers catch it.
    string text=await http.GetStringAsync(origin+"/api/app/status");
    return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);
  }
  /// <summary>
  /// Returns true only when appId matches and build equals Build. A missing build counts as
  /// "ancienne", which never matches and is reported as a different build. Any exception, including
  /// a missing appId key, gives false with differentBuild still null.
  /// </summary>
  async Task<bool> Ready() {
    differentBuild=null;
    try {
      var state=await State();
      if ((string)state["appId"]!="fenverio.unified") return false;
      string build=state.TryGetValue("build",out var value)?(string)value:"ancienne";
      if (build!=Build) { differentBuild=build; return false; }
      return true;
    } catch { return false; }
  }
  async Task Start() {
    try {
      if (!await Ready()) {
        if (differentBuild!=null) throw new Exception("Urban Rotor "+differentBuild+" est encore ouvert. Quittez cette ancienne fenêtre, puis relancez la nouvelle application.");
        string python=Path.Combine(root,"resources","python","pythonw.exe");
        string bundle=Path.Combine(root,"resources");
        var info=new ProcessStartInfo(python,"-B -u \""+Path.Combine(bundle,"app","bootstrap.py")+"\" --bundle \""+bundle+"\" --parent "+Process.GetCurrentProcess().Id);
        info.UseShellExecute=false; info.CreateNoWindow=true; info.WorkingDirectory=root;
        info.RedirectStandardOutput=true; info.RedirectStandardError=true;
        string logDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenverioSimulator");
        Directory.CreateDirectory(logDir); string log=Path.Combine(logDir,"app-launch.log");
        // A unique marker path is passed through FENVERIO_JOB_READY_FILE. The file is written only
        // after OwnServer has placed the process in the job.
        string ready=Path.Combine(logDir,"job-"+Guid.NewGuid().ToString("N")+".ready");
        info.EnvironmentVariables["FENVERIO_JOB_READY_FILE"]=ready;
        info.EnvironmentVariables["PYTHONUTF8"]="1"; info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"]="1";
        info.StandardOutputEncoding=Encoding.UTF8; info.StandardErrorEncoding=Encoding.UTF8;
        server=new Process{StartInfo=info};
        var output=new DataReceivedEventHandler(delegate(object s, DataReceivedEventArgs e){
          // Both streams arrive on thread-pool threads. Locking on the log path serialises the
          // appends, and write errors are swallowed.
          if (e.Data!=null) lock(log) { try { File.AppendAllText(log,DateTime.Now.ToString("s")+" "+e.Data+Environment.NewLine); } catch {} }
        });
        server.OutputDataReceived+=output; server.ErrorDataReceived+=output;
        // The order matters: start the process, join it to the job, write the marker, then begin
        // reading the redirected output.
        server.Start(); OwnServer(server); File.WriteAllText(ready,"ready"); server.BeginOutputReadLine(); server.BeginErrorReadLine();
        bool started=false;
        // Polls up to 100 times with 150 ms pauses, about 15 seconds plus request time. An exited
        // engine ends the loop early.
        for (int i=0;i<100;i++) {
          if (await Ready()) { started=true; break; }
          if (server.HasExited) break;
          await Task.Delay(150);
        }
        if (!started) throw new Exception("Le moteur local ne répond pas. Diagnostic : "+log);
      }
      // The view stays hidden until navigation is issued, so the loading label stays in front.
      view=new WebView2{Dock=DockStyle.Fill, Visible=false}; Controls.Add(view);
      string userData=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenverioSimulator","WebView");
      var environment=await CoreWebView2Environment.CreateAsync(null,userData);
      await view.EnsureCoreWebView2Async(environment);
      view.CoreWebView2.Settings.AreDevToolsEnabled=false;
      view.CoreWebView2.WebMessageReceived+=delegate(object s,CoreWebView2WebMessageReceivedEventArgs e){
        Uri source; if (!Uri.TryCreate(e.Source,UriKind.Absolute,out source) || source.Scheme!="http" || source.Host!="127.0.0.1" || source.Port!=8766) return;
        try { var message=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(e.WebMessageAsJson); object action,enabled;
          if (message.TryGetValue("action",out action) && (string)action=="fullscreen" && message.TryGetValue("enabled",out enabled) && enabled is bool)
            SetDisplay((bool)enabled);
        } catch {}
      };
      view.CoreWebView2.NavigationCompleted+=delegate { PublishDisplayState(); };
      view.CoreWebView2.PermissionRequested+=delegate(object s,CoreWebView2PermissionRequestedEventArgs e){
        // Only the microphone can be granted, only for the loopback origin, and only after the
        // user answers Yes. Every other request is denied.
        Uri u; bool trusted=Uri.TryCreate(e.Uri,UriKind.Absolute,out u) && u.Scheme=="http" && u.Host=="127.0.0.1" && u.Port==8766;
        if (trusted && e.PermissionKind==CoreWebView2PermissionKind.Microphone) {
          e.State=MessageBox.Show(this,"Autoriser le microphone pour communiquer avec l’équipe ? Le vocal s’active uniquement depuis son bouton.","Microphone Urban Rotor",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes?CoreWebView2PermissionState.Allow:CoreWebView2PermissionState.Deny;
        } else e.State=CoreWebView2PermissionState.Deny;
      };
      view.CoreWebView2.NavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs e){
        // Navigation away from the loopback origin is cancelled. https targets then open in the
        // default browser and other schemes are dropped. URIs that fail to parse are not
        // cancelled.
        Uri u; if (Uri.TryCreate(e.Uri,UriKind.Absolute,out u) && (u.Scheme!="http" || u.Host!="127.0.0.1" || u.Port!=8766)) { e.Cancel=true;
          if (u.Scheme=="https") Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true}); }
      };
      view.CoreWebView2.NewWindowRequested+=delegate(object s,CoreWebView2NewWindowRequestedEventArgs e){
        // No popup window is ever created; https targets go to the default browser.
        e.Handled=true; Uri u; if (Uri.TryCreate(e.Uri,UriKind.Absolute,out u) && u.Scheme=="https") Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true});
      };
      view.CoreWebView2.Navigate(origin+"/"); view.Visible=true; view.BringToFront(); loading.Visible=false;
    } catch (Exception error) {
      // On any startup failure the label stays visible and shows the error text.
      loading.Text="Urban Rotor n’a pas pu s’ouvrir.\n\n"+error.Message;
    }
  }
  /// <summary>
  /// Headless mode starts server_runner.py in a kill-on-close job and writes the marker once the
  /// process is assigned. It then waits and passes on the process's exit code, closing the job
  /// handle on every path.
  /// </summary>
  static void RunServer(){
    string root=AppDomain.CurrentDomain.BaseDirectory;
    string bundle=Path.Combine(root,"resources");
    string python=Path.Combine(bundle,"python","pythonw.exe");
    var info=new ProcessStartInfo(python,"-B -u \""+Path.Combine(bundle,"app","server_runner.py")+"\" --bundle \""+bundle+"\"");
    info.UseShellExecute=false; info.CreateNoWindow=true; info.WorkingDirectory=root;
    info.EnvironmentVariables["PYTHONUTF8"]="1"; info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"]="1";
    string logDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenverioSimulator");
    Directory.CreateDirectory(logDir); string ready=Path.Combine(logDir,"server-job-"+Guid.NewGuid().ToString("N")+".ready");
    info.EnvironmentVariables["FENVERIO_JOB_READY_FILE"]=ready;
    IntPtr job=CreateJobObject(IntPtr.Zero,null);
    var limits=new ExtendedLimits(); limits.basic.flags=0x2000; var size=Marshal.SizeOf(typeof(ExtendedLimits));
    var ptr=Marshal.AllocHGlobal(size);
    try {
      Marshal.StructureToPtr(limits,ptr,false);
      if (job==IntPtr.Zero || !SetInformationJobObject(job,9,ptr,(uint)size)) throw new Exception("Serveur : groupe de processus indisponible.");
      using (var process=Process.Start(info)) {
        // A process that cannot join the job is killed, so it does not keep running outside it.
        if (!AssignProcessToJobObject(job,process.Handle)) { process.Kill(); throw new Exception("Serveur : groupe de processus refusé."); }
        File.WriteAllText(ready,"ready");
        process.WaitForExit(); Environment.ExitCode=process.ExitCode;
      }
    } finally { Marshal.FreeHGlobal(ptr); if (job!=IntPtr.Zero) CloseHandle(job); }
  }
  [STAThread] static void Main(string[] args) {
    // Server mode uses its own mutex, and a second server instance returns silently.
    if (Array.IndexOf(args,"--server")>=0) { bool owns; using(var mutex=new System.Threading.Mutex(true,@"Local\UrbanRotorServer9",out owns)) if (owns) RunServer(); return; }
    // Only one window per session; the mutex is held for the whole message loop.
    bool created; using(var mutex=new System.Threading.Mutex(true,@"Local\FenverioSimulator9",out created)) {
      if (!created) { MessageBox.Show("Urban Rotor est déjà ouvert."); return; }
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new UrbanRotorWindow());
    }
  }
  async void CloseApplication(object sender, FormClosingEventArgs e){
    // The first pass cancels the close and disables the form. The Close() in finally re-enters
    // this handler, which then returns at once and lets the form close.
    if (closing) return; e.Cancel=true; closing=true; Enabled=false;
    try {
      if (server!=null && !server.HasExited) {
        // The stop request carries the token from a fresh status read.
        var state=await State(); var stopRequest=new HttpRequestMessage(HttpMethod.Post,origin+"/api/app/stop");
        stopRequest.Headers.Add("X-Simulator-Token",(string)state["token"]);
        stopRequest.Content=new StringContent("{}",Encoding.UTF8,"application/json");
        // Waits at most five seconds. Failures fall through to finally, which closes the job
        // handle and so ends an engine that is still running.
        await Task.WhenAny(http.SendAsync(stopRequest),Task.Delay(5000));
      }
    } catch {}
    finally { if (view!=null) view.Dispose(); if (job!=IntPtr.Zero) { CloseHandle(job); job=IntPtr.Zero; } http.Dispose(); Close(); }
  }
  /// <summary>
  /// These layouts mirror the Win32 extended limit structure. Field order and types must stay as
  /// they are, because Marshal.SizeOf of ExtendedLimits is passed as the buffer length.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct BasicLimits { public long processTime; public long jobTime; public uint flags;
    public UIntPtr minSet; public UIntPtr maxSet; public uint activeLimit; public UIntPtr affinity; public uint priority; public uint scheduling; }
  [StructLayout(LayoutKind.Sequential)] struct Counters { public ulong readOps; public ulong writeOps; public ulong otherOps;
    public ulong readBytes; public ulong writeBytes; public ulong otherBytes; }
  [StructLayout(LayoutKind.Sequential)] struct ExtendedLimits { public BasicLimits basic; public Counters io;
    public UIntPtr processMemory; public UIntPtr jobMemory; public UIntPtr peakProcessMemory; public UIntPtr peakJobMemory; }
}
