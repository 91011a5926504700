// Stand-in: off Android the BCL's IsAndroidVersionAtLeast is always false; this one answers from the phone's API level.
public static class OperatingSystem
{
    public static bool IsAndroidVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0)
        => StandIn.Phone.Current.ApiLevel >= major;
}
