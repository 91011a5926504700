// Stand-in of AndroidX.Core: permission checks and requests, FileProvider, NotificationCompat.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Microsoft.Maui.ApplicationModel;
using StandIn;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
            => Phone.Current.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }

    public class FileProvider : Java.Lang.Object
    {
        // content://<autorité>/<nom du chemin>/<fichier>, pour les seuls dossiers déclarés dans file_paths.xml.
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var provider = Phone.Manifest.Descendants("provider").FirstOrDefault(p => (string?)p.Attribute(Phone.A + "authorities") == authority)
                ?? throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var paths = Phone.Resource((string)provider.Descendants("meta-data").Single().Attribute(Phone.A + "resource")!);
            foreach (var entry in paths.Root!.Elements())
            {
                // Only cache-path and files-path are matched here; AndroidX's FileProvider also
                // maps external-path and other root tags.
                var root = entry.Name.LocalName switch { "cache-path" => Phone.Current.CacheDir, "files-path" => Phone.Current.DataDir, _ => null };
                if (root is null) continue;
                root = Path.GetFullPath(Path.Combine(root, (string?)entry.Attribute("path") ?? ""));
                var relative = Path.GetRelativePath(root, file.AbsolutePath);
                if (relative.StartsWith("..")) continue;
                var uri = $"content://{authority}/{entry.Attribute("name")!.Value}/{relative}";
                Phone.Current.ContentFiles[uri] = file.AbsolutePath;
                return Android.Net.Uri.Parse(uri);
            }
            throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission)
            => Phone.Current.Refusals.GetValueOrDefault(permission) == 1;

        /// <summary>
        /// The request runs and its result is dropped: unlike AndroidX, the activity's
        /// OnRequestPermissionsResult is never called.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
            => _ = Permissions.RequestAndroidAsync(permissions);
    }

    public static class NotificationCompat
    {
        public const int PriorityLow = -1;

        public class Builder(Context context, string channelId) : Java.Lang.Object
        {
            string? _title, _text;
            bool _ongoing;
            PendingIntent? _intent;

            public Builder SetContentTitle(string? title) { _title = title; return this; }
            public Builder SetContentText(string? text) { _text = text; return this; }
            /// <summary>
            /// Icon and priority are ignored by this stub, whereas the AndroidX builder keeps them
            /// on the built notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetOngoing(bool ongoing) { _ongoing = ongoing; return this; }
            public Builder SetPriority(int priority) => this;
            public Builder SetContentIntent(PendingIntent? intent) { _intent = intent; return this; }
            public Notification? Build() => new() { ChannelId = channelId, Title = _title, Text = _text, Ongoing = _ongoing, ContentIntent = _intent };
        }
    }
}
