/*
 * Tests the app's launch path on a fake phone whose prompt answers are queued before launch. They
 * then check what the launch leaves behind: the scan service and its ongoing notification, the
 * stored consent, the battery request, the passenger page and its injected geolocation object, and
 * the logcat lines. Each test starts from Fresh(), and Until polls a condition so that
 * asynchronous launch work can finish before the asserts run.
 */
using Microsoft.Extensions.Logging;
using StandIn;
using Welberio.SuperApp.Maui.Platforms.Android;
using Welberio.SuperApp.Maui.Services;
using static Welberio.SuperApp.Maui.Tests.Harness;

namespace Welberio.SuperApp.Maui.Tests;

public class LaunchTests
{
    [Fact]
    public async Task FirstLaunchAccepted_RunsServiceWithFirstRound_SecondLaunchAsksNothing()
    {
        var phone = Fresh();
        phone.Answer("Accepter", "Autoriser", "Autoriser");
        var page = (Android.Webkit.WebView)Launch().ContentView!;

        // The wait needs both the running service and two stored rows, because the first round
        // writes its rows after the service has started.
        await Until(() => phone.Services.ContainsKey(typeof(NetScanForegroundService)) && Rows().Count == 2);
        Assert.True(phone.Notifications.Values.Single().Ongoing);
        Assert.True(ConsentStore.IsGranted);
        Assert.Contains(phone.StartedActivities, i => i.Action == Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
        Assert.Equal(MainActivity.AdressePassager, page.Url);
        Assert.Equal("\"object\"", await PageValueAsync(page, "typeof window.__welberioGeo"));

        // The second launch must add no prompt, so the count stays at the three answers queued for
        // the first launch.
        Launch();
        await Phone.SettleAsync();
        Assert.Equal(3, phone.Prompts.Count);
    }

    [Fact]
    public async Task ConsentRefused_NoLocationPromptNoService_NotAskedAgain()
    {
        var phone = Fresh();
        phone.Answer("Refuser");
        Launch();
        // Waits until the refusal is stored, so the second launch starts from that stored answer.
        await Until(() => !ConsentStore.IsUnanswered);
        Launch();
        await Phone.SettleAsync();

        Assert.Single(phone.Prompts);
        Assert.False(ConsentStore.IsGranted);
        Assert.Empty(phone.Services);
    }

    [Fact]
    public async Task LocationRefused_NoService()
    {
        var phone = Fresh();
        phone.Answer("Accepter", "Refuser");
        Launch();
        // Two prompts means consent and then location; the logcat line shows that the refusal path
        // ran before the empty checks below.
        await Until(() => phone.Prompts.Count == 2 && phone.Logcat.Any(l => l.Contains("localisation précise refusée")));
        await Phone.SettleAsync();

        Assert.Empty(phone.Services);
        Assert.Empty(phone.Notifications);
    }

    [Fact]
    public async Task StopIntent_StopsServiceAndRemovesNotification()
    {
        // Location and notification permissions go to Fresh and consent is set directly, so this
        // launch needs no queued answers.
        var phone = Fresh(Device, [.. LocationPermissions, Android.Manifest.Permission.PostNotifications]);
        ConsentStore.IsGranted = true;
        var activity = Launch();
        await Until(() => phone.Notifications.Count == 1);

        NetScanForegroundService.Stop(activity);
        await Phone.SettleAsync();

        Assert.Empty(phone.Services);
        Assert.Empty(phone.Notifications);
    }

    [Fact]
    public void LogcatLogger_CutsCategory_MapsLevels_AppendsException()
    {
        var phone = Fresh();
        var logger = new LogcatLoggerProvider().CreateLogger("Welberio.SuperApp.Maui.Services.NetScanCollector");

        logger.LogDebug("d");
        logger.LogInformation("i");
        logger.LogWarning("w");
        logger.LogError(new InvalidOperationException("panne"), "e");
        logger.LogCritical("c");

        Assert.Equal(["D/WELBERIO: [NetScanCollector] d", "I/WELBERIO: [NetScanCollector] i", "W/WELBERIO: [NetScanCollector] w"], phone.Logcat.Take(3));
        Assert.StartsWith("E/WELBERIO: [NetScanCollector] e\nSystem.InvalidOperationException: panne", phone.Logcat[3]);
        Assert.Equal("E/WELBERIO: [NetScanCollector] c", phone.Logcat[4]);
    }
}
