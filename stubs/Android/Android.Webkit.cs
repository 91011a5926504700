// Stand-in of Android.Webkit: a WebView that runs the page's JavaScript in Jint and fetches nothing.
using System.Globalization;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Views;
using Jint;
using Jint.Native;
using Jint.Runtime.Interop;
using StandIn;

namespace Android.Webkit;

/// <summary>
/// Mimics Android.Webkit without network access. A WebView keeps one Jint engine per loaded URL and
/// runs scripts through the phone's main-thread queue. It also offers page-side helpers that
/// Android lacks: RunPageScriptAsync, RequestMediaAsync and TapFileInputAsync.
/// </summary>
public enum MixedContentHandling { AlwaysAllow = 0, NeverAllow = 1, CompatibilityMode = 2 }

[AttributeUsage(AttributeTargets.Method)]
public sealed class JavascriptInterfaceAttribute : Attribute;

public interface IValueCallback
{
    void OnReceiveValue(Java.Lang.Object? value);
}

public class WebSettings : Java.Lang.Object
{
    public bool JavaScriptEnabled { get; set; }
    public MixedContentHandling MixedContentMode { get; set; }
    public bool DomStorageEnabled { get; set; }
    public bool DatabaseEnabled { get; set; }
    public bool LoadWithOverviewMode { get; set; }
    public bool UseWideViewPort { get; set; }
    public bool MediaPlaybackRequiresUserGesture { get; set; } = true;
    public string? UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 14; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/120.0 Mobile Safari/537.36";
    /// <summary>
    /// Geolocation and zoom settings are ignored here; Android applies them to the page.
    /// </summary>
    public void SetGeolocationEnabled(bool flag) { }
    public void SetSupportZoom(bool support) { }
}

public class WebViewClient : Java.Lang.Object
{
    public virtual void OnPageFinished(WebView? view, string? url) { }
}

public class GeolocationPermissions : Java.Lang.Object
{
    public interface ICallback
    {
        void Invoke(string? origin, bool allow, bool retain);
    }
}

public class PermissionRequest(string[] resources) : Java.Lang.Object
{
    public const string ResourceAudioCapture = "android.webkit.resource.AUDIO_CAPTURE";
    public const string ResourceVideoCapture = "android.webkit.resource.VIDEO_CAPTURE";
    readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<bool> Answer => _answer.Task;
    public string[] GetResources() => resources;
    public void Grant(string[]? granted) { Phone.Print("[Page] accordé : " + string.Join(", ", granted ?? [])); _answer.TrySetResult(true); }
    public void Deny() { Phone.Print("[Page] refusé : " + string.Join(", ", resources)); _answer.TrySetResult(false); }
}

public class WebChromeClient : Java.Lang.Object
{
    public virtual void OnGeolocationPermissionsShowPrompt(string? origin, GeolocationPermissions.ICallback? callback) { }
    public virtual void OnPermissionRequest(PermissionRequest? request) => request?.Deny();
    public virtual bool OnShowFileChooser(WebView? webView, IValueCallback? filePathCallback, FileChooserParams? fileChooserParams) => false;

    public abstract class FileChooserParams : Java.Lang.Object
    {
        public abstract Intent? CreateIntent();
        public static Android.Net.Uri[]? ParseResult(int resultCode, Intent? data)
            => resultCode == (int)Result.Ok && data?.Data is { } uri ? [uri] : null;
    }
}

public class WebView(Context context) : View(context)
{
    readonly Dictionary<string, Java.Lang.Object> _interfaces = [];
    Engine? _page;

    public WebSettings Settings { get; } = new();
    public WebChromeClient? WebChromeClient { get; private set; }
    public WebViewClient WebViewClient { get; private set; } = new();
    public string? Url { get; private set; }

    public static void SetWebContentsDebuggingEnabled(bool enabled) { }
    public void SetWebChromeClient(WebChromeClient? client) => WebChromeClient = client;
    public void SetWebViewClient(WebViewClient client) => WebViewClient = client;
    public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => _interfaces[interfaceName] = obj;

