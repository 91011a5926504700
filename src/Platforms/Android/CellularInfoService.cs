/*
 * Turns each cell that Android telephony reports into one NetworkSample. Each sample also gets a
 * stored device identifier, one UTC time per read, the last known position, and battery and
 * network state. Only LTE cells also get identity and radio fields. A failed read returns an empty
 * list and leaves a reason, which Diagnose reports along with the last sample count.
 */
using Android.Content;
using Android.Net;
using Android.Telephony;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;
using Welberio.SuperApp.Maui.Models;
using Welberio.SuperApp.Maui.Services;
using Application = Android.App.Application;

namespace Welberio.SuperApp.Maui.Platforms.Android;

/// <summary>
/// Prélève une mesure par cellule vue par le modem (la cellule enregistrée et ses voisines).
/// </summary>
public sealed class CellularInfoService : ICellularInfoService
{
    private const string CleIdentifiant = "netscan_device_uuid";
    /// <summary>
    /// Status text of the last SampleAsync call, for success or failure; only Diagnose reads it.
    /// </summary>
    private string _dernierReleve = "aucun relevé";
    /// <summary>
    /// Count from the last read that reached the end; early returns leave it unchanged.
    /// </summary>
    private int _cellulesVues;

    public async Task<IReadOnlyList<NetworkSample>> SampleAsync(CancellationToken ct = default)
    {
        var telephonie = (TelephonyManager?)Application.Context.GetSystemService(Context.TelephonyService);
        if (telephonie is null)
        {
            _dernierReleve = "TelephonyManager indisponible";
            return [];
        }

        IList<CellInfo> cellules;
        try
        {
            // A null list counts as no cells: the loop adds nothing, and the status becomes "0
            // mesure(s) ...", which the collector then logs as an empty read.
            cellules = telephonie.AllCellInfo ?? [];
        }
        catch (Java.Lang.SecurityException ex)
        {
            _dernierReleve = $"permission de localisation refusée ({ex.Message})";
            return [];
        }

        Location? position = null;
        // A failure or no known fix leaves position null, so every coordinate field of the read is
        // null.
        try { position = await Geolocation.Default.GetLastKnownLocationAsync(); }
        catch (Exception) { /* pas de position : la mesure reste utile */ }

        var reseau = (ConnectivityManager?)Application.Context.GetSystemService(Context.ConnectivityService);
        var identifiant = IdentifiantAppareil();
        var maintenant = DateTime.UtcNow;
        var mesures = new List<NetworkSample>();
        foreach (var cellule in cellules)
        {
            // Battery level is ChargeLevel scaled to percent, e.g. 0.874 gives 87. The technology
            // is the runtime type name without its CellInfo prefix, e.g. CellInfoLte gives LTE.
            var mesure = new NetworkSample
            {
                DeviceUuid = identifiant,
                Timestamp = maintenant,
                Latitude = position?.Latitude,
                Longitude = position?.Longitude,
                Accuracy = position?.Accuracy,
                Speed = position?.Speed,
                CellularCarrier = telephonie.NetworkOperatorName,
                MccMnc = telephonie.NetworkOperator,
                SimState = telephonie.SimState.ToString(),
                IsRoaming = telephonie.IsNetworkRoaming,
                IsMetered = reseau?.IsActiveNetworkMetered ?? false,
                BatteryLevel = (byte)Math.Round(Battery.Default.ChargeLevel * 100),
                BatteryState = Battery.Default.State.ToString(),
                IsPrimary = cellule.IsRegistered,
                NetworkTechnology = cellule.GetType().Name["CellInfo".Length..].ToUpperInvariant(),
                SignalDbm = Valeur(cellule.CellSignalStrength.Dbm),
                SignalStrength = cellule.CellSignalStrength.Level,
            };
            if (cellule is CellInfoLte lte)
            {
                var id = lte.CellIdentity;
                var signal = lte.CellSignalStrength;
                mesure.CellId = Valeur(id.Ci)?.ToString();
                mesure.LacTac = Valeur(id.Tac)?.ToString();
                mesure.Pci = Valeur(id.Pci);
                mesure.Earfcn = Valeur(id.Earfcn);
                var bandes = id.GetBands();
                // Bands are joined as text, e.g. {3, 20} gives "3,20"; an empty array gives null.
                mesure.Band = bandes.Length == 0 ? null : string.Join(",", bandes);
                mesure.Rsrp = Valeur(signal.Rsrp);
                mesure.Rsrq = Valeur(signal.Rsrq);
                mesure.Rssnr = Valeur(signal.Rssnr);
                mesure.Cqi = Valeur(signal.Cqi);
                mesure.TimingAdvance = Valeur(signal.TimingAdvance);
            }
            mesures.Add(mesure);
        }

        _cellulesVues = mesures.Count;
        _dernierReleve = $"{mesures.Count} mesure(s) à {maintenant:HH:mm:ss} UTC";
        return mesures;
    }

    /// <summary>
    /// SIM and operator are read fresh at each call, while the count and status come from the last
    /// SampleAsync. Without a telephony manager, the SIM shows ?.
    /// </summary>
    public string Diagnose()
    {
        var telephonie = (TelephonyManager?)Application.Context?.GetSystemService(Context.TelephonyService);
        return $"SIM : {telephonie?.SimState.ToString() ?? "?"} ; opérateur : {telephonie?.NetworkOperatorName} ({telephonie?.NetworkOperator}) ; "
            + $"cellules vues : {_cellulesVues} ; dernier relevé : {_dernierReleve}";
    }

    // CellInfo.Unavailable signale une valeur que le modem ne fournit pas : elle reste vide.
    private static int? Valeur(int valeur) => valeur == CellInfo.Unavailable ? null : valeur;

    /// <summary>
    /// Creates a random GUID the first time, when the preference is missing, and stores it. Every
    /// later sample from this install then carries the same DeviceUuid.
    /// </summary>
    private static string IdentifiantAppareil()
    {
        var identifiant = Preferences.Default.Get(CleIdentifiant, string.Empty);
        if (identifiant.Length == 0)
        {
            identifiant = Guid.NewGuid().ToString();
            Preferences.Default.Set(CleIdentifiant, identifiant);
        }
        return identifiant;
    }
}
