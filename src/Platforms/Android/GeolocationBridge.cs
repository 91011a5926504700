/*
 * Gives the Passenger web page a working navigator.geolocation on Android by pairing an injected
 * script with a native object exposed to JavaScript. The script stores each request's callbacks
 * under a string id and calls position, suivre or arreterSuivi. The native side checks permission,
 * queries the MAUI Geolocation API and pushes each result or error back as JSON through
 * window.__welberioGeo.reponse. All watches share one foreground listening session, tied together
 * by a static id set and a started flag under one lock.
 */
using Android.Webkit;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using System.Text.Json;

namespace Welberio.SuperApp.Maui.Platforms.Android;

/// <summary>
/// Pont entre le JavaScript du Passager et le GPS natif Android.
///
/// Une WebView Android ne reçoit pas de fournisseur <c>navigator.geolocation</c>
/// par défaut. Ce pont installe un équivalent minimal : le natif interroge le GPS
/// et rappelle les promesses en attente ou le suivi actif.
/// </summary>
public sealed class GeolocationBridge : Java.Lang.Object
{
    /// <summary>
    /// Name the bridge is registered under in the WebView; Script tests and calls
    /// window.WelberioGeoNatif, so both must stay identical.
    /// </summary>
    public const string NomJavaScript = "WelberioGeoNatif";

    private static readonly TimeSpan DelaiParDefaut = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan IntervalleSuivi = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Ids of live watches, static so every bridge instance and the event handlers share one set;
    /// each access goes through _verrou.
    /// </summary>
    private static readonly HashSet<string> _suivis = new();
    private static readonly object _verrou = new();
    /// <summary>
    /// Set before the main-thread start completes, so a second watch cannot open another listening
    /// session.
    /// </summary>
    private static bool _ecouteDemarree;

    /// <summary>
    /// These codes mirror the W3C PERMISSION_DENIED, POSITION_UNAVAILABLE and TIMEOUT values that
    /// versErreur exposes.
    /// </summary>
    const int PermissionRefusee = 1;
    const int PositionIndisponible = 2;
    const int DelaiDepasse = 3;

    /// <summary>
    /// Each native reply is routed by its continu flag: to a one-shot entry, which is deleted after
    /// one answer, or to a watch entry, which stays until clearWatch. When timeout or maximumAge is
    /// missing or not positive, the script sends 0, which the native side reads as the default
    /// timeout and no cache.
    /// </summary>
    public const string Script = """
(function () {
    if (window.__welberioGeo) return;              // déjà installé
    if (!window.WelberioGeoNatif) return;          // hors coquille : ne rien toucher

    var attentes = {}, suivis = {}, compteur = 0;

    function versPosition(d) {
        return {
            coords: {
                latitude: d.latitude,
                longitude: d.longitude,
                accuracy: d.precision,
                altitude: d.altitude,
                altitudeAccuracy: d.precisionAltitude,
                heading: d.cap,
                speed: d.vitesse
            },
            timestamp: d.horodatage
        };
    }

    function versErreur(e) {
        return {
            code: e.code,
            message: e.message,
            PERMISSION_DENIED: 1,
            POSITION_UNAVAILABLE: 2,
            TIMEOUT: 3
        };
    }

    // Point d'entrée rappelé par le natif.
    window.__welberioGeo = {
        reponse: function (d) {
            try {
                var e = d.continu ? suivis[d.id] : attentes[d.id];
                if (!e) return;

                // Une demande ponctuelle ne vit que le temps d'une réponse ;
                // un suivi, lui, reste armé jusqu'à clearWatch.
                if (!d.continu) delete attentes[d.id];

                if (d.erreur) {
                    if (e.erreur) e.erreur(versErreur(d.erreur));
                } else if (e.succes) {
                    e.succes(versPosition(d));
                }
            } catch (ex) { }
        }
    };

    var pont = {
        getCurrentPosition: function (succes, erreur, options) {
            var id = String(++compteur);
            attentes[id] = { succes: succes, erreur: erreur };
            options = options || {};
            window.WelberioGeoNatif.position(
                id,
                !!options.enableHighAccuracy,
                options.timeout > 0 ? options.timeout : 0,
                options.maximumAge > 0 ? options.maximumAge : 0);
        },

        watchPosition: function (succes, erreur, options) {
            var id = ++compteur;
            suivis[String(id)] = { succes: succes, erreur: erreur };
            options = options || {};
            window.WelberioGeoNatif.suivre(String(id), !!options.enableHighAccuracy);
            return id;                          // le W3C rend un entier
        },

        clearWatch: function (id) {
            var cle = String(id);
            if (!suivis[cle]) return;
            delete suivis[cle];
            window.WelberioGeoNatif.arreterSuivi(cle);
        }
    };

    // navigator.geolocation est en lecture seule : on redéfinit la propriété,
    // et à défaut on remplace les trois méthodes une à une.
    try {
        Object.defineProperty(navigator, 'geolocation', {
            value: pont, configurable: true
        });
    } catch (ex) {
        try {
            navigator.geolocation.getCurrentPosition = pont.getCurrentPosition;
            navigator.geolocation.watchPosition = pont.watchPosition;
            navigator.geolocation.clearWatch = pont.clearWatch;
        } catch (ex2) { }
    }
})();
""";

