/*
 * Hosts the verification page and turns its messages, navigation failures and startup errors into
 * TurnstileEvent values, posted to the UI thread. The controller is created asynchronously once
 * the native handle exists. Destroying the handle sets _closed, so a controller that finishes
 * starting late is closed instead of used. Each layout pass sizes the controller to the host
 * window's client area.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Ui;
using Microsoft.Web.WebView2.Core;
namespace NorneVik.Platform;
// Events carried from the hosted Turnstile page.
public abstract record TurnstileEvent {
  /// <summary>
  /// The private constructor keeps the nested records as the only subtypes.
  /// </summary>
  private TurnstileEvent(){}
  public sealed record Token(string Value, bool Interactive):TurnstileEvent;
  public sealed record Expired:TurnstileEvent;
  public sealed record Error(string Code):TurnstileEvent;
  // A non-conforming message yields null instead of throwing inside WebView2's event handling.
  public static TurnstileEvent? Parse(string json){try{using var document=JsonDocument.Parse(json);var root=document.RootElement;
    if(root.ValueKind!=JsonValueKind.Object)return null;
    // A token takes precedence over the other keys; an empty token string falls through to the
    // expired and error checks. Interactive is set only when its value is JSON true.
    if(root.TryGetProperty("token",out var token)&&token.ValueKind==JsonValueKind.String){var value=token.GetString();if(!string.IsNullOrEmpty(value))return new Token(value,
      root.TryGetProperty("interactive",out var flag)&&flag.ValueKind==JsonValueKind.True);}
    if(root.TryGetProperty("expired",out _))return new Expired();
    // ToString gives a string's value or any other kind's raw JSON text, so a numeric code keeps
    // its digits.
    if(root.TryGetProperty("error",out var error))return new Error(error.ToString());
  }catch(JsonException){}return null;}
}
// Hosts the verification page in a WebView2 with its own user-data folder and an InPrivate profile,
// with WebRTC removed from every document.
public sealed class TurnstileView:NativeControlHost {
  private const string NoWebRtc=
    "['RTCPeerConnection','webkitRTCPeerConnection','RTCDataChannel','RTCIceCandidate'].forEach("+
    "function (k) { try { delete window[k]; window[k] = undefined; } catch (e) {} });";
  private readonly Uri _url;private readonly Action<TurnstileEvent> _onEvent;private CoreWebView2Controller? _controller;private IntPtr _hwnd;
  private bool _closed;
  public TurnstileView(Uri url,Action<TurnstileEvent> onEvent) {_url=url;_onEvent=onEvent;Height=65;
    LayoutUpdated+=(_,_)=>FitToWindow();
  }
  protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent){var handle=base.CreateNativeControlCore(parent);_hwnd=handle.Handle;
    // _closed is reset because the host can be created again; the attach runs unawaited and
    // reports its own failures through Raise.
    _closed=false;_ = AttachAsync(_hwnd);return handle;}
  protected override void DestroyNativeControlCore(IPlatformHandle control){_closed=true;
    // The flag is set first so that an attach still in progress discards its controller.
    _controller?.Close();_controller=null;base.DestroyNativeControlCore(control);}
  public void Reload(){if(_controller?.CoreWebView2 is {} web)Navigate(web);}
  private async Task AttachAsync(IntPtr hwnd){
    try{
      // Keeps WebRTC off non-proxied UDP, in addition to the script that removes the WebRTC
      // objects.
      var options=new CoreWebView2EnvironmentOptions{AdditionalBrowserArguments="--force-webrtc-ip-handling-policy=disable_non_proxied_udp"};
      var folder=Path.Combine(Defaults.DomainDirectory,"WebView2");
      var environment=await CoreWebView2Environment.CreateAsync(null,folder,options);
      var controllerOptions=environment.CreateCoreWebView2ControllerOptions();controllerOptions.IsInPrivateModeEnabled=true;
      var controller=await environment.CreateCoreWebView2ControllerAsync(hwnd,controllerOptions);
      Log.Info("Turnstile","Check ready (WebView2 "+environment.BrowserVersionString+")");
      // Dictation may have ended and the control been destroyed while WebView2 was starting up.
      if(_closed||hwnd!=_hwnd){controller.Close();return;}
      _controller=controller;
      controller.DefaultBackgroundColor=Color.White;
      var web=controller.CoreWebView2;
      web.Settings.AreDefaultContextMenusEnabled=false;
      web.Settings.AreDevToolsEnabled=false;
      web.Settings.IsZoomControlEnabled=false;
      web.Settings.IsStatusBarEnabled=false;
      web.Settings.AreBrowserAcceleratorKeysEnabled=false;
      // Registered before the first navigation, so it runs in every document the page creates.
      await web.AddScriptToExecuteOnDocumentCreatedAsync(NoWebRtc);
      web.WebMessageReceived+=(_,e)=>{ if(TurnstileEvent.Parse(e.WebMessageAsJson) is {} m)Raise(m);};
      // Status 0 is excused, so only a real non-2xx status becomes an error; for example, 403
      // gives http-403.
      web.NavigationCompleted+=(_,e)=>{
        if(!e.IsSuccess)Raise(new TurnstileEvent.Error("load"));
        else if(e.HttpStatusCode is (<200 or >=300) and not 0)Raise(new TurnstileEvent.Error("http-"+e.HttpStatusCode));
      };
      // No popup opens inside the view, and a URI that doesn't parse as absolute is dropped.
      web.NewWindowRequested+=(_,e)=>{e.Handled=true;
        if(Uri.TryCreate(e.Uri,UriKind.Absolute,out var safe))SignInPage.OpenUrl(safe);}; // In the default browser
      FitToWindow();
      Navigate(web);
    }catch(WebView2RuntimeNotFoundException x){
      Log.Error("Turnstile","WebView2 runtime missing: "+x.Message);
      Raise(new TurnstileEvent.Error("runtime"));
    }catch(Exception e){
      Log.Error("Turnstile","Couldn't start the check: "+e.Message);
      Raise(new TurnstileEvent.Error("load"));
    }
  }
  private void Navigate(CoreWebView2 web)=>web.Navigate(_url.ToString());
  /// <summary>
  /// Posting runs _onEvent on the UI thread, outside WebView2's event handlers.
  /// </summary>
  private void Raise(TurnstileEvent message)=>Dispatcher.UIThread.Post(()=>_onEvent(message));
  // One WebView2 covers the whole control, so every layout pass lands here: size the controller to the window, or it stays at the size it was
  // given when it was created.
  [StructLayout(LayoutKind.Sequential)]private struct RECT {public int Left,Top,Right,Bottom;}
  [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)]
  private static extern bool GetClientRect(IntPtr hWnd,out RECT rect);
  /// <summary>
  /// Returns early until the controller and handle both exist; AttachAsync calls it again once the
  /// controller is stored.
  /// </summary>
  private void FitToWindow(){if(_controller is null||_hwnd==IntPtr.Zero||!GetClientRect(_hwnd,out var c))return;
    var size=new Rectangle(0,0,c.Right-c.Left,c.Bottom-c.Top);
    // Bounds are assigned only when they change.
    if(_controller.Bounds!=size)_controller.Bounds=size;}
}
