using System.Text.Json.Serialization;
using SQLite;

namespace Welberio.SuperApp.Maui.Models;

/// <summary>
/// Un relevé de la qualité du réseau mobile, prélevé localement.
///
/// Les champs de mesure sont nullables : une valeur absente reste vide au lieu
/// de valoir 0.
/// </summary>
public class NetworkSample
{
    // Identifiant local, exclu de la sérialisation JSON.
    [PrimaryKey, AutoIncrement, JsonIgnore]
    public int LocalId { get; set; }

    /// <summary>
    /// Non-nullable with null! means no value is set here. The code that builds a sample has to
    /// assign it.
    /// </summary>
    public string DeviceUuid { get; set; } = null!;
    public DateTime Timestamp { get; set; }

    // Position.
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? Accuracy { get; set; }
    public double? Speed { get; set; }

    public string? NetworkTechnology { get; set; }
    public string? CellularCarrier { get; set; }
    public string? MccMnc { get; set; }
    public string? SimState { get; set; }
    public bool IsRoaming { get; set; }
    public bool IsMetered { get; set; }

    // Identifiants d'antenne.
    public string? CellId { get; set; }
    public string? LacTac { get; set; }
    public int? Pci { get; set; }
    public int? Earfcn { get; set; }
    public string? Band { get; set; }

    // Mesures de signal ; un champ absent reste vide.
    public int? SignalDbm { get; set; }
    public int? Rsrp { get; set; }
    public int? Rsrq { get; set; }
    public int? Rssnr { get; set; }
    public int? Cqi { get; set; }
    public int? TimingAdvance { get; set; }
    public int? SignalStrength { get; set; }

    // Batterie au moment de la mesure.
    public byte? BatteryLevel { get; set; }
    public string? BatteryState { get; set; }

    /// <summary>
    /// True unless the sampling code sets it otherwise, for example when one call returns several
    /// samples.
    /// </summary>
    public bool IsPrimary { get; set; } = true;
}
