// Stand-in of Android.Content.PM.
namespace Android.Content.PM;

/// <summary>
/// GetLaunchIntentForPackage here always returns a MAIN intent; Android returns null for unknown
/// packages.
/// </summary>
public enum Permission { Denied = -1, Granted = 0 }

[Flags]
public enum ForegroundService { TypeLocation = 8 }

public class PackageManager : Java.Lang.Object
{
    public Intent? GetLaunchIntentForPackage(string packageName) => new(Intent.ActionMain);
}
