/*
 * Builds the MAUI app. It registers the cellular sampler behind its interface and the collector as
 * singletons, so every user shares one collector and its loop state. Log output goes to a Logcat
 * provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;
using Welberio.SuperApp.Maui.Platforms.Android;
using Welberio.SuperApp.Maui.Services;

namespace Welberio.SuperApp.Maui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.Services.AddSingleton<ICellularInfoService, CellularInfoService>();
        builder.Services.AddSingleton<NetScanCollector>();
        builder.Logging.AddProvider(new LogcatLoggerProvider());
        return builder.Build();
    }
}
