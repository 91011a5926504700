/*
 * Checks what one scan round of the collector stores in SQLite: one row per cell, null for values
 * that are not available, and a shared device id. It also checks the warning and Diagnose text
 * when location is refused, and the pruning of rows older than 90 days. Consenting prepares the
 * phone so that no consent or battery prompt gets in the way.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using SQLite;
using StandIn;
using Welberio.SuperApp.Maui.Models;
using Welberio.SuperApp.Maui.Services;
using static Welberio.SuperApp.Maui.Tests.Harness;

namespace Welberio.SuperApp.Maui.Tests;

public class NetScanTests
{
    /// <summary>
    /// Adds the notification permission to whatever is passed, then sets consent and the battery
    /// exemption, so a launch with location granted goes straight to the service.
    /// </summary>
    static Phone Consenting(params string[] granted)
    {
        var phone = Fresh(Device, [.. granted, Android.Manifest.Permission.PostNotifications]);
        ConsentStore.IsGranted = true;
        phone.BatteryExempt = true;
        return phone;
    }

    [Fact]
    public async Task Round_StoresOneRowPerCell_UnavailableStaysNull()
    {
        Consenting(LocationPermissions);
        Launch();
        await Until(() => Rows().Count == 2);

        var rows = Rows();
        var primary = rows.Single(r => r.IsPrimary);
        var neighbour = rows.Single(r => !r.IsPrimary);
        Assert.Equal(("LTE", "1234", "56", 101, 1300, "3"), (primary.NetworkTechnology, primary.CellId, primary.LacTac, primary.Pci, primary.Earfcn, primary.Band));
        Assert.Equal((-95, -95, -11, 12, 9, 3, 3), (primary.SignalDbm, primary.Rsrp, primary.Rsrq, primary.Rssnr, primary.Cqi, primary.TimingAdvance, primary.SignalStrength));
        Assert.Equal(("Vivo", "72406", "Ready", (byte?)72, -22.9, 8.0), (primary.CellularCarrier, primary.MccMnc, primary.SimState, primary.BatteryLevel, primary.Latitude, primary.Accuracy));
        // Fields the neighbour cell does not report stay null instead of falling back to zero,
        // while its signal of -108 is still stored.
        Assert.Equal((null, null, null, null, null, -108), (neighbour.CellId, neighbour.Band, neighbour.Rssnr, neighbour.Cqi, neighbour.TimingAdvance, neighbour.SignalDbm));
        // Both rows carry the same device id, and it must parse as a Guid.
        Assert.Equal(primary.DeviceUuid, neighbour.DeviceUuid);
        Assert.True(Guid.TryParse(primary.DeviceUuid, out _));
    }

    [Fact]
    public async Task LocationNotGranted_EmptyRound_DiagnoseNamesRefusal()
    {
        var phone = Consenting();
        phone.Answer("Refuser");
        Launch();
        await Until(() => phone.Prompts.Count == 1);

        // Location was refused, so launch starts no service and the collector is started by hand;
        // its round is empty and logs a warning.
        IPlatformApplication.Current!.Services.GetRequiredService<NetScanCollector>().Start();
        await Until(() => phone.Logcat.Any(l => l.StartsWith("W/WELBERIO: [NetScanCollector] Relevé vide")));

        Assert.Empty(Rows());
        Assert.Contains("permission de localisation refusée", IPlatformApplication.Current.Services.GetRequiredService<ICellularInfoService>().Diagnose());
    }

    [Fact]
    public async Task Round_DeletesRowsOlderThan90Days_StartTwiceRunsOneLoop()
    {
        Consenting(LocationPermissions);
        // Seeds one row 91 days old and one 89 days old; a round must delete only the first, since
        // the 90-day cut falls between them.
        using (var db = new SQLiteConnection(NetScanCollector.CheminBase))
        {
            db.CreateTable<NetworkSample>();
            db.Insert(new NetworkSample { DeviceUuid = "ancien", Timestamp = DateTime.UtcNow.AddDays(-91) });
            db.Insert(new NetworkSample { DeviceUuid = "recent", Timestamp = DateTime.UtcNow.AddDays(-89) });
        }
        Launch();
        // Start is called on top of the launch. The 300 ms delay gives any second loop time to add
        // rows, so a count of exactly 3 (the kept row plus two from one round) shows that only one
        // loop ran.
        IPlatformApplication.Current!.Services.GetRequiredService<NetScanCollector>().Start();
        await Until(() => Rows().Count >= 3);
        await Task.Delay(300);

        var rows = Rows();
        Assert.DoesNotContain(rows, r => r.DeviceUuid == "ancien");
        Assert.Contains(rows, r => r.DeviceUuid == "recent");
        Assert.Equal(3, rows.Count);
    }
}
