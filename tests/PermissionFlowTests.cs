/*
 * Calls PermissionFlow's entry points directly, outside a launch, and checks which dialogs appear,
 * in what order, and which settings screens are started. Each queued answer is taken by the next
 * prompt, so the prompt counts show when a call asked nothing.
 */
using System.Reflection;
using Android.App;
using Microsoft.Maui.Devices.Sensors;
using StandIn;
using Welberio.SuperApp.Maui.Platforms.Android;
using static Welberio.SuperApp.Maui.Tests.Harness;
using Settings = Android.Provider.Settings;

namespace Welberio.SuperApp.Maui.Tests;

public class PermissionFlowTests
{
    [Fact]
    public async Task LocationForMap_TrueWhenGranted_FalseWhenRefused()
    {
        var phone = Fresh();
        phone.Answer("Refuser", "Autoriser");

        Assert.False(await PermissionFlow.EnsureLocationForMapAsync());
        Assert.True(await PermissionFlow.EnsureLocationForMapAsync());
        Assert.True(await PermissionFlow.EnsureLocationForMapAsync());
        // Refused, then granted, then a third call that finds the permission already granted and
        // asks nothing, so there are only two prompts.
        Assert.Equal(2, phone.Prompts.Count);
    }

    [Fact]
    public async Task LocationServiceOff_OffersSettings_LaterAndCancelCloseWithout()
    {
        var phone = Fresh();
        var activity = new Activity();
        await PermissionFlow.EnsureLocationServiceEnabledAsync(activity);
        // With location on, no dialog is shown.
        Assert.Empty(phone.Prompts);

        Geolocation.Default.SetLocationEnabled(false);
        // "Plus tard" and "retour" both close the dialog without opening settings; only the third
        // answer starts the location settings screen.
        phone.Answer("Plus tard", "retour", "Ouvrir les réglages");
        await PermissionFlow.EnsureLocationServiceEnabledAsync(activity);
        await PermissionFlow.EnsureLocationServiceEnabledAsync(activity);
        Assert.Empty(phone.StartedActivities);
        await PermissionFlow.EnsureLocationServiceEnabledAsync(activity);

        Assert.Equal(3, phone.Prompts.Count);
        Assert.Equal(Settings.ActionLocationSourceSettings, phone.StartedActivities.Single().Action);
    }

    [Fact]
    public async Task RefusalExplained_OpensAppDetails()
    {
        var phone = Fresh();
        phone.Answer("Ouvrir les réglages");
        await PermissionFlow.ExpliquerRefusLocalisationAsync(new Activity());

        var intent = phone.StartedActivities.Single();
        // The details screen is opened for the app's own package URI.
        Assert.Equal((Settings.ActionApplicationDetailsSettings, "package:com.superappzaza.welberio"), (intent.Action, intent.Data?.ToString()));
    }

    [Fact]
    public async Task CameraForSite_AsksTheCamera()
    {
        var phone = Fresh();
        phone.Answer("Autoriser");
        await PermissionFlow.EnsureCameraForSiteAsync();

        Assert.Contains(Android.Manifest.Permission.Camera, phone.Granted);
    }

    [Fact]
    public async Task MicrophoneForCalls_OncePerLaunch_LaterNotCounted_NoDialogAfterPermanentRefusal()
    {
        var phone = Fresh();
        var activity = new Activity();
        // The per-launch flag is reset by reflection, so each NewLaunchAsync acts like a new app
        // start on the same phone.
        var dejaDemande = typeof(PermissionFlow).GetField("_microDemandeCeLancement", BindingFlags.NonPublic | BindingFlags.Static)!;
        async Task NewLaunchAsync(params string[] answers)
        {
            dejaDemande.SetValue(null, false);
            phone.Answer(answers);
            await PermissionFlow.EnsureMicrophoneForCallsAsync(activity);
        }

        await NewLaunchAsync("Plus tard");
        // Answering "Plus tard" still uses up this launch's one ask, so a second call in the same
        // launch shows nothing.
        await PermissionFlow.EnsureMicrophoneForCallsAsync(activity);
        Assert.Single(phone.Prompts);

        // Each of these launches shows the explanation and then the system prompt, which adds two
        // prompts per launch.
        await NewLaunchAsync("Continuer", "Refuser");
        await NewLaunchAsync("Continuer", "Refuser");
        Assert.Equal(["Appels dans WelbeRio", "Appels dans WelbeRio", "Autoriser l'accès : RECORD_AUDIO ?", "Appels dans WelbeRio", "Autoriser l'accès : RECORD_AUDIO ?"],
            phone.Prompts.Select(p => p.Split(" > ")[0]));

        // No answers are queued and the count stays at five: after the repeated refusal, a new
        // launch shows no dialog at all.
        await NewLaunchAsync();
        Assert.Equal(5, phone.Prompts.Count);
    }
}
