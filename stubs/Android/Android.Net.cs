// Stand-in of Android.Net.
using StandIn;

namespace Android.Net;

/// <summary>
/// Uri here only keeps its text; Parse(null) gives an empty Uri, where Android throws.
/// </summary>
public sealed class Uri : Java.Lang.Object, Android.OS.IParcelable
{
    readonly string _text;
    Uri(string text) => _text = text;
    public static Uri Parse(string? uriString) => new(uriString ?? "");
    public override string ToString() => _text;
}

public class ConnectivityManager : Java.Lang.Object
{
    public bool IsActiveNetworkMetered => Phone.Current.Metered;
}
