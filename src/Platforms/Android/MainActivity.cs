/*
 * Launcher activity that shows a full-screen WebView on the passenger address, then runs the
 * server prompt and the permission flow after OnCreate returns. File-chooser results come back
 * through OnActivityResult, which answers the callback stored in PassengerWebViewSetup and clears
 * it.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Microsoft.Maui;

namespace Welberio.SuperApp.Maui.Platforms.Android;

/// <summary>
/// Coquille du Passager : une WebView plein écran, puis le consentement et les permissions.
/// </summary>
[Activity(MainLauncher = true, Exported = true)]
public class MainActivity : MauiAppCompatActivity
{
    public const string AdressePassager = "https://passager.welberio.app/";

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        var webView = new WebView(this);
        PassengerWebViewSetup.Apply(webView);
        webView.SetWebViewClient(new PassengerWebViewClient());
        SetContentView(webView);
        webView.LoadUrl(AdressePassager);
        // The discarded task lets OnCreate finish; the prompt completes before the permission flow
        // starts.
        _ = DemarrerAsync();
    }

    private async Task DemarrerAsync()
    {
        await ServerUrlPrompt.ShowIfNeededAsync(this);
        await PermissionFlow.EnsureAndStartAsync(this);
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        if (requestCode != PassengerWebViewSetup.FileChooserRequestCode) return;

        var fichiers = WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data);
        // If the result is OK but carries no file, the pending photo URI is sent instead, so a
        // capture that returns no data still reaches the page.
        if (fichiers is null && resultCode == Result.Ok && PassengerWebViewSetup.PhotoEnAttente is not null)
            fichiers = [PassengerWebViewSetup.PhotoEnAttente];
        PassengerWebViewSetup.FileChooserCallback?.OnReceiveValue(fichiers);
        // Cleared after every result, so a later result cannot reach a stale callback.
        PassengerWebViewSetup.FileChooserCallback = null;
        PassengerWebViewSetup.PhotoEnAttente = null;
    }

    // Le pont de géolocalisation s'installe à chaque page chargée.
    private sealed class PassengerWebViewClient : WebViewClient
    {
        public override void OnPageFinished(WebView? view, string? url)
        {
            base.OnPageFinished(view, url);
            PassengerWebViewSetup.InjecterPontGeolocalisation();
        }
    }
}
