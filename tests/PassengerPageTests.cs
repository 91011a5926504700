/*
 * Tests the passenger WebView setup and the navigator.geolocation bridge it provides: user agent,
 * JavaScript, the geolocation and media permission prompts, single and watched positions, and a
 * file input that can take a camera photo. Scripts run in the page and their results come back as
 * JSON text through PageValueAsync. The fake phone's queued answers, position, last known fix and
 * location switch steer each branch.
 */
using Android.Webkit;
using Microsoft.Maui.Devices.Sensors;
using StandIn;
using Welberio.SuperApp.Maui.Platforms.Android;
using static Welberio.SuperApp.Maui.Tests.Harness;

namespace Welberio.SuperApp.Maui.Tests;

public class PassengerPageTests
{
    /// <summary>
    /// Keeps the allow flag the WebChromeClient passes back, so the test can check that the
    /// geolocation prompt is granted without any user answer.
    /// </summary>
    sealed class Callback : Java.Lang.Object, GeolocationPermissions.ICallback
    {
        public bool? Allowed;
        public void Invoke(string? origin, bool allow, bool retain) => Allowed = allow;
    }

    /// <summary>
    /// The call is left open so each test can close it with or without options; r holds the coords
    /// on success or an object holding only the error code on failure.
    /// </summary>
    const string Position = "var r = undefined; navigator.geolocation.getCurrentPosition(p => r = p.coords, e => r = { code: e.code }";

    [Fact]
    public async Task Setup_UserAgentSuffixOnce_RunsJavaScript_AllowsGeolocationPrompt()
    {
        Fresh();
        var page = await PageAsync();
        PassengerWebViewSetup.Apply(page);
        var callback = new Callback();
        page.WebChromeClient!.OnGeolocationPermissionsShowPrompt("https://passager", callback);

        Assert.EndsWith(" WelberioSuperApp/1.0", page.Settings.UserAgentString);
        // Splitting on the product token leaves exactly one piece after it, so the suffix appears
        // only once.
        Assert.Single(page.Settings.UserAgentString!.Split("WelberioSuperApp/").Skip(1));
        Assert.Equal("4", await page.RunPageScriptAsync("2 + 2"));
        Assert.True(callback.Allowed);
    }

    [Fact]
    public async Task GetCurrentPosition_Success_Refused_MaximumAge_Timeout()
    {
        var phone = Fresh();
        var page = await PageAsync();
        phone.Answer("Refuser");
        await page.RunPageScriptAsync(Position + ");");
        // With location refused, the error callback gets code 1.
        Assert.Equal("{\"code\":1}", await PageValueAsync(page, "r"));

        phone.Granted.UnionWith(LocationPermissions);
        await page.RunPageScriptAsync(Position + ");");
        Assert.StartsWith("{\"latitude\":-22.9,\"longitude\":-43.2,\"accuracy\":8", await PageValueAsync(page, "r"));

        // With no current position, a last fix 5 seconds old is accepted under maximumAge 60000
        // ms. With maximumAge 1000 ms the same fix is too old, and the 100 ms timeout gives code
        // 3.
        phone.Position = null;
        phone.LastKnown = new Fix(48.85, 2.35) { Time = DateTimeOffset.UtcNow.AddSeconds(-5) };
        await page.RunPageScriptAsync(Position + ", { maximumAge: 60000, timeout: 100 });");
        Assert.StartsWith("{\"latitude\":48.85", await PageValueAsync(page, "r"));

        await page.RunPageScriptAsync(Position + ", { maximumAge: 1000, timeout: 100 });");
        Assert.Equal("{\"code\":3}", await PageValueAsync(page, "r"));
    }

