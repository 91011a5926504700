// Stand-in of small Android namespaces: Provider, Locations, Util, Manifest, Runtime, Views.
using StandIn;

namespace Android.Provider
{
    /// <summary>
    /// LocationManager here answers both IsLocationEnabled and IsProviderEnabled from one phone
    /// flag, so every provider reports the same state, while Android tracks each provider
    /// separately.
    /// </summary>
    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
    }

    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";
        public bool IsLocationEnabled => Phone.Current.LocationEnabled;
        public bool IsProviderEnabled(string provider) => Phone.Current.LocationEnabled;
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);

        /// <summary>
        /// Returns the formatted line's length, where Android returns the bytes written.
        /// </summary>
        static int Write(char priority, string tag, string msg)
        {
            var line = $"{priority}/{tag}: {msg}";
            lock (Phone.Current.Logcat) Phone.Current.Logcat.Add(line);
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.Views
{
    public class View(Android.Content.Context? context) : Java.Lang.Object
    {
        public Android.Content.Context? Context => context;
    }
}
