using Android.Content;
using Android.Provider;
using Android.Webkit;
using Microsoft.Maui.ApplicationModel;
using AndroidX.Core.Content;

namespace Welberio.SuperApp.Maui.Platforms.Android;

/// <summary>
/// Configure la WebView du Passager : debug (build Debug seulement), JavaScript, géolocalisation,
/// permissions caméra/micro et sélection de fichiers.
/// </summary>
public static class PassengerWebViewSetup
{
    /// <summary>Callback de sélection de fichier de la coquille Android.</summary>
    public static IValueCallback? FileChooserCallback;
    /// <summary>requestCode de l'Intent attendu par onActivityResult (PassengerPage).</summary>
    public const int FileChooserRequestCode = 51427;

    /// <summary>Uri du cliché pris directement par l'appareil photo, en attendant son retour.</summary>
    public static global::Android.Net.Uri? PhotoEnAttente;

    /// <summary>requestCode de la demande de permission caméra.</summary>
    public const int DemandeCamera = 51428;
    static bool _debuggingEnabled;
    static WeakReference<WebView>? _webView;

    public static void Apply(WebView webView)
    {
        if (webView?.Settings is null) return;

        if (!_debuggingEnabled)
        {
#if DEBUG
            WebView.SetWebContentsDebuggingEnabled(true);
#endif
            _debuggingEnabled = true;
        }

        var s = webView.Settings;
        s.JavaScriptEnabled = true;
        s.MixedContentMode = MixedContentHandling.NeverAllow;
        s.SetGeolocationEnabled(true);
        s.DomStorageEnabled = true;
        s.DatabaseEnabled = true;
        s.SetSupportZoom(false);
        s.LoadWithOverviewMode = true;
        s.UseWideViewPort = true;
        s.MediaPlaybackRequiresUserGesture = false;

        webView.SetWebChromeClient(new PassengerWebChromeClient());
        _webView = new WeakReference<WebView>(webView);
        webView.AddJavascriptInterface(new GeolocationBridge(), GeolocationBridge.NomJavaScript);

        // Suffixe de coquille ajouté après l'UA Android de la WebView.
        var ua = webView.Settings.UserAgentString ?? string.Empty;
        if (!ua.Contains("WelberioSuperApp/"))
            webView.Settings.UserAgentString = ua + " WelberioSuperApp/" + AppInfo.Current.VersionString;
    }

    /// <summary>
    /// Installe le pont JavaScript <c>navigator.geolocation</c>, qui couvre les trois
    /// méthodes du W3C.
    /// </summary>
    public static void InjecterPontGeolocalisation()
        => ExecuterJavaScript(GeolocationBridge.Script);

    /// <summary>Exécute un script dans la WebView active.</summary>
    public static void ExecuterJavaScript(string script)
    {
        if (_webView is null || !_webView.TryGetTarget(out var webView)) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { webView.EvaluateJavascript(script, null); }
            catch { /* WebView fermée, page déjà remplacée */ }
        });
    }

    class PassengerWebChromeClient : WebChromeClient
    {
        public override void OnGeolocationPermissionsShowPrompt(string? origin, GeolocationPermissions.ICallback? callback)
        {
            callback?.Invoke(origin, true, false);
        }

        public override void OnPermissionRequest(PermissionRequest? request)
        {
            var resources = request?.GetResources();
            if (request is null || resources is null || resources.Length == 0)
            {
                request?.Deny();
                return;
            }

            bool camera = Array.IndexOf(resources, PermissionRequest.ResourceVideoCapture) >= 0;
            bool micro = Array.IndexOf(resources, PermissionRequest.ResourceAudioCapture) >= 0;
            if (!camera && !micro)
            {
                request.Grant(resources);
                return;
            }

            // demande de permission MAUI asynchrone ; Grant/Deny appelés sur le thread principal.
            _ = RepondreApresPermissionAsync(request, resources, camera, micro);
        }

        static async Task RepondreApresPermissionAsync(
            PermissionRequest request, string[] resources, bool camera, bool micro)
        {
            bool accorde = true;
            try
            {
                if (camera) accorde = await PermissionFlow.EnsureCameraAsync();
                if (accorde && micro) accorde = await PermissionFlow.EnsureMicrophoneAsync();
            }
            catch { accorde = false; }

            try
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (accorde) request.Grant(resources);
                    else request.Deny();
                });
            }
            catch { /* WebView fermée entre temps */ }
        }

        public override bool OnShowFileChooser(WebView? webView, IValueCallback? filePathCallback, FileChooserParams? fileChooserParams)
        {
            try
            {
                PassengerWebViewSetup.FileChooserCallback?.OnReceiveValue(null);
                PassengerWebViewSetup.FileChooserCallback = filePathCallback;
                var galleryIntent = fileChooserParams?.CreateIntent();
                var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

                if (galleryIntent is null || activity is null)
                {
                    PassengerWebViewSetup.FileChooserCallback = null;
                    return false;
                }

                PassengerWebViewSetup.PhotoEnAttente = null;
                Intent? cameraIntent = ConstruireIntentCamera(activity);
                Intent chooser = Intent.CreateChooser(galleryIntent, "Photo");
                if (cameraIntent is not null)
                    chooser.PutExtra(Intent.ExtraInitialIntents, new global::Android.OS.IParcelable[] { cameraIntent });
                activity.StartActivityForResult(chooser, PassengerWebViewSetup.FileChooserRequestCode);
                return true;
            }
            catch
            {
                PassengerWebViewSetup.FileChooserCallback = null;
                return false;
            }
        }

        // Construit l'Intent caméra ; si la permission CAMERA manque, la demande
        // et ne propose pas l'appareil photo cette fois-ci.
        private static Intent? ConstruireIntentCamera(global::Android.App.Activity activity)
        {
            try
            {
                if (ContextCompat.CheckSelfPermission(activity, global::Android.Manifest.Permission.Camera)
                    != global::Android.Content.PM.Permission.Granted)
                {
                    AndroidX.Core.App.ActivityCompat.RequestPermissions(activity,
                        new[] { global::Android.Manifest.Permission.Camera },
                        PassengerWebViewSetup.DemandeCamera);
                    return null;
                }

                Intent intent = new(MediaStore.ActionImageCapture);
                if (intent.ResolveActivity(activity.PackageManager!) is null) return null;

                var dossier = new Java.IO.File(activity.CacheDir, "photos");
                dossier.Mkdirs();
                var fichier = new Java.IO.File(dossier, $"photo_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
                global::Android.Net.Uri uri = FileProvider.GetUriForFile(
                    activity, activity.PackageName + ".fileprovider", fichier);

                intent.PutExtra(MediaStore.ExtraOutput, uri);
                intent.AddFlags(ActivityFlags.GrantWriteUriPermission);
                PassengerWebViewSetup.PhotoEnAttente = uri;
                return intent;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[Photo] appareil photo indisponible : " + ex.Message);
                PassengerWebViewSetup.PhotoEnAttente = null;
                return null;
            }
        }
    }
}
