// Stand-in of MAUI's Geolocation: fixes come from the phone (device.json, "geo fix").
using Microsoft.Maui.ApplicationModel;
using StandIn;

namespace Microsoft.Maui.Devices.Sensors;

public enum GeolocationAccuracy { Default = 0, Lowest = 1, Low = 2, Medium = 3, High = 4, Best = 5 }
public enum GeolocationError { PositionUnavailable = 0, Unauthorized = 1 }

public class Location
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public double? Accuracy { get; init; }
    public double? Altitude { get; init; }
    public double? VerticalAccuracy { get; init; }
    public double? Course { get; init; }
    public double? Speed { get; init; }
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Altitude, VerticalAccuracy and Course always stay null in this stub, where MAUI fills them
    /// when the device reports them.
    /// </summary>
    internal static Location From(Fix fix) => new()
    {
        Latitude = fix.Latitude, Longitude = fix.Longitude, Accuracy = fix.Accuracy, Speed = fix.Speed, Timestamp = fix.Time,
    };
}

public class GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
{
    public GeolocationAccuracy DesiredAccuracy => accuracy;
    public TimeSpan Timeout => timeout;
}

public class GeolocationListeningRequest(GeolocationAccuracy accuracy, TimeSpan minimumTime)
{
    public GeolocationAccuracy DesiredAccuracy => accuracy;
    public TimeSpan MinimumTime => minimumTime;
}

public class GeolocationLocationChangedEventArgs(Location location) : EventArgs
{
    public Location Location => location;
}

public class GeolocationListeningFailedEventArgs(GeolocationError error) : EventArgs
{
    public GeolocationError Error => error;
}

public static class Geolocation
{
    public static GeolocationImplementation Default { get; } = new();
}

public sealed class GeolocationImplementation
{
    TaskCompletionSource<Fix> _nextFix = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsListeningForeground { get; private set; }
    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed;

    public Task<Location?> GetLastKnownLocationAsync()
    {
        EnsurePermitted(enabled: false);
        return Task.FromResult(Phone.Current.LastKnown is { } fix ? Location.From(fix) : null);
    }

    // Attend un fix jusqu'au délai de la demande ; null ensuite.
    public async Task<Location?> GetLocationAsync(GeolocationRequest request)
    {
        EnsurePermitted(enabled: true);
        if (Phone.Current.Position is { } position)
            return Location.From(Phone.Current.LastKnown = position with { Time = DateTimeOffset.UtcNow });
        var next = _nextFix.Task;
        // DesiredAccuracy is ignored here, and the wait ends on the next Fix call or at the
        // timeout; MAUI uses the accuracy to choose its location provider.
        return await Task.WhenAny(next, Task.Delay(request.Timeout)) == next ? Location.From(next.Result) : null;
    }

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        EnsurePermitted(enabled: true);
        if (IsListeningForeground) throw new InvalidOperationException("L'écoute est déjà en cours.");
        IsListeningForeground = true;
        return Task.FromResult(true);
    }

    public void StopListeningForeground() => IsListeningForeground = false;

    // Stand-in only: a new GPS fix ("geo fix LON LAT").
    public void Fix(Fix fix)
    {
        Phone.Current.Position = Phone.Current.LastKnown = fix;
        Interlocked.Exchange(ref _nextFix, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(fix);
        Phone.Post(() =>
        {
            if (IsListeningForeground) LocationChanged?.Invoke(this, new(Location.From(fix)));
        });
    }

    // Stand-in only: the user switches location on or off.
    public void SetLocationEnabled(bool enabled)
    {
        Phone.Current.LocationEnabled = enabled;
        Phone.Post(() =>
        {
            if (enabled || !IsListeningForeground) return;
            IsListeningForeground = false;
            ListeningFailed?.Invoke(this, new(GeolocationError.PositionUnavailable));
        });
    }

    internal void Reset()
    {
        IsListeningForeground = false;
        LocationChanged = null;
        ListeningFailed = null;
    }

    static void EnsurePermitted(bool enabled)
    {
        if (!Phone.Current.Granted.Contains(Android.Manifest.Permission.AccessFineLocation))
            throw new PermissionException("Permission LocationWhenInUse non accordée.");
        if (enabled && !Phone.Current.LocationEnabled)
            throw new FeatureNotEnabledException("La localisation est désactivée sur l'appareil.");
    }
}