    /// <summary>
    /// Only creates a fresh engine and reports the page finished. No content is fetched, so the
    /// URL's own scripts never run.
    /// </summary>
    public void LoadUrl(string url) => Phone.Post(() =>
    {
        Url = url;
        _page = NewPage();
        Phone.Print("[Page] chargée : " + url);
        WebViewClient.OnPageFinished(this, url);
    });

    public void EvaluateJavascript(string script, IValueCallback? resultCallback) => Phone.Post(() =>
    {
        var result = Run(script);
        // An undefined result reaches the callback as null, where Android passes the text "null";
        // other results arrive as JSON text.
        resultCallback?.OnReceiveValue(result is null ? null : new Text(result));
    });

    // Stand-in only: the page's own script and actions.
    public Task<string?> RunPageScriptAsync(string code) => Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => Run(code));

    public Task<bool> RequestMediaAsync(params string[] resources)
    {
        var request = new PermissionRequest(resources);
        Phone.Post(() => (WebChromeClient ?? new WebChromeClient()).OnPermissionRequest(request));
        return request.Answer;
    }

    public Task<string?> TapFileInputAsync()
    {
        var callback = new FileInputCallback();
        Phone.Post(() =>
        {
            if (WebChromeClient?.OnShowFileChooser(this, callback, new FileInputParams()) != true)
                callback.OnReceiveValue(null);
        });
        return callback.Value.Task;
    }

    string? Run(string code)
    {
        if (_page is null || !Settings.JavaScriptEnabled) return null;
        try
        {
            var value = _page.Evaluate(code);
            return value.IsUndefined() ? null : Json(_page, value);
        }
        catch (Exception ex)
        {
            Phone.Print("[Page] erreur JavaScript : " + ex.Message);
            return null;
        }
    }

    static string Json(Engine engine, JsValue value) => new Jint.Native.Json.JsonSerializer(engine).Serialize(value).ToString();

    Engine NewPage()
    {
        var engine = new Engine();
        engine.Execute("var window = this; var navigator = {};");
        engine.Evaluate("navigator").AsObject().Set("userAgent", Settings.UserAgentString);
        var console = new JsObject(engine);
        console.Set("log", new ClrFunction(engine, "log", (_, args) =>
        {
            Phone.Print("[Page] console : " + string.Join(" ", args.Select(a => a.IsString() ? a.AsString() : Json(engine, a))));
            return JsValue.Undefined;
        }));
        engine.SetValue("console", console);
        foreach (var (name, target) in _interfaces)
        {
            var bridge = new JsObject(engine);
            // Only public methods marked JavascriptInterface are exposed, named by Export when
            // present. Each argument is converted with ChangeType, and missing arguments are
            // passed as null.
            foreach (var method in target.GetType().GetMethods().Where(m => m.GetCustomAttribute<JavascriptInterfaceAttribute>() is not null))
            {
                var export = method.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name ?? method.Name;
                bridge.Set(export, new ClrFunction(engine, export, (_, args) =>
                {
                    var values = method.GetParameters()
                        .Select((p, i) => Convert.ChangeType(args.Length > i ? args[i].ToObject() : null, p.ParameterType, CultureInfo.InvariantCulture))
                        .ToArray();
                    return JsValue.FromObject(engine, method.Invoke(target, values));
                }));
            }
            engine.SetValue(name, bridge);
        }
        return engine;
    }

    sealed class Text(string value) : Java.Lang.Object
    {
        public override string ToString() => value;
    }

    sealed class FileInputParams : WebChromeClient.FileChooserParams
    {
        public override Intent? CreateIntent() => new(Intent.ActionGetContent);
    }

    sealed class FileInputCallback : Java.Lang.Object, IValueCallback
    {
        public TaskCompletionSource<string?> Value { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void OnReceiveValue(Java.Lang.Object? value)
        {
            Phone.Print("[Page] fichier reçu : " + (value?.ToString() ?? "aucun"));
            Value.TrySetResult(value?.ToString());
        }
    }
}
