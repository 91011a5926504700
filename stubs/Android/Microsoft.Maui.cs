// Stand-in of MAUI's application types and its app builder (Microsoft.Maui, Microsoft.Maui.Hosting).
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public interface IPlatformApplication
    {
        static IPlatformApplication? Current { get; set; }
        IServiceProvider Services { get; }
    }

    public abstract class MauiApplication(IntPtr handle, JniHandleOwnership ownership)
        : Android.App.Application(handle, ownership), IPlatformApplication
    {
        public IServiceProvider Services { get; private set; } = null!;
        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Services = CreateMauiApp().Services;
            IPlatformApplication.Current = this;
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity;
}

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp(IServiceProvider services)
    {
        public IServiceProvider Services => services;
        public static MauiAppBuilder CreateBuilder() => new();
    }

    public sealed class MauiAppBuilder : ILoggingBuilder
    {
        /// <summary>
        /// Only logging is registered here; MAUI's builder also adds configuration and its own
        /// framework services.
        /// </summary>
        internal MauiAppBuilder() => Services.AddLogging();
        public IServiceCollection Services { get; } = new ServiceCollection();
        public ILoggingBuilder Logging => this;
        public MauiApp Build() => new(Services.BuildServiceProvider());
    }
}
