using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using AndroidUri = Android.Net.Uri;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Welberio.SuperApp.Maui.Services;

namespace Welberio.SuperApp.Maui.Platforms.Android;

/// <summary>
/// Demandes de permission de l'application : localisation, caméra, micro et
/// notifications.
///
/// Au lancement, la collecte de mesures réseau ne démarre qu'après le
/// consentement de l'utilisateur et l'accord de la localisation. Les
/// notifications sont demandées ensuite et ne conditionnent rien.
/// </summary>
public static class PermissionFlow
{
    // Une seule demande de micro par lancement : le premier appel à
    // EnsureMicrophoneForCallsAsync() pose le flag, les suivants sortent
    // immédiatement sans afficher un second dialogue.
    private static bool _microDemandeCeLancement;

    /// <summary>
    /// Localisation pour la carte. Rend true si la permission est accordée et
    /// n'affiche jamais d'erreur.
    /// </summary>
    public static async Task<bool> EnsureLocationForMapAsync()
    {
        // Any exception from the check or request counts as a refusal, so the map caller only ever
        // sees true or false.
        try
        {
            if (await RequestLocationAsync())
            {
                Log("Localisation accordée (carte).");
                return true;
            }
            Log("Localisation refusée : la carte ne pourra pas se localiser.");
            return false;
        }
        catch (Exception ex)
        {
            Log($"Demande de localisation interrompue : {ex}");
            return false;
        }
    }