    [Fact]
    public async Task WatchPosition_SharesOneListening_UntilBothCleared_LocationOffGivesCode2()
    {
        var phone = Fresh(Device, LocationPermissions);
        var page = await PageAsync();
        await page.RunPageScriptAsync("var a = [], b = []; var w1 = navigator.geolocation.watchPosition(p => a.push(p.coords.latitude), e => a.push(e.code));"
            + "var w2 = navigator.geolocation.watchPosition(p => b.push(p.coords.latitude), e => b.push(e.code));");
        await Until(() => Geolocation.Default.IsListeningForeground);

        Geolocation.Default.Fix(new Fix(48.85, 2.35));
        // The expression stays null until each array holds two values: the phone's current
        // latitude, then the injected fix.
        Assert.Equal("[[-22.9,48.85],[-22.9,48.85]]", await PageValueAsync(page, "a.length + b.length == 4 ? [a, b] : null"));
        await page.RunPageScriptAsync("navigator.geolocation.clearWatch(w1);");
        await Phone.SettleAsync();
        // Clearing w1 alone keeps the listening going, because w2 is still active.
        Assert.True(Geolocation.Default.IsListeningForeground);

        Geolocation.Default.SetLocationEnabled(false);
        // Turning location off sends code 2 only to b, the remaining watch, while a stays at two
        // entries.
        Assert.Equal("2", await PageValueAsync(page, "b.length == 3 && a.length == 2 ? b[2] : null"));
        await page.RunPageScriptAsync("navigator.geolocation.clearWatch(w2);");
        await Phone.SettleAsync();
        Assert.False(Geolocation.Default.IsListeningForeground);
    }

    [Fact]
    public async Task WatchClearedWhilePermissionPending_NeverListens()
    {
        var phone = Fresh();
        var page = await PageAsync();
        await page.RunPageScriptAsync("var w = navigator.geolocation.watchPosition(p => 0);");
        await Until(() => phone.Prompts.Count == 1);
        // The watch is cleared while its permission prompt is still open, so granting afterwards
        // must not start listening.
        await page.RunPageScriptAsync("navigator.geolocation.clearWatch(w);");
        phone.Answer("Autoriser");
        await Phone.SettleAsync();
        Assert.False(Geolocation.Default.IsListeningForeground);
    }

    [Fact]
    public async Task CameraRequest_GrantedOrDenied_OtherResourceGranted()
    {
        var phone = Fresh();
        var page = await PageAsync();
        phone.Answer("Refuser", "Autoriser");

        // The first video request meets the queued refusal and the second is granted; the other
        // resource is granted with no prompt, which leaves two prompts.
        Assert.False(await page.RequestMediaAsync(PermissionRequest.ResourceVideoCapture));
        Assert.True(await page.RequestMediaAsync(PermissionRequest.ResourceVideoCapture));
        Assert.True(await page.RequestMediaAsync("android.webkit.resource.PROTECTED_MEDIA_ID"));
        Assert.Equal(2, phone.Prompts.Count);
    }

    [Fact]
    public async Task FileInput_AsksCameraFirst_ThenPhotoReachesPage_CancelGivesNull()
    {
        var phone = Fresh();
        var page = await PageAsync();
        phone.Answer("Autoriser", "Annuler");
        // The camera prompt comes before the chooser, and cancelling the chooser returns null to
        // the page.
        Assert.Null(await page.TapFileInputAsync());
        Assert.Equal(["Autoriser l'accès : CAMERA ? > Autoriser | Refuser", "Choisir une photo > CHEMIN d'un fichier | Annuler"], phone.Prompts);

        phone.Answer("Appareil photo");
        var photo = await page.TapFileInputAsync();

        // The photo reaches the page as a one-item list holding a content URI under the app's file
        // provider.
        Assert.Matches(@"^\[content://com\.superappzaza\.welberio\.fileprovider/photos/photo_\d+_\d+\.jpg\]$", photo);
        await Phone.SettleAsync();
        // The file behind that URI must have 0xFF as its first byte, and PhotoEnAttente must be
        // cleared once the photo has been delivered.
        Assert.Equal(0xFF, File.ReadAllBytes(phone.ContentFiles[photo!.Trim('[', ']')])[0]);
        Assert.Null(PassengerWebViewSetup.PhotoEnAttente);
    }
}
