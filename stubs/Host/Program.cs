// Stand-in for the app's WinUI host (src/WinUI): as MauiWinUIApplication does, it calls
// MauiProgram.CreateMauiApp(), takes the App and its MainPage's BlazorWebView, and shows that in a
// browser instead of a WebView, through Blazor's server circuit.
// Start: dotnet run --project stubs/Host --urls http://127.0.0.1:5000
using System.Text.Json;
using MAUI.Blazor;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Controls;

var mauiApp = MauiProgram.CreateMauiApp();
var application = mauiApp.Services.GetRequiredService<Application>();
var webView = (BlazorWebView)((ContentPage)application.MainPage!).Content!;

// Each root component is registered for JavaScript under its selector and added there by the page.
var circuitOptions = mauiApp.Services.GetRequiredService<IOptions<CircuitOptions>>().Value;
foreach (var root in webView.RootComponents)
{
    circuitOptions.RootComponents.RegisterForJavaScript(root.ComponentType!, root.Selector!);
}
var selectors = JsonSerializer.Serialize(webView.RootComponents.Select(root => root.Selector));
var startScript = $$"""
    (() => {
        const script = document.createElement('script');
        script.src = '_framework/blazor.server.js';
        script.setAttribute('autostart', 'false');
        script.onload = async () => {
            await Blazor.start();
            for (const selector of {{selectors}}) {
                await Blazor.rootComponents.add(document.querySelector(selector), selector, {});
            }
        };
        document.body.appendChild(script);
    })();
    """;

var web = mauiApp.WebApplication;
web.UseStaticFiles();
web.MapGet("/_framework/blazor.webview.js", () => Results.Content(startScript, "text/javascript"));
web.MapBlazorHub();
web.MapFallbackToFile(Path.GetFileName(webView.HostPage!));
web.Run(new ConfigurationBuilder().AddCommandLine(args).Build()["urls"] ?? "http://127.0.0.1:5000");