    /// <summary>
    /// The JavaScript call returns at once, and the answer reaches the page later through Repondre
    /// under the same id.
    /// </summary>
    [JavascriptInterface]
    [Java.Interop.Export("position")]
    public void Position(string id, bool hautePrecision, long delaiMs, long ageMaxMs)
        => _ = PositionAsync(id, hautePrecision, delaiMs, ageMaxMs);

    [JavascriptInterface]
    [Java.Interop.Export("suivre")]
    public void Suivre(string id, bool hautePrecision)
        => _ = SuivreAsync(id, hautePrecision);

    [JavascriptInterface]
    [Java.Interop.Export("arreterSuivi")]
    public void ArreterSuivi(string id)
    {
        // The removal and the emptiness test happen together under the lock, and listening stops
        // only when no watch is left; an unknown id changes nothing.
        bool plusAucun;
        lock (_verrou)
        {
            _suivis.Remove(id);
            plusAucun = _suivis.Count == 0;
        }
        if (plusAucun) ArreterEcoute();
    }

    static async Task PositionAsync(string id, bool hautePrecision, long delaiMs, long ageMaxMs)
    {
        try
        {
            // A refusal answers with code 1 and never touches the GPS.
            if (!await PermissionFlow.EnsureLocationAsync())
            {
                Repondre(id, false, PermissionRefusee, "Localisation refusée.");
                return;
            }

            // With maximumAge 60000 and a cached fix 30 s old, 30000 <= 60000, so that fix is
            // returned at once; at 90 s old, a fresh fix is requested instead.
            if (ageMaxMs > 0)
            {
                var recente = await Geolocation.Default.GetLastKnownLocationAsync();
                if (recente is not null
                    && (DateTimeOffset.UtcNow - recente.Timestamp).TotalMilliseconds <= ageMaxMs)
                {
                    Repondre(id, false, recente);
                    return;
                }
            }

            // A timeout of 0 means none was given, so 15 s applies; 5000 gives a 5 s limit.
            var delai = delaiMs > 0 ? TimeSpan.FromMilliseconds(delaiMs) : DelaiParDefaut;
            var requete = new GeolocationRequest(Precision(hautePrecision), delai);
            var position = await Geolocation.Default.GetLocationAsync(requete);

            // A null result from GetLocationAsync is reported as TIMEOUT.
            if (position is null) Repondre(id, false, DelaiDepasse, "Position non obtenue dans le délai imparti.");
            else                  Repondre(id, false, position);
        }
        catch (Exception ex)
        {
            Repondre(id, false, PositionIndisponible, ex.Message);
        }
    }

    static async Task SuivreAsync(string id, bool hautePrecision)
    {
        try
        {
            // Inscrit avant la demande : un clearWatch pendant celle-ci le retire bien.
            lock (_verrou) _suivis.Add(id);
            // On refusal the id is removed again, so later broadcasts skip it, and the page gets
            // code 1.
            if (!await PermissionFlow.EnsureLocationAsync())
            {
                lock (_verrou) _suivis.Remove(id);
                Repondre(id, true, PermissionRefusee, "Localisation refusée.");
                return;
            }

            // Amorce immédiate avec la dernière position connue : le Passager ne reste
            // pas muet le temps que le premier fix arrive.
            var recente = await Geolocation.Default.GetLastKnownLocationAsync();
            if (recente is not null)
                Repondre(id, true, recente);

            // This joins or starts the shared listening; the accuracy passed here counts only if
            // this call is the one that starts it.
            await DemarrerEcouteAsync(hautePrecision);
        }
        catch (Exception ex)
        {
            // Errors are sent as continuous replies, so the script hands them to the watch
            // callbacks.
            Repondre(id, true, PositionIndisponible, ex.Message);
        }
    }

