// Stand-in of Android.Telephony: the phone's cells, operator and SIM from device.json.
using StandIn;

namespace Android.Telephony;

/// <summary>
/// Cells come from the phone's Cell list. Only LTE and GSM types are built, and other types throw
/// NotSupportedException. Missing values read as Unavailable.
/// </summary>
public enum SimState { Unknown = 0, Absent = 1, PinRequired = 2, PukRequired = 3, NetworkLocked = 4, Ready = 5 }

public class TelephonyManager : Java.Lang.Object
{
    public IList<CellInfo>? AllCellInfo => Phone.Current.Granted.Contains(Manifest.Permission.AccessFineLocation)
        ? Phone.Current.Cells.Select(CellInfo.From).ToList()
        : throw new Java.Lang.SecurityException("getAllCellInfo: Neither user nor current process has android.permission.ACCESS_FINE_LOCATION.");
    public string? NetworkOperatorName => Phone.Current.Operator;
    public string? NetworkOperator => Phone.Current.MccMnc;
    public SimState SimState => Enum.Parse<SimState>(Phone.Current.SimState, true);
    public bool IsNetworkRoaming => Phone.Current.Roaming;
}

public abstract class CellInfo(Cell cell) : Java.Lang.Object
{
    public const int Unavailable = int.MaxValue;
    public bool IsRegistered => cell.Registered;
    public abstract CellSignalStrength CellSignalStrength { get; }

    internal static int Value(int? value) => value ?? Unavailable;
    internal static CellInfo From(Cell cell) => cell.Type.ToUpperInvariant() switch
    {
        "LTE" => new CellInfoLte(cell),
        "GSM" => new CellInfoGsm(cell),
        _ => throw new NotSupportedException("Cellule non simulée : " + cell.Type),
    };
}

public abstract class CellSignalStrength(Cell cell) : Java.Lang.Object
{
    public int Dbm => CellInfo.Value(cell.Dbm);
    public int Level => cell.Level;
}

public sealed class CellInfoLte(Cell cell) : CellInfo(cell)
{
    public CellIdentityLte CellIdentity { get; } = new(cell);
    public override CellSignalStrengthLte CellSignalStrength { get; } = new(cell);
}

public sealed class CellIdentityLte(Cell cell) : Java.Lang.Object
{
    public int Ci => CellInfo.Value(cell.Ci);
    public int Tac => CellInfo.Value(cell.Tac);
    public int Pci => CellInfo.Value(cell.Pci);
    public int Earfcn => CellInfo.Value(cell.Earfcn);
    public int[] GetBands() => cell.Bands;
}

public sealed class CellSignalStrengthLte(Cell cell) : CellSignalStrength(cell)
{
    public int Rsrp => CellInfo.Value(cell.Rsrp);
    public int Rsrq => CellInfo.Value(cell.Rsrq);
    public int Rssnr => CellInfo.Value(cell.Rssnr);
    public int Cqi => CellInfo.Value(cell.Cqi);
    public int TimingAdvance => CellInfo.Value(cell.TimingAdvance);
}

public sealed class CellInfoGsm(Cell cell) : CellInfo(cell)
{
    public override CellSignalStrength CellSignalStrength { get; } = new CellSignalStrengthGsm(cell);
}

public sealed class CellSignalStrengthGsm(Cell cell) : CellSignalStrength(cell);
