using Microsoft.Maui.Storage;

namespace Welberio.SuperApp.Maui.Services;

/// <summary>
/// Réponse de l'utilisateur au consentement de mesure du réseau, conservée dans les préférences.
/// </summary>
public static class ConsentStore
{
    private const string Cle = "netscan_consentement";

    public static bool IsUnanswered => !Preferences.Default.ContainsKey(Cle);

    public static bool IsGranted
    {
        get => Preferences.Default.Get(Cle, false);
        set => Preferences.Default.Set(Cle, value);
    }
}
