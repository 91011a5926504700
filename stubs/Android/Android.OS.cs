// Stand-in of Android.OS.
using StandIn;

namespace Android.OS;

/// <summary>
/// PowerManager answers from one phone flag and ignores the package name.
/// </summary>
public interface IParcelable;
public interface IBinder;
public sealed class Bundle : Java.Lang.Object;

public class PowerManager : Java.Lang.Object
{
    public bool IsIgnoringBatteryOptimizations(string? packageName) => Phone.Current.BatteryExempt;
}
