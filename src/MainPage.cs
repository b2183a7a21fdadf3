using Microsoft.AspNetCore.Components.WebView.Maui;

namespace MAUI.Blazor;

/// <summary>
/// Holds the BlazorWebView that hosts the Razor components: the host page and the Routes root
/// component at #app.
/// </summary>
public class MainPage : ContentPage
{
    public MainPage()
    {
        var blazorWebView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        blazorWebView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.Routes) });
        Content = blazorWebView;
    }
}
