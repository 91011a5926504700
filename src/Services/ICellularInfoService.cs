using Welberio.SuperApp.Maui.Models;

namespace Welberio.SuperApp.Maui.Services;

/// <summary>
/// Prélève les mesures réseau du terminal.
/// </summary>
public interface ICellularInfoService
{
    /// <summary>
    /// One call can return several samples, hence IsPrimary on NetworkSample. The list may be
    /// empty.
    /// </summary>
    Task<IReadOnlyList<NetworkSample>> SampleAsync(CancellationToken ct = default);

    /// <summary>Résumé lisible de l'état du prélèvement, pour diagnostiquer sur le terrain.</summary>
    string Diagnose();
}
