/*
 * Root component that wraps the app's Router in four nested cascading values: network
 * connectivity, API availability, the time of the last connectivity check and the shared
 * AuthenticationState. On initialization it subscribes to ConnectivityService's three events and
 * starts monitoring, then initializes the auth state and the storage directory. Each event handler
 * copies the reported value into a field and requests a re-render, so descendants such as
 * MainLayout and Home receive fresh cascaded values. Dispose undoes the subscriptions and stops
 * monitoring.
 */
using MAUI.Blazor.Components.Layout;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;
using System.Reflection;

namespace MAUI.Blazor.Components
{
    public class Routes : ComponentBase, IDisposable
    {
        [Inject]
        private StorageService StorageService { get; set; } = default!;

        [Inject]
        private ConnectivityService ConnectivityService { get; set; } = default!;

        [Inject]
        private AuthenticationState AuthState { get; set; } = default!;

        /// <summary>
        /// Both flags start true, so until a check reports otherwise the UI treats the device as
        /// online and the API as reachable.
        /// </summary>
        private bool isConnected = true;
        private bool isApiUp = true;
        /// <summary>
        /// Holds the construction time until the first OnCheckCompleted event replaces it with the
        /// reported timestamp.
        /// </summary>
        private DateTime lastCheck = DateTime.Now;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Named cascading values are matched by name, so receivers must use "IsConnected" and
            // "LastCheckDate" exactly as written here.
            __Blazor.MAUI.Blazor.Components.Routes.TypeInference.CreateCascadingValue_0<bool>(__builder, 0, 1, "IsConnected", 2, isConnected, 3, new RenderFragment((__builder2) => {
                // MainLayout receives this value by the name "IsApiUp", so a renamed receiver gets
                // nothing.
                __Blazor.MAUI.Blazor.Components.Routes.TypeInference.CreateCascadingValue_1<bool>(__builder2, 4, 5, "IsApiUp", 6, isApiUp, 7, new RenderFragment((__builder3) => {
                    __Blazor.MAUI.Blazor.Components.Routes.TypeInference.CreateCascadingValue_2<DateTime>(__builder3, 8, 9, "LastCheckDate", 10, lastCheck, 11, new RenderFragment((__builder4) => {
                        // This value has no name and is matched by type, which is how Home's
                        // authState parameter gets this instance.
                        __Blazor.MAUI.Blazor.Components.Routes.TypeInference.CreateCascadingValue_3<MAUI.Blazor.Contexts.AuthenticationState>(__builder4, 12, 13, AuthState, 14, new RenderFragment((__builder5) => {
                            __builder5.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(15);
                            // The Router scans this assembly for components marked with [Route],
                            // such as Home at "/".
                            __builder5.AddComponentParameter(16, "AppAssembly", typeof(MauiProgram).Assembly);
                            __builder5.AddAttribute(17, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => new RenderFragment((__builder6) => {
                                __builder6.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(18);
                                __builder6.AddComponentParameter(19, "RouteData", routeData);
                                // Pages without a layout of their own are wrapped in MainLayout,
                                // which reads the cascaded IsApiUp.
                                __builder6.AddComponentParameter(20, "DefaultLayout", typeof(MainLayout));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(21, "\r\n                        ");
                                __builder6.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(22);
                                __builder6.AddComponentParameter(23, "RouteData", routeData);
                                __builder6.AddComponentParameter(24, "Selector", "h1");
                                __builder6.CloseComponent();
                            })));
                            __builder5.AddAttribute(25, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                // Unmatched URLs still render inside MainLayout, showing a
                                // translated not-found heading and a link back to "/".
                                __builder6.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(26);
                                __builder6.AddComponentParameter(27, "Layout", typeof(MainLayout));
                                __builder6.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.OpenElement(29, "h3");
                                    __builder7.AddContent(30, TranslationExtensions.Translate("Page Not Found"));
                                    __builder7.AddContent(31, " (404)");
                                    __builder7.CloseElement();
                                    __builder7.AddMarkupContent(32, "\r\n                            ");
                                    __builder7.OpenElement(33, "a");
                                    __builder7.AddAttribute(34, "href", "/");
                                    __builder7.AddContent(35, TranslationExtensions.Translate("Back To Homepage"));
                                    __builder7.CloseElement();
                                }));
                                __builder6.CloseComponent();
                            }));
                            __builder5.CloseComponent();
                        }));
                    }));
                }));
            }));
        }

        protected override async void OnInitialized()
        {
            // Handlers are attached before StartMonitoring, so any result raised as soon as
            // monitoring begins already reaches them.
            ConnectivityService.OnCheckCompleted += HandleCheckCompleted;
            ConnectivityService.OnConnectivityChanged += HandleConnectivityChange;
            ConnectivityService.OnApiStatusChecked += HandleApiStatusChange;

            ConnectivityService.StartMonitoring();

            // Because OnInitialized returns at this first await, the first render can happen
            // before auth and storage setup have finished.
            await AuthState.InitializeAsync();
            await StorageService.GetOrSetDefaulDirectory();
        }


        private void HandleCheckCompleted(DateTime checkTime)
        {
            lastCheck = checkTime;
            // InvokeAsync runs StateHasChanged on the component's dispatcher, which keeps the
            // re-render valid even if the event is raised on another thread.
            InvokeAsync(StateHasChanged);
        }

        private void HandleConnectivityChange(bool isConnected)
        {
            this.isConnected = isConnected;
            InvokeAsync(StateHasChanged);
        }

        private void HandleApiStatusChange(bool isApiUp)
        {
            this.isApiUp = isApiUp;
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Detaches the check, connectivity and API handlers and stops monitoring.
        /// </summary>
        public void Dispose()
        {
            // Each -= mirrors a += in OnInitialized; if they stayed attached, the service would
            // keep calling handlers on this disposed component.
            ConnectivityService.OnCheckCompleted -= HandleCheckCompleted;
            ConnectivityService.OnConnectivityChanged -= HandleConnectivityChange;
            ConnectivityService.OnApiStatusChecked -= HandleApiStatusChange;
            ConnectivityService.StopMonitoring();
        }
    }
}