    /// <summary>
    /// Une seule écoute du GPS pour tous les suivis : deux watchPosition simultanés
    /// n'ouvrent pas deux flux. L'écoute se fait au premier plan
    /// (Geolocation.Default.StartListeningForegroundAsync).
    /// </summary>
    static async Task DemarrerEcouteAsync(bool hautePrecision)
    {
        // Claiming the flag under the lock lets only one caller start listening; it also returns
        // when a clearWatch during the permission prompt has already emptied the set.
        lock (_verrou)
        {
            if (_ecouteDemarree || _suivis.Count == 0) return;
            _ecouteDemarree = true;
        }

        try
        {
            // If the platform already reports foreground listening, no handlers are added.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (Geolocation.Default.IsListeningForeground) return;
                Geolocation.Default.LocationChanged += SurPosition;
                Geolocation.Default.ListeningFailed += SurEchecEcoute;
                var requete = new GeolocationListeningRequest(Precision(hautePrecision), IntervalleSuivi);
                await Geolocation.Default.StartListeningForegroundAsync(requete);
            });
        }
        catch (Exception ex)
        {
            // Rolling back the flag and the handlers lets the next watch retry, and every current
            // watch is told the start failed.
            lock (_verrou) _ecouteDemarree = false;
            Geolocation.Default.LocationChanged -= SurPosition;
            Geolocation.Default.ListeningFailed -= SurEchecEcoute;
            DiffuserErreur(PositionIndisponible, ex.Message);
        }
    }

    static void ArreterEcoute()
    {
        lock (_verrou)
        {
            // The flag is cleared first, so a repeated stop does nothing and a new watch can start
            // listening again at once.
            if (!_ecouteDemarree) return;
            _ecouteDemarree = false;
        }

        try
        {
            // The handlers are removed before StopListeningForeground, queued on the main thread
            // without awaiting.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Geolocation.Default.LocationChanged -= SurPosition;
                Geolocation.Default.ListeningFailed -= SurEchecEcoute;
                Geolocation.Default.StopListeningForeground();
            });
        }
        catch { }
    }

    /// <summary>
    /// Each fix is sent to every watch id present at that moment.
    /// </summary>
    static void SurPosition(object? sender, GeolocationLocationChangedEventArgs e)
    {
        foreach (var id in SuivisCourants()) Repondre(id, true, e.Location);
    }

    static void SurEchecEcoute(object? sender, GeolocationListeningFailedEventArgs e)
    {
        // After a failure the session counts as stopped, so a later watchPosition restarts it;
        // existing watches stay registered and receive the error.
        lock (_verrou) _ecouteDemarree = false;
        Geolocation.Default.LocationChanged -= SurPosition;
        Geolocation.Default.ListeningFailed -= SurEchecEcoute;
        DiffuserErreur(PositionIndisponible, e.Error.ToString());
    }

    static void DiffuserErreur(int code, string message)
    {
        foreach (var id in SuivisCourants()) Repondre(id, true, code, message);
    }

    /// <summary>
    /// Returns a copy, so replies are sent without holding the lock.
    /// </summary>
    static string[] SuivisCourants()
    {
        lock (_verrou) return _suivis.ToArray();
    }

    static GeolocationAccuracy Precision(bool hautePrecision)
        => hautePrecision ? GeolocationAccuracy.Best : GeolocationAccuracy.Medium;

    /// <summary>
    /// The camelCase policy turns Latitude into latitude, the name versPosition reads, and the
    /// timestamp becomes Unix milliseconds, as in a browser Position.
    /// </summary>
    static void Repondre(string id, bool continu, Location position)
        => Envoyer(new
        {
            id,
            continu,
            position.Latitude,
            position.Longitude,
            precision = position.Accuracy,
            position.Altitude,
            precisionAltitude = position.VerticalAccuracy,
            cap = position.Course,
            vitesse = position.Speed,
            horodatage = position.Timestamp.ToUnixTimeMilliseconds()
        });

    static void Repondre(string id, bool continu, int code, string message)
        => Envoyer(new { id, continu, erreur = new { code, message } });

    /// <summary>
    /// The JSON is inlined as a JavaScript object literal, guarded so that a page without the
    /// script ignores it; failures are dropped silently.
    /// </summary>
    static void Envoyer(object charge)
    {
        try
        {
            var json = JsonSerializer.Serialize(charge, _json);
            PassengerWebViewSetup.ExecuterJavaScript(
                $"window.__welberioGeo && window.__welberioGeo.reponse({json});");
        }
        catch { }
    }

    static readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
