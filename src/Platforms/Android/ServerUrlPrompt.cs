using Android.App;

namespace Welberio.SuperApp.Maui.Platforms.Android;

/// <summary>
/// Ne demande plus l'adresse du serveur : l'appel se termine aussitôt.
/// </summary>
public static class ServerUrlPrompt
{
    // Retourne une tâche déjà terminée.
    public static Task ShowIfNeededAsync(Activity activity)
        => Task.CompletedTask;
}
