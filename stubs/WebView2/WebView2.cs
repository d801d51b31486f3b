// Stand-in for WebView2 and its browser runtime (Edge, loaded through the Windows-only WebView2Loader.dll), with the
// types and members that Urban Rotor uses. Navigate fetches the page over HTTP and shows its text; the last message
// posted to the page shows beneath it. It runs no script, so it never raises the events that only a page's script or
// a click would cause: WebMessageReceived, PermissionRequested and NewWindowRequested.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public class CoreWebView2Settings { public bool AreDevToolsEnabled { get; set; } = true; }
  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; } public string WebMessageAsJson { get; } }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public string Uri { get; } public CoreWebView2PermissionKind PermissionKind { get; } public CoreWebView2PermissionState State { get; set; } }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; } public bool Handled { get; set; } }
  public class CoreWebView2Environment {
    /// <summary>
    /// Both folders are ignored here. WebView2 uses them to locate the browser runtime and store
    /// user data.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) => Task.FromResult(new CoreWebView2Environment());
  }
  public class CoreWebView2 {
    readonly Label page, message;
    internal CoreWebView2(Label page, Label message) { this.page=page; this.message=message; }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67
    public async void Navigate(string uri) {
      var starting=new CoreWebView2NavigationStartingEventArgs{Uri=uri}; NavigationStarting?.Invoke(this,starting);
      if (starting.Cancel) return;
      using (var http=new HttpClient(new HttpClientHandler{UseProxy=false})) page.Text=await http.GetStringAsync(uri);
      NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs());
    }
    public void PostWebMessageAsJson(string json) { message.Text=json; }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }
    /// <summary>
    /// The environment is ignored, and the task is already complete.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      var page=new Label{Dock=DockStyle.Fill}; var message=new Label{Dock=DockStyle.Bottom,Height=40};
      Controls.Add(page); Controls.Add(message); CoreWebView2=new CoreWebView2(page,message);
      return Task.CompletedTask;
    }
  }
}
