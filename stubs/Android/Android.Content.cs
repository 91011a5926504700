// Stand-in of Android.Content: contexts with their system services, intents, dialog events.
using Android.App;
using Android.Locations;
using Android.Net;
using Android.OS;
using Android.Telephony;
using StandIn;

namespace Android.Content;

/// <summary>
/// Context members read or act on the simulated phone. GetSystemService builds a new manager on
/// every call and gives null for unknown names.
/// </summary>
public abstract class Context : Java.Lang.Object
{
    public const string ConnectivityService = "connectivity";
    public const string LocationService = "location";
    public const string NotificationService = "notification";
    public const string PowerService = "power";
    public const string TelephonyService = "phone";

    public string? PackageName => Phone.Current.PackageName;
    public PM.PackageManager? PackageManager => new();
    public Java.IO.File? CacheDir => new(Phone.Current.CacheDir);

    public Java.Lang.Object? GetSystemService(string name) => name switch
    {
        ConnectivityService => new ConnectivityManager(),
        LocationService => new LocationManager(),
        NotificationService => new NotificationManager(),
        PowerService => new PowerManager(),
        TelephonyService => new TelephonyManager(),
        _ => null,
    };

    public ComponentName? StartService(Intent? service) => Phone.Current.StartService(service!);
    public ComponentName? StartForegroundService(Intent? service) => Phone.Current.StartService(service!);
    public void StartActivity(Intent? intent) => Phone.Current.StartActivity(intent!);
}

public sealed class ComponentName(string pkg, string cls) : Java.Lang.Object
{
    public override string ToString() => $"{pkg}/{cls}";
}

[Flags]
public enum ActivityFlags { GrantWriteUriPermission = 2 }

public class Intent : Java.Lang.Object, IParcelable
{
    public const string ActionChooser = "android.intent.action.CHOOSER";
    public const string ActionGetContent = "android.intent.action.GET_CONTENT";
    public const string ActionMain = "android.intent.action.MAIN";
    public const string ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";
    public const string ExtraIntent = "android.intent.extra.INTENT";

    public Intent() { }
    public Intent(string? action) => Action = action;
    public Intent(string? action, Android.Net.Uri? uri) : this(action) => Data = uri;
    public Intent(Context? packageContext, Type type) => ComponentType = type;

    public string? Action { get; private set; }
    public Android.Net.Uri? Data { get; private set; }
    public ActivityFlags Flags { get; private set; }
    public Type? ComponentType { get; }
    public Dictionary<string, object?> Extras { get; } = [];

    public Intent? SetAction(string? action) { Action = action; return this; }
    public Intent SetData(Android.Net.Uri? data) { Data = data; return this; }
    public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
    public Intent PutExtra(string? name, IParcelable? value) { Extras[name!] = value; return this; }
    public Intent PutExtra(string? name, IParcelable[]? value) { Extras[name!] = value; return this; }
    /// <summary>
    /// Only the image-capture action resolves here, to a fixed camera component. Every other intent
    /// gives null, whereas Android resolves any action an installed app handles.
    /// </summary>
    public ComponentName? ResolveActivity(PM.PackageManager pm)
        => Action == Android.Provider.MediaStore.ActionImageCapture ? new ComponentName("com.android.camera", "Camera") : null;

    public static Intent CreateChooser(Intent? target, string? title)
        => new Intent(ActionChooser).PutExtra(ExtraIntent, target);
}

public class DialogClickEventArgs(int which) : EventArgs
{
    public int Which => which;
}
