/*
 * Runs a background loop that samples cells once at start and then on each 30-second timer tick.
 * Each read appends its rows to a local SQLite file and deletes rows older than 90 days. Start and
 * Stop share a lock-guarded cancellation source: a second Start while running does nothing, and
 * Stop cancels the loop and clears the source so a later Start begins a new one. An exception in
 * one read is logged with the service's diagnosis and the loop goes on; cancellation ends it.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using SQLite;
using Welberio.SuperApp.Maui.Models;

namespace Welberio.SuperApp.Maui.Services;

/// <summary>
/// Relève le réseau mobile dès le démarrage puis toutes les 30 secondes, et conserve les
/// mesures 90 jours dans la base locale.
/// </summary>
public sealed class NetScanCollector(ICellularInfoService cellular, ILogger<NetScanCollector> logger)
{
    public const string NomBase = "netscan.db3";
    private static readonly TimeSpan Intervalle = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Conservation = TimeSpan.FromDays(90);

    private readonly object _verrou = new();
    private CancellationTokenSource? _arret;

    public static string CheminBase => Path.Combine(FileSystem.AppDataDirectory, NomBase);

    /// <summary>Démarre la boucle ; sans effet si elle tourne déjà (redémarrage du service).</summary>
    public void Start()
    {
        lock (_verrou)
        {
            if (_arret is not null) return;
            _arret = new CancellationTokenSource();
            _ = BoucleAsync(_arret.Token);
        }
    }

    public void Stop()
    {
        lock (_verrou)
        {
            _arret?.Cancel();
            _arret = null;
        }
    }

    private async Task BoucleAsync(CancellationToken ct)
    {
        using var minuterie = new PeriodicTimer(Intervalle);
        try
        {
            do await ReleverAsync(ct);
            while (await minuterie.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }

    private async Task ReleverAsync(CancellationToken ct)
    {
        try
        {
            var mesures = await cellular.SampleAsync(ct);
            // Checked after sampling, so a Stop during the await writes no rows.
            ct.ThrowIfCancellationRequested();
            using var db = new SQLiteConnection(CheminBase);
            db.CreateTable<NetworkSample>();
            db.InsertAll(mesures);
            // Each read removes rows stamped more than 90 days before now. For example, a read at
            // 12:00 on day 100 deletes rows older than 12:00 on day 10. The returned count is
            // logged.
            var expirees = db.Execute($"DELETE FROM {nameof(NetworkSample)} WHERE {nameof(NetworkSample.Timestamp)} < ?",
                DateTime.UtcNow - Conservation);
            logger.LogInformation("Relevé : {Mesures} mesure(s) enregistrée(s), {Expirees} expirée(s) supprimée(s).",
                mesures.Count, expirees);
            if (mesures.Count == 0)
                logger.LogWarning("Relevé vide : {Diagnostic}", cellular.Diagnose());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            logger.LogError(ex, "Relevé en échec : {Diagnostic}", cellular.Diagnose());
        }
    }
}
