// Stand-in for .NET MAUI's hosting, pages and BlazorWebView. MauiApp wraps ASP.NET Core's
// WebApplication, so MauiApp.Services is the one container that the components are served from;
// stubs/Host shows the BlazorWebView's components in a browser through Blazor's server circuit.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting
{
    public class MauiAppBuilder
    {
        readonly WebApplicationBuilder web;

        internal MauiAppBuilder()
        {
            web = WebApplication.CreateBuilder();
            web.WebHost.UseStaticWebAssets();
        }

        public IServiceCollection Services => web.Services;
        public ConfigurationManager Configuration => web.Configuration;

        public MauiAppBuilder UseMauiApp<TApp>() where TApp : Application
        {
            Services.AddSingleton<Application, TApp>();
            return this;
        }

        public MauiApp Build() => new(web.Build());
    }

    public class MauiApp : IDisposable
    {
        internal MauiApp(WebApplication webApplication) => WebApplication = webApplication;

        public static MauiAppBuilder CreateBuilder() => new();

        /// <summary>The web host that stubs/Host serves the components from.</summary>
        public WebApplication WebApplication { get; }
        public IServiceProvider Services => WebApplication.Services;

        public void Dispose() => ((IDisposable)WebApplication).Dispose();
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Adds Blazor's server-side circuit services in place of the WebView's.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddServerSideBlazor();
            return services;
        }
    }
}

namespace Microsoft.Maui.Controls
{
    public class View { }

    public class Page { }

    public class ContentPage : Page
    {
        public View? Content { get; set; }
    }

    public class Application
    {
        public Page? MainPage { get; set; }
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public List<RootComponent> RootComponents { get; } = new();
    }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }
}
