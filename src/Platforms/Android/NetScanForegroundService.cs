/*
 * Runs an Android started service that keeps a low-priority ongoing notification up while a
 * NetScanCollector from the MAUI service container runs. The static Start and Stop helpers send
 * intents carrying the start or stop action. OnStartCommand either tears everything down or
 * creates the channel, enters the foreground and starts the collector. StopCollecting serves the
 * stop action, start failures and OnDestroy alike.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Welberio.SuperApp.Maui.Services;
using AndroidX.Core.App;
using Service = Android.App.Service;

namespace Welberio.SuperApp.Maui.Platforms.Android;

/// <summary>
/// Service au premier plan de collecte de la qualité du réseau mobile : une notification
/// `ongoing` accompagne la mesure pendant les trajets. `START_STICKY` permet à Android
/// de relancer le service ; seul un arrêt explicite (action d'arrêt ou destruction du
/// service) stoppe la collecte.
/// </summary>
[Service(Enabled = true, Exported = false, ForegroundServiceType = ForegroundService.TypeLocation)]
public class NetScanForegroundService : Service
{
    private const string ChannelId = "netscan_collect";
    private const int NotificationId = 7301;
    public const string ActionStart = "com.superappzaza.welberio.NETSCAN_START";
    public const string ActionStop  = "com.superappzaza.welberio.NETSCAN_STOP";

    private NetScanCollector? _collector;

    public override IBinder? OnBind(Intent? intent) => null;

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        // The stop action returns NotSticky, so Android does not recreate a service that was asked
        // to stop.
        if (intent?.Action == ActionStop)
        {
            StopCollecting();
            return StartCommandResult.NotSticky;
        }
        try
        {
            CreateChannel();
            // The channel must exist before posting on Android 8+, and StartForeground has to
            // follow StartForegroundService promptly or the system stops the app.
            StartForeground(NotificationId, BuildNotification());

            // The collector is looked up once per service instance; if it is not registered, the
            // service stays in the foreground without collecting.
            _collector ??= Microsoft.Maui.IPlatformApplication.Current?.Services?
                .GetService(typeof(NetScanCollector)) as NetScanCollector;
            _collector?.Start();
        }
        catch (Exception)
        {
            // Android 12+ refuse le démarrage de service au premier plan depuis un
            // récepteur en arrière-plan (ex. BootCompletedReceiver) :
            // ForegroundServiceStartNotAllowedException. Arrêt propre plutôt qu'un
            // plantage.
            StopCollecting();
            return StartCommandResult.NotSticky;
        }
        return StartCommandResult.Sticky;
    }

    public override void OnDestroy()
    {
        StopCollecting();
        base.OnDestroy();
    }

    private void StopCollecting()
    {
        _collector?.Stop();
        // API 24 added the flags overload; older versions take the boolean form.
        if (OperatingSystem.IsAndroidVersionAtLeast(24))
            StopForeground(StopForegroundFlags.Remove);
        else
#pragma warning disable CS0618 // StopForeground(bool) obsolète depuis l'API 24
            StopForeground(true);
#pragma warning restore CS0618
        StopSelf();
    }

    private void CreateChannel()
    {
        // Notification channels exist only from API 26.
        if (!OperatingSystem.IsAndroidVersionAtLeast(26)) return;
        var manager = (NotificationManager?)GetSystemService(NotificationService);
        if (manager is null) return;
        var channel = new NotificationChannel(ChannelId, "Mesure réseau", NotificationImportance.Low)
        {
            Description = "Mesure de la qualité du réseau mobile pendant vos trajets."
        };
        manager.CreateNotificationChannel(channel);
    }

    private Notification BuildNotification()
    {
        Intent? activityIntent = PackageManager?.GetLaunchIntentForPackage(PackageName!);
        PendingIntent? pendingIntent = null;
        if (activityIntent is not null)
        {
            // From API 31 a PendingIntent must state its mutability, so Immutable is added there.
            var flags = OperatingSystem.IsAndroidVersionAtLeast(31)
                ? PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable
                : PendingIntentFlags.UpdateCurrent;
            pendingIntent = PendingIntent.GetActivity(this, 0, activityIntent, flags);
        }

        var builder = new NotificationCompat.Builder(this, ChannelId);
        builder.SetContentTitle("WELBERIO");
        builder.SetContentText("Mesure du réseau mobile active");
        builder.SetSmallIcon(17301561);
        builder.SetOngoing(true);
        builder.SetPriority(NotificationCompat.PriorityLow);
        if (pendingIntent is not null)
            builder.SetContentIntent(pendingIntent);
        // A null build throws; inside OnStartCommand this lands in the catch and stops the
        // service.
        return builder.Build() ?? throw new InvalidOperationException("Notification du service de collecte non construite.");
    }

    public static void Start(Context context)
    {
        Intent intent = new Intent(context, typeof(NetScanForegroundService)).SetAction(ActionStart)!;
        // From API 26 the service must be started with StartForegroundService, which obliges it to
        // call StartForeground.
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
            context.StartForegroundService(intent);
        else
            context.StartService(intent);
    }

    public static void Stop(Context context)
    {
        // Stopping goes through StartService with the stop action, so OnStartCommand runs
        // StopCollecting; a service that was not running is created only to stop again.
        Intent intent = new Intent(context, typeof(NetScanForegroundService)).SetAction(ActionStop)!;
        context.StartService(intent);
    }
}
