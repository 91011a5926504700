// Stand-in of MAUI Essentials: main thread, permissions, app info, platform, battery, preferences, file system.
using Android.Content.PM;
using StandIn;
using AndroidPermission = Android.Manifest.Permission;

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        public static bool IsMainThread => Phone.IsMainThread;
        public static void BeginInvokeOnMainThread(Action action) => Phone.RunOnMain(action);
        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() => { action(); return true; });
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => InvokeOnMainThreadAsync<Task>(funcTask).Unwrap();
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => InvokeOnMainThreadAsync<Task<T>>(funcTask).Unwrap();

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            Phone.RunOnMain(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }
    }

    public enum PermissionStatus { Unknown = 0, Denied = 1, Disabled = 2, Granted = 3, Restricted = 4, Limited = 5 }

    public class PermissionException(string message) : UnauthorizedAccessException(message);
    public class FeatureNotEnabledException(string message) : InvalidOperationException(message);

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(Status(new TPermission().Required));

        /// <summary>
        /// Works from any thread here, unlike MAUI, whose RequestAsync throws a PermissionException
        /// off the main thread.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => RequestAndroidAsync(new TPermission().Required);

        static PermissionStatus Status(string[] required)
            => required.All(Phone.Current.Granted.Contains) ? PermissionStatus.Granted : PermissionStatus.Denied;

        // La demande système : refusée sans question si la permission n'est pas déclarée ou a déjà été refusée deux fois.
        internal static async Task<PermissionStatus> RequestAndroidAsync(string[] required)
        {
            var phone = Phone.Current;
            var missing = required.Where(p => !phone.Granted.Contains(p)).ToArray();
            if (missing.Length == 0) return PermissionStatus.Granted;
            // A permission absent from the manifest gives Denied here, whereas MAUI throws a
            // PermissionException naming it.
            if (!missing.All(Phone.Declares) || missing.Any(p => phone.Refusals.GetValueOrDefault(p) >= 2))
                return PermissionStatus.Denied;
            var answer = await phone.PromptAsync($"Autoriser l'accès : {string.Join(", ", missing.Select(p => p[(p.LastIndexOf('.') + 1)..]))} ?", null, "Autoriser", "Refuser");
            if (answer == "Autoriser")
                phone.Granted.UnionWith(missing);
            else if (answer == "Refuser")
                foreach (var p in missing) phone.Refusals[p] = phone.Refusals.GetValueOrDefault(p) + 1;
            phone.SavePermissions();
            return answer == "Autoriser" ? PermissionStatus.Granted : PermissionStatus.Denied;
        }

        public abstract class BasePermission
        {
            internal abstract string[] Required { get; }
        }

        public sealed class Camera : BasePermission { internal override string[] Required => [AndroidPermission.Camera]; }
        public sealed class Microphone : BasePermission { internal override string[] Required => [AndroidPermission.RecordAudio]; }
        public sealed class LocationWhenInUse : BasePermission
        {
            internal override string[] Required => [AndroidPermission.AccessCoarseLocation, AndroidPermission.AccessFineLocation];
        }
        public sealed class PostNotifications : BasePermission
        {
            internal override string[] Required => OperatingSystem.IsAndroidVersionAtLeast(33) ? [AndroidPermission.PostNotifications] : [];
        }
    }

    public sealed class AppInfo
    {
        public static AppInfo Current { get; } = new();
        public string VersionString => Phone.ManifestValue("manifest", "versionName") ?? "1.0";
    }

    public static class Platform
    {
        public static Android.App.Activity? CurrentActivity { get; set; }
    }
}

namespace Microsoft.Maui.Devices
{
    public enum BatteryState { Unknown = 0, Charging = 1, Discharging = 2, Full = 3, NotCharging = 4, NotPresent = 5 }

    public sealed class Battery
    {
        public static Battery Default { get; } = new();
        public double ChargeLevel => Phone.Current.BatteryLevel;
        public BatteryState State => Enum.Parse<BatteryState>(Phone.Current.BatteryState, true);
    }
}

namespace Microsoft.Maui.Storage
{
    public sealed class Preferences
    {
        public static Preferences Default { get; } = new();
        public bool ContainsKey(string key) => Phone.Current.TryGetPreference(key, out _);
        /// <summary>
        /// Any type goes through JSON here; MAUI's Preferences supports only a fixed set of simple
        /// types and throws NotSupportedException for others.
        /// </summary>
        public T Get<T>(string key, T defaultValue)
            => Phone.Current.TryGetPreference(key, out var json) ? System.Text.Json.JsonSerializer.Deserialize<T>(json!)! : defaultValue;
        public void Set<T>(string key, T value) => Phone.Current.SetPreference(key, System.Text.Json.JsonSerializer.Serialize(value));
    }

    public static class FileSystem
    {
        public static string AppDataDirectory => Phone.Current.DataDir;
    }
}