    /// <summary>
    /// Si la localisation du téléphone est éteinte, propose d'ouvrir les
    /// réglages système pour l'allumer.
    /// </summary>
    public static Task EnsureLocationServiceEnabledAsync(Activity activity)
    {
        try
        {
            // If the location service cannot be read, this treats location as on and shows no
            // dialog.
            if (EstLocalisationAllumee(activity))
            {
                Log("Service de localisation allumé.");
                return Task.CompletedTask;
            }
            Log("Service de localisation ÉTEINT : proposition d'ouvrir les réglages.");
            // The returned task completes when the dialog closes by either button or by cancel. It
            // does not wait for the user to come back from the settings.
            return ProposerAsync(
                activity,
                "Activer la localisation",
                "La localisation de votre téléphone est désactivée. WelbeRio ne pourra pas vous situer sur la carte ni proposer votre position de départ.\n\n"
                + "Activez-la dans les réglages, puis revenez à l'application.",
                "Ouvrir les réglages",
                () => activity.StartActivity(new Intent(global::Android.Provider.Settings.ActionLocationSourceSettings)));
        }
        catch (Exception ex)
        {
            Log($"Vérification du service de localisation interrompue : {ex}");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Après un refus de la localisation, explique ce qui ne marchera pas et
    /// propose d'ouvrir les réglages de l'application.
    /// </summary>
    public static Task ExpliquerRefusLocalisationAsync(Activity activity)
    {
        try
        {
            return ProposerAsync(
                activity,
                "Localisation refusée",
                "Sans accès à votre position, la carte ne pourra pas vous situer et vous devrez saisir votre adresse de départ à la main.\n\n"
                + "Vous pouvez l'autoriser dans les réglages de l'application.",
                "Ouvrir les réglages",
                () =>
                {
                    // The package: URI opens this application's own details page, where the user
                    // can grant the refused permission.
                    var intent = new Intent(
                        global::Android.Provider.Settings.ActionApplicationDetailsSettings,
                        AndroidUri.Parse("package:" + activity.PackageName));
                    activity.StartActivity(intent);
                });
        }
        catch (Exception ex)
        {
            Log($"Explication du refus interrompue : {ex}");
            return Task.CompletedTask;
        }
    }

    private static bool EstLocalisationAllumee(Activity activity)
    {
        var manager = (LocationManager?)activity.GetSystemService(Context.LocationService);
        // A missing LocationManager counts as "on", so a device without the service never gets a
        // dialog it cannot act on.
        if (manager is null) return true;
        // IsLocationEnabled exists only from API 28. Older versions count location as on when
        // either the GPS or the network provider is enabled.
        if (OperatingSystem.IsAndroidVersionAtLeast(28))
        {
            return manager.IsLocationEnabled;
        }
        return manager.IsProviderEnabled(LocationManager.GpsProvider)
            || manager.IsProviderEnabled(LocationManager.NetworkProvider);
    }

    private static Task ProposerAsync(Activity activity, string titre, string message, string libelleAction, Action action)
    {
        // The task completes exactly once. TrySetResult lets the button, cancel and failure paths
        // race without throwing on a second completion.
        var tcs = new TaskCompletionSource();
        activity.RunOnUiThread(() =>
        {
            try
            {
                var dialog = new AlertDialog.Builder(activity)
                    .SetTitle(titre)
                    .SetMessage(message)
                    .SetPositiveButton(libelleAction, (_, _) =>
                    {
                        try
                        {
                            // A failing settings intent is only logged. The dialog still completes
                            // the task, so the caller never stays waiting.
                            action();
                        }
                        catch (Exception ex)
                        {
                            Log($"Ouverture des réglages impossible : {ex}");
                        }
                        tcs.TrySetResult();
                    })
                    .SetNegativeButton("Plus tard", (_, _) => tcs.TrySetResult())
                    .SetCancelable(true)
                    .Show();
                // Cancel (back key or tap outside) goes through CancelEvent and not through a
                // button, so without this handler the task would never complete.
                if (dialog is not null)
                {
                    dialog.CancelEvent += (_, _) => tcs.TrySetResult();
                }
            }
            catch
            {
                // If the dialog cannot be built or shown, the task completes at once and the
                // caller moves on as if "Plus tard" had been chosen.
                tcs.TrySetResult();
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Caméra pour « Prendre une photo » : un refus laisse seulement la galerie.
    /// </summary>
    public static async Task EnsureCameraForSiteAsync()
    {
        try
        {
            if (await EnsureCameraAsync())
            {
                Log("Caméra accordée.");
                return;
            }
            Log("Caméra refusée : « Prendre une photo » se limitera à la galerie.");
        }
        catch (Exception ex)
        {
            Log($"Demande caméra interrompue : {ex}");
        }
    }

    /// <summary>
    /// Micro pour les appels dans l'application. Une courte explication précède
    /// la demande système, une seule fois par lancement ; après un refus
    /// définitif, plus aucune demande n'est faite.
    /// </summary>
    public static async Task EnsureMicrophoneForCallsAsync(Activity activity)
    {
        TaskCompletionSource<bool>? tcs = null;
        try
        {
            // This flag is only set after the early exits below, so a launch where the micro was
            // already granted or permanently refused can still ask later in the same launch.
            if (_microDemandeCeLancement) return;
            if (await Permissions.CheckStatusAsync<Permissions.Microphone>()
                    == PermissionStatus.Granted) return;
            // The stored flag with no rationale to show means the system will no longer display
            // the dialog. Asking again would return a refusal without any UI.
            if (Preferences.Default.Get("micro_deja_demande", defaultValue: false)
                && !AndroidX.Core.App.ActivityCompat.ShouldShowRequestPermissionRationale(
                    activity, global::Android.Manifest.Permission.RecordAudio))
            {
                Log("Micro refusé définitivement : pas de nouvelle demande (réglages Android).");
                return;
            }
            // The flag is set before the explanation is shown, so "Plus tard" also uses up this
            // launch's only request.
            _microDemandeCeLancement = true;

            tcs = new TaskCompletionSource<bool>();
            activity.RunOnUiThread(() =>
            {
                try
                {
                    new AlertDialog.Builder(activity)
                        .SetTitle("Appels dans WelbeRio")
                        .SetMessage(
                            "Pour appeler votre chauffeur et recevoir ses appels directement dans WelbeRio, "
                            + "sans échanger vos numéros, l'application a besoin du micro.\n\n"
                            + "Il n'est utilisé que pendant un appel.")
                        .SetPositiveButton("Continuer", (_, _) => tcs.TrySetResult(true))
                        .SetNegativeButton("Plus tard", (_, _) => tcs.TrySetResult(false))
                        .SetCancelable(false)
                        .Show();
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            });

            if (!await tcs.Task)
            {
                Log("Micro : « Plus tard ».");
                return;
            }
            // The stored flag is set only after "Continuer", just before the first system request.
            // "Plus tard" therefore never counts as having asked.
            Preferences.Default.Set("micro_deja_demande", true);
            await EnsureMicrophoneAsync();
        }
        catch (Exception ex)
        {
            Log($"Demande du micro interrompue : {ex}");
        }
    }

    /// <summary>
    /// Caméra pour « Prendre une photo ».
    /// </summary>
    public static Task<bool> EnsureCameraAsync()
    {
        return DemanderAsync<Permissions.Camera>();
    }

    /// <summary>
    /// Demande système du micro.
    /// </summary>
    public static Task<bool> EnsureMicrophoneAsync()
    {
        return DemanderAsync<Permissions.Microphone>();
    }

    /// <summary>
    /// Demande système de la localisation pendant l'utilisation.
    /// </summary>
    public static Task<bool> EnsureLocationAsync()
    {
        // Unlike RequestLocationAsync, this goes through DemanderAsync, so it runs on the main
        // thread and turns exceptions into false.
        return DemanderAsync<Permissions.LocationWhenInUse>();
    }

    /// <summary>
    /// Vérifie la permission et, si elle manque, la demande sur le fil principal.
    /// Rend true si elle est accordée ; une erreur compte pour un refus.
    /// </summary>
    private static Task<bool> DemanderAsync<TPermission>()
        where TPermission : Permissions.BasePermission, new()
    {
        // Permission requests must start from the main thread. This wrapper lets callers on any
        // thread use it.
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                var statut = await Permissions.CheckStatusAsync<TPermission>();
                if (statut != PermissionStatus.Granted)
                {
                    statut = await Permissions.RequestAsync<TPermission>();
                }
                var accordee = statut == PermissionStatus.Granted;
                Log($"{typeof(TPermission).Name} : {(accordee ? "accordée" : "refusée")}.");
                return accordee;
            }
            catch (Exception ex)
            {
                Log($"Demande {typeof(TPermission).Name} interrompue : {ex}");
                return false;
            }
        });
    }

    public static async Task EnsureAndStartAsync(Activity activity)
    {
        try
        {
            // Le consentement se pose avant de demander quoi que ce soit.
            if (ConsentStore.IsUnanswered)
            {
                // The answer is stored, refusal included, so the dialog appears only while no
                // answer has been recorded.
                var accepté = await AskConsentAsync(activity);
                ConsentStore.IsGranted = accepté;
                Log("Consentement " + (accepté ? "accordé" : "refusé") + ".");
            }

            if (!ConsentStore.IsGranted)
            {
                Log("Collecte non démarrée : consentement refusé.");
                return;
            }

            // Notifications, the battery exemption and the service start only after consent and
            // location have both been granted. A refusal at either step stops the sequence here.
            if (!await RequestLocationAsync())
            {
                Log("Collecte non démarrée : localisation précise refusée.");
                return;
            }

            await RequestNotificationsAsync();
            // This opens a system screen without waiting for its outcome, and the service starts
            // right after whatever the user chooses.
            RequestBatteryExemption(activity);
            NetScanForegroundService.Start(activity);
            Log("Service de collecte démarré.");
        }
        catch (Exception ex)
        {
            Log($"Séquence interrompue : {ex}");
        }
    }

    private static void Log(string message)
    {
        global::Android.Util.Log.Info(LogcatLoggerProvider.Tag, $"[PermissionFlow] {message}");
    }

    private static Task<bool> AskConsentAsync(Activity activity)
    {
        var tcs = new TaskCompletionSource<bool>();
        activity.RunOnUiThread(() =>
        {
            try
            {
                // Not cancelable, so only the two buttons can close it. Back or a tap outside
                // cannot leave the answer undefined.
                new AlertDialog.Builder(activity)
                    .SetTitle("Mesure du réseau mobile")
                    .SetMessage(
                        "WELBERIO peut relever la qualité du réseau mobile (niveau de signal, opérateur, technologie), votre position et le niveau de batterie de votre téléphone.\n\n"
                        + "Ces relevés servent à cartographier la couverture réseau et à améliorer le service. Ils sont conservés 90 jours.\n\n"
                        + "Vous pouvez refuser : l'application fonctionnera normalement.")
                    .SetPositiveButton("Accepter", (_, _) => tcs.TrySetResult(true))
                    .SetNegativeButton("Refuser", (_, _) => tcs.TrySetResult(false))
                    .SetCancelable(false)
                    .Show();
            }
            catch
            {
                // Si le dialogue ne peut pas s'afficher, on retient le refus :
                // le consentement ne se présume pas.
                tcs.TrySetResult(false);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Exceptions propagate here. EnsureLocationForMapAsync and EnsureAndStartAsync each catch them
    /// and count them as a refusal.
    /// </summary>
    private static async Task<bool> RequestLocationAsync()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
        return status == PermissionStatus.Granted;
    }

    private static async Task RequestNotificationsAsync()
    {
        // Below API 33 there is no runtime notification permission to request, so nothing is
        // asked.
        if (!OperatingSystem.IsAndroidVersionAtLeast(33)) return;      // demandées à l'exécution
        try
        {
            await Permissions.RequestAsync<Permissions.PostNotifications>();
        }
        catch
        {
            // Sans notifications, la collecte continue : la notification du
            // service de premier plan existe mais son absence n'est pas fatale.
        }
    }

    private static void RequestBatteryExemption(Activity activity)
    {
        try
        {
            if (!OperatingSystem.IsAndroidVersionAtLeast(23)) return;
            var power = (PowerManager?)activity.GetSystemService(Context.PowerService);
            // Returning early when already exempt avoids sending the user to the system screen on
            // every launch.
            if (power is null || power.IsIgnoringBatteryOptimizations(activity.PackageName)) return;

            var intent = new Intent(global::Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
            intent.SetData(AndroidUri.Parse("package:" + activity.PackageName));
            activity.StartActivity(intent);
        }
        catch
        {
            // Facultatif : le service tient déjà en tant que service de premier plan.
        }
    }
}
