// Stand-in of Android.App: activities, the application, services, dialogs and notifications on StandIn.Phone.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using StandIn;

namespace Android.App;

/// <summary>
/// Mimics Android.App on top of StandIn.Phone. Here StartActivityForResult hands the intent to the
/// phone's chooser instead of launching another app, and a dialog's answer comes from
/// Phone.PromptAsync and is posted to the main thread.
/// </summary>
public enum Result { Canceled = 0, Ok = -1 }
public enum StartCommandResult { Sticky = 1, NotSticky = 2 }
[Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }
public enum StopForegroundFlags { Remove = 1, Detach = 2 }
public enum NotificationImportance { Low = 2, Default = 3 }
[Flags] public enum PendingIntentFlags { Immutable = 67108864, UpdateCurrent = 134217728 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ApplicationAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ActivityAttribute : Attribute
{
    public bool MainLauncher { get; set; }
    public bool Exported { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ServiceAttribute : Attribute
{
    public bool Enabled { get; set; }
    public bool Exported { get; set; }
    public ForegroundService ForegroundServiceType { get; set; }
}

public class Application : Context
{
    public Application(IntPtr javaReference, JniHandleOwnership transfer) { }
    public static Context Context { get; internal set; } = null!;
    public virtual void OnCreate() { }
}

public class Activity : Context
{
    public View? ContentView { get; private set; }
    protected internal virtual void OnCreate(Bundle? savedInstanceState) { }
    protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }
    public void SetContentView(View? view) => ContentView = view;
    public void RunOnUiThread(Action action) => Phone.RunOnMain(action);
    public virtual void StartActivityForResult(Intent intent, int requestCode) => _ = Phone.Current.ChooseAsync(this, intent, requestCode);
}

public abstract class Service : Context
{
    int? _foregroundId;
    public virtual void OnCreate() { }
    public abstract IBinder? OnBind(Intent? intent);
    public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
    public virtual void OnDestroy() { }
    public void StopSelf() => Phone.Current.StopService(this);

    public void StartForeground(int id, Notification notification)
    {
        _foregroundId = id;
        Phone.Current.Notifications[id] = notification;
        Phone.Print($"[Notification] {notification.Title} : {notification.Text}");
    }

    public void StopForeground(StopForegroundFlags flags)
    {
        if (flags == StopForegroundFlags.Remove && _foregroundId is int id && Phone.Current.Notifications.Remove(id))
            Phone.Print("[Notification retirée]");
        _foregroundId = null;
    }

    [Obsolete("deprecated")]
    public void StopForeground(bool removeNotification) => StopForeground(removeNotification ? StopForegroundFlags.Remove : StopForegroundFlags.Detach);
}

public class AlertDialog : Java.Lang.Object
{
    public event EventHandler? CancelEvent;

    public class Builder(Context context) : Java.Lang.Object
    {
        string? _title, _message;
        bool _cancelable = true;
        readonly List<(string Label, EventHandler<DialogClickEventArgs> Handler, int Which)> _buttons = [];

        public Builder SetTitle(string? title) { _title = title; return this; }
        public Builder SetMessage(string? message) { _message = message; return this; }
        public Builder SetCancelable(bool cancelable) { _cancelable = cancelable; return this; }
        public Builder SetPositiveButton(string? text, EventHandler<DialogClickEventArgs>? handler) => Button(text, handler, -1);
        public Builder SetNegativeButton(string? text, EventHandler<DialogClickEventArgs>? handler) => Button(text, handler, -2);

        Builder Button(string? text, EventHandler<DialogClickEventArgs>? handler, int which)
        {
            _buttons.Add((text ?? "", handler ?? delegate { }, which));
            return this;
        }

        // Affiche le dialogue et rend la main aussitôt ; la réponse arrive ensuite sur le thread principal.
        public AlertDialog? Show()
        {
            var dialog = new AlertDialog();
            _ = AnswerAsync(dialog);
            return dialog;
        }

        async Task AnswerAsync(AlertDialog dialog)
        {
            while (true)
            {
                var answer = await Phone.Current.PromptAsync(_title ?? "", _message, _buttons.Select(b => b.Label).ToArray());
                var button = _buttons.FirstOrDefault(b => b.Label == answer);
                if (button.Label is not null)
                {
                    Phone.Post(() => button.Handler(dialog, new DialogClickEventArgs(button.Which)));
                    return;
                }
                if (_cancelable)
                {
                    Phone.Post(() => dialog.CancelEvent?.Invoke(dialog, EventArgs.Empty));
                    return;
                }
            }
        }
    }
}

public class Notification : Java.Lang.Object
{
    public string? ChannelId { get; init; }
    public string? Title { get; init; }
    public string? Text { get; init; }
    public bool Ongoing { get; init; }
    public PendingIntent? ContentIntent { get; init; }
}

public class NotificationChannel(string id, string name, NotificationImportance importance) : Java.Lang.Object
{
    public string Id => id;
    public string? Description { get; set; }
}

public class NotificationManager : Java.Lang.Object
{
    /// <summary>
    /// Only prints the channel id, whereas Android also registers the channel.
    /// </summary>
    public void CreateNotificationChannel(NotificationChannel channel) => Phone.Print($"[Canal de notification] {channel.Id}");
}

public sealed class PendingIntent : Java.Lang.Object
{
    public Intent? Intent { get; private init; }
    /// <summary>
    /// Ignores context, request code and flags and always returns a new object, unlike Android,
    /// which reuses a matching existing PendingIntent.
    /// </summary>
    public static PendingIntent? GetActivity(Context? context, int requestCode, Intent? intent, PendingIntentFlags flags)
        => new() { Intent = intent };
}
