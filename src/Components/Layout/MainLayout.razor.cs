/*
 * Runs the app's startup sequence and draws the shell that wraps every page. OnInitialized loads
 * the current language and checks for an update. If an update is available it marks the layout
 * loaded and stops, so only the update screen is drawn. Otherwise it refreshes the session, opens
 * the notification hub, loads translations and subscribes to auth and language events.
 * BuildRenderTree picks the spinner, the update screen or the full page from IsLoaded and
 * UpdateResponse. IsProfileModalOpen is shared by the profile icon, the modal's close icon, Logout
 * and RefreshToken, each of which flips or clears it.
 */
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Entities;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using MAUI.Blazor.Services.SignalR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Reflection;
using System.Threading.Tasks;
using MAUI.Blazor.Constants;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Exception = System.Exception;

namespace MAUI.Blazor.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    // Scope attribute used by the component's isolated styles
    private const string CssScope = "b-p8fcxg0tn9";

    [Inject] private UpdateService updateService { get; set; }
    [Inject] private OcrService ocrService { get; set; }
    [Inject] private SignalRService signalRService { get; set; }
    [Inject] private LocalizationService localizationService { get; set; }
    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private ToastService toastService { get; set; }
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private UserService userService { get; set; }
    [Inject] private AuthenticationState authenticationState { get; set; }
    /// <summary>
    /// The default says no update and holds an empty notes list. Renders that run before
    /// CheckForUpdates finishes, or after it throws, therefore take the normal page path, and the
    /// notes loop always has a list to walk.
    /// </summary>
    private UpdateResponse UpdateResponse { get; set; } = new UpdateResponse() { IsUpdateAvailable = false, VersionNotes = new() };
    /// <summary>
    /// Placeholder until CheckForUpdates reads the assembly version. It is only displayed on the
    /// update screen.
    /// </summary>
    private string userVersion = "0.0.0";


    [CascadingParameter(Name = "LastCheckDate")] private DateTime LastCheckDate { get; set; }
    [CascadingParameter(Name = "IsApiUp")] private bool IsApiUp { get; set; }
    [CascadingParameter(Name = "IsConnected")] private bool IsNetworkConnected { get; set; }
    /// <summary>
    /// Gates BuildRenderTree. Both exits of OnInitialized set it to true, and until then only the
    /// toast host and the spinner are drawn.
    /// </summary>
    public bool IsLoaded { get; set; } = false;
    /// <summary>
    /// Drives both the dimming overlay and the profile modal. It is toggled rather than set by the
    /// icon, the close icon, Logout and the non-init RefreshToken path.
    /// </summary>
    private bool IsProfileModalOpen { get; set; } = false;
    /// <summary>
    /// While true, the update button is disabled and shows its busy label, so a second download
    /// cannot start during the first.
    /// </summary>
    private bool IsUpdating { get; set; }
    /// <summary>
    /// At most one live connection is kept. ConnectToHub disposes it on sign-out or before building
    /// a replacement.
    /// </summary>
    private HubConnection _hubConnection;

    /// <summary>
    /// The sequence numbers are fixed literals that stay unique across every branch and helper. For
    /// example, the toast uses 0, the update screen 1–34, the overlay 35, the page 36–146 and the
    /// spinner 147. New frames need new constant numbers so the diff can match frames between
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Toast notifications
        builder.OpenComponent<ToastComponent>(0);
        builder.CloseComponent();

        if (!IsLoaded)
        {
            // Loading spinner
            builder.AddMarkupContent(147, $"<div class=\"d-flex justify-content-center align-items-center flex-column h-100vh\" {CssScope}><div class=\"spinner-border text-danger\" role=\"status\" {CssScope}><span class=\"visually-hidden\" {CssScope}>Loading...</span></div></div>");
            return;
        }

        // An available update replaces the whole shell, leaving the update button as the only way
        // forward.
        if (UpdateResponse.IsUpdateAvailable)
        {
            BuildUpdateScreen(builder);
            return;
        }

        if (IsProfileModalOpen)
        {
            // The overlay is a sibling placed before the page div, while the modal itself is drawn
            // inside the article further down.
            builder.AddMarkupContent(35, $"<div class=\"overlay\" {CssScope}></div>");
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "page");
        builder.AddAttribute(38, CssScope);
        // Sidebar
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "sidebar");
        builder.AddAttribute(41, CssScope);
        builder.OpenComponent<NavMenu>(42);
        builder.CloseComponent();
        builder.CloseElement(); // Close: div (sidebar)
        builder.AddMarkupContent(43, "\r\n\r\n            ");
        builder.OpenElement(44, "main");
        builder.AddAttribute(45, CssScope);
        // Top row
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "top-row");
        builder.AddAttribute(48, CssScope);
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, CssScope);
        // Guests get login and register links; signed-in users get their credits and the profile
        // icon.
        if (!authenticationState.IsLoggedIn)
        {
            BuildGuestLinks(builder);
        }
        else
        {
            BuildUserSummary(builder);
        }
        builder.CloseElement(); // Close: div
        builder.CloseElement(); // Close: div (top-row)
        builder.AddMarkupContent(81, "\r\n\r\n                ");
        // Page content
        builder.OpenElement(82, "article");
        builder.AddAttribute(83, "class", "content px-4");
        builder.AddAttribute(84, CssScope);
        // Body is the routed page. The modal follows it inside the same article.
        builder.AddContent(85, Body);
        if (IsProfileModalOpen)
        {
            BuildProfileModal(builder);
        }
        builder.CloseElement(); // Close: article
        builder.CloseElement(); // Close: main
        builder.CloseElement(); // Close: div (page)
    }

    /// <summary>
    /// Shows the installed version beside the latest one, lists the version notes and wires the
    /// button to StartUpdate.
    /// </summary>
    private void BuildUpdateScreen(RenderTreeBuilder builder)
    {
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "d-flex flex-column vh-100 w-full justify-content-center align-items-center");
        builder.AddAttribute(3, CssScope);
        builder.AddMarkupContent(4, $"<p {CssScope}>Yeni bir güncelleme mevcut.</p>\r\n            ");
        builder.AddMarkupContent(5, $"<p {CssScope}>Uygulamayı kullanmaya devam edebilmek için uygulamanızı güncellemeniz gerekmektedir.</p>\r\n            ");
        // Installed version
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, CssScope);
        builder.AddMarkupContent(8, "Yüklü Versiyon: ");
        builder.OpenElement(9, "b");
        builder.AddAttribute(10, CssScope);
        builder.AddContent(11, userVersion);
        builder.CloseElement(); // Close: b
        builder.CloseElement(); // Close: p
        builder.AddMarkupContent(12, "\r\n            ");
        // Latest version
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, CssScope);
        builder.AddMarkupContent(15, "Güncel Son Versiyon: ");
        builder.OpenElement(16, "b");
        builder.AddAttribute(17, CssScope);
        builder.AddContent(18, UpdateResponse.LatestVersion);
        builder.CloseElement(); // Close: b
        builder.CloseElement(); // Close: p
        builder.AddMarkupContent(19, $"\r\n\r\n            <hr {CssScope}>\r\n            ");
        builder.AddMarkupContent(20, $"<h5 {CssScope}>Versiyon Notları</h5>\r\n            ");
        // Version notes
        builder.OpenElement(21, "ul");
        builder.AddAttribute(22, CssScope);
        // An empty notes list renders an empty ul. The shared sequence numbers inside the loop are
        // allowed because each iteration emits the same frame shape.
        foreach (var note in UpdateResponse.VersionNotes)
        {
            builder.OpenElement(23, "li");
            builder.AddAttribute(24, CssScope);
            builder.AddContent(25, note);
            builder.CloseElement(); // Close: li
        }
        builder.CloseElement(); // Close: ul
        builder.AddMarkupContent(26, "\r\n            ");
        // Update button
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartUpdate));
        builder.AddAttribute(29, "class", "btn btn-primary");
        // Bound to IsUpdating, so the button re-enables after StartUpdate resets the flag, whether
        // the download succeeded or failed.
        builder.AddAttribute(30, "disabled", IsUpdating);
        builder.AddAttribute(31, CssScope);
        builder.AddContent(32, IsUpdating ? "Güncelleniyor..." : "Güncelle");
        builder.CloseElement(); // Close: button
        builder.AddMarkupContent(33, "\r\n            ");
        builder.AddMarkupContent(34, $"<small {CssScope}>Güncelleme esnasında Lorralia kapanıp tekrar açılacaktır.</small>");
        builder.CloseElement(); // Close: div
    }

    /// <summary>
    /// The login link routes inside the app to /login. The register link has no href, and its click
    /// runs OpenRegister, which hands off to the external browser.
    /// </summary>
    private void BuildGuestLinks(RenderTreeBuilder builder)
    {
        // Login link
        builder.OpenComponent<NavLink>(51);
        builder.AddComponentParameter(52, "href", "/login");
        builder.AddComponentParameter(53, "class", "nav-item");
        builder.AddComponentParameter(54, "active-class", "active");
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(56, "Login".Translate())));
        builder.CloseComponent();
        builder.AddMarkupContent(57, "\r\n                            ");
        // Register link
        builder.OpenComponent<NavLink>(58);
        builder.AddComponentParameter(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRegister()));
        builder.AddComponentParameter(60, "class", "nav-item cursor-pointer");
        builder.AddComponentParameter(61, "active-class", "active");
        builder.AddAttribute(62, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(63, "Register".Translate())));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shown in the top row when signed in. Credits come straight from authenticationState, so a
    /// re-render after RefreshStateAsync shows the new balance.
    /// </summary>
    private void BuildUserSummary(RenderTreeBuilder builder)
    {
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "d-flex justify-content-center align-items-center flex-row");
        builder.AddAttribute(66, CssScope);
        // Credits
        builder.OpenElement(67, "p");
        builder.AddAttribute(68, "class", "mx-2");
        builder.AddAttribute(69, CssScope);
        builder.AddContent(70, "Active Credits".Translate());
        builder.AddContent(71, " ");
        builder.OpenElement(72, "b");
        builder.AddAttribute(73, "class", "text-success");
        builder.AddAttribute(74, CssScope);
        builder.AddContent(75, authenticationState.Credits);
        builder.CloseElement(); // Close: b
        builder.CloseElement(); // Close: p
        builder.AddMarkupContent(76, "\r\n                                ");
        // Profile icon
        builder.OpenElement(77, "i");
        builder.AddAttribute(78, "class", "bi bi-person-circle");
        // Flips the flag, so one click opens the modal and the next closes it. The close icon
        // inside the modal uses the same toggle.
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IsProfileModalOpen = !IsProfileModalOpen));
        builder.AddAttribute(80, CssScope);
        builder.CloseElement(); // Close: i
        builder.CloseElement(); // Close: div
    }

    /// <summary>
    /// Lists user name, email and credits from authenticationState, plus refresh and sign-out
    /// buttons. Both buttons leave the modal closed because their handlers flip the flag while it
    /// is true.
    /// </summary>
    private void BuildProfileModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "modal fade show d-block d-flex justify-content-center align-items-center");
        builder.AddAttribute(88, "tabindex", "-1");
        builder.AddAttribute(89, CssScope);
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "modal-dialog w-00");
        builder.AddAttribute(92, CssScope);
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "modal-content");
        builder.AddAttribute(95, CssScope);
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "modal-body");
        builder.AddAttribute(98, CssScope);
        // Close icon
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "d-flex justify-content-end");
        builder.AddAttribute(101, CssScope);
        builder.OpenElement(102, "i");
        builder.AddAttribute(103, "class", "bi bi-x-lg cursor-pointer");
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IsProfileModalOpen = !IsProfileModalOpen));
        builder.AddAttribute(105, CssScope);
        builder.CloseElement(); // Close: i
        builder.CloseElement(); // Close: div
        builder.AddMarkupContent(106, "\r\n                                        ");
        // Profile details
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "p-5 d-flex flex-column justify-content-center align-items-center profile-modal");
        builder.AddAttribute(109, CssScope);
        builder.AddMarkupContent(110, $"<img src=\"images/user.png\" {CssScope}>\r\n                                            ");
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "mt-3 text-center");
        builder.AddAttribute(113, CssScope);
        builder.OpenElement(114, "h3");
        builder.AddAttribute(115, CssScope);
        builder.AddContent(116, authenticationState.UserName);
        builder.CloseElement(); // Close: h3
        builder.AddMarkupContent(117, "\r\n                                                ");
        builder.OpenElement(118, "h5");
        builder.AddAttribute(119, CssScope);
        builder.AddContent(120, authenticationState.Email);
        builder.CloseElement(); // Close: h5
        builder.AddMarkupContent(121, "\r\n                                                ");
        builder.OpenElement(122, "p");
        builder.AddAttribute(123, CssScope);
        builder.AddContent(124, "Active Credits".Translate());
        builder.AddContent(125, " ");
        builder.OpenElement(126, "b");
        builder.AddAttribute(127, "class", "text-success");
        builder.AddAttribute(128, CssScope);
        builder.AddContent(129, authenticationState.Credits);
        builder.CloseElement(); // Close: b
        builder.CloseElement(); // Close: p
        builder.AddMarkupContent(130, "\r\n                                                ");
        // Actions
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "d-flex mt-3 justify-content-center align-items-center gap-3");
        builder.AddAttribute(133, CssScope);
        builder.OpenElement(134, "button");
        // false selects the manual-refresh path, which shows the refreshed toast and toggles the
        // modal shut.
        builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshToken(false)));
        builder.AddAttribute(136, "class", "btn btn-primary");
        builder.AddAttribute(137, CssScope);
        builder.AddMarkupContent(138, $"<i class=\"bi bi-arrow-repeat mr-2\" {CssScope}></i> ");
        builder.AddContent(139, "Refresh Session".Translate());
        builder.CloseElement(); // Close: button
        builder.AddMarkupContent(140, "\r\n                                                    ");
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
        builder.AddAttribute(143, "class", "btn btn-secondary");
        builder.AddAttribute(144, CssScope);
        builder.AddMarkupContent(145, $"<i class=\"bi bi-box-arrow-right mr-2\" {CssScope}></i> ");
        builder.AddContent(146, "Sign Out".Translate());
        builder.CloseElement(); // Close: button
        builder.CloseElement(); // Close: div (actions)
        builder.CloseElement(); // Close: div (text-center)
        builder.CloseElement(); // Close: div (profile-modal)
        builder.CloseElement(); // Close: div (modal-body)
        builder.CloseElement(); // Close: div (modal-content)
        builder.CloseElement(); // Close: div (modal-dialog)
        builder.CloseElement(); // Close: div (modal)
    }

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
    }
    /// <summary>
    /// Being async void, the framework does not await it. The first render happens at the first
    /// await and shows the spinner, and the explicit StateHasChanged calls redraw once IsLoaded is
    /// set. RefreshToken runs before ConnectToHub because ConnectToHub reads IsLoggedIn from the
    /// state that RefreshStateAsync updates. The early return on an available update skips the
    /// session refresh, the hub, translations and both event subscriptions.
    /// </summary>
    protected override async void OnInitialized()
    {
        await localizationService.GetCurrentLanguageAsync();
        await CheckForUpdates();

        if (UpdateResponse.IsUpdateAvailable)
        {
            IsLoaded = true;
            StateHasChanged();
            return;
        }

        await RefreshToken(true);
        await ConnectToHub();
        
        await localizationService.LoadTranslationsAsync();
        authenticationState.StateChanged += OnAuthChange;
        localizationService.OnLangChanged += OnStateChange;
        IsLoaded = true;
        StateHasChanged();
        base.OnInitialized();
    }

    /// <summary>
    /// IsUpdating is reset whether DownloadMsixAsync returns or throws; a failed download is
    /// shown as a toast, so the button can be pressed again.
    /// </summary>
    private async Task StartUpdate()
    {
        IsUpdating = true;
        // Re-rendering before the await shows the disabled, busy button while the download runs.
        StateHasChanged();
        try
        {
            await updateService.DownloadMsixAsync();
        }
        catch (Exception)
        {
            toastService.ShowToast("error", "Hata", "Güncelleme indirilemedi.", 5000);
        }
        IsUpdating = false;
        StateHasChanged();
    }

    private async Task CheckForUpdates()
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version!;
            userVersion = $"{version.Major}.{version.Minor}.{version.Build}";

            UpdateResponse = await updateService.HasUpdate();
        }
        catch (Exception) { }
        finally { StateHasChanged(); }
    }
    /// <summary>
    /// Keeps the hub connection in step with login state. It is called at startup and again from
    /// OnAuthChange on every auth state change.
    /// </summary>
    private async Task ConnectToHub()
    {
        if (!authenticationState.IsLoggedIn)
        {
            // A sign-out closes the previous user's connection.
            if (_hubConnection != null) await _hubConnection.DisposeAsync();
            await JSRuntime.InvokeVoidAsync("log", "Not logged in to notification hub because user is not logged in.");
            return;
        }
        // Guards against a second connection when OnAuthChange fires during an earlier connect or
        // while connected; in a Disconnected or Reconnecting state the old one is closed and a new
        // connection is built.
        if (_hubConnection != null &&
            (_hubConnection.State == HubConnectionState.Connected ||
             _hubConnection.State == HubConnectionState.Connecting))
        {
            await JSRuntime.InvokeVoidAsync("log", "Already connected or connecting to the hub.");
            return;
        }

        if (_hubConnection != null) await _hubConnection.DisposeAsync();

        try
        {
            // The four reconnect delays mean SignalR retries at once, then after 10 s, 30 s and 1
            // min. After that it stops retrying, and only a new ConnectToHub call builds a fresh
            // connection.
            _hubConnection = new HubConnectionBuilder()
                .WithUrl(GlobalConstants.HUB_URL, options =>
                {
                    // The token is read at each connect, so reconnects send the one a session
                    // refresh stored.
                    options.AccessTokenProvider = () => SecureStorage.GetAsync(GlobalConstants.JWT_KEY);
                })
                .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1) })
                .Build();

            // SignalR invokes handlers off the renderer's dispatcher. InvokeAsync moves the
            // completion of the pushed id and the re-render onto it.
            _hubConnection.On<string>("OcrCompleted", (id) =>
            {
                InvokeAsync(() =>
                {
                    signalRService.CompleteOcr(id);
                    StateHasChanged();
                });
            });

            // When the server sends Connected, every finished transaction is processed through
            // ocrService and the UI is redrawn, again on the dispatcher.
            _hubConnection.On("Connected", () =>
            {
                InvokeAsync(async () =>
                {
                    await ocrService.ProcessAllFinishedTransactions();
                    StateHasChanged();
                });
            });
            // A failed start is caught below and only logged, so initialization still finishes
            // with _hubConnection present but not connected.
            await _hubConnection.StartAsync();
        }
        catch (Exception exception)
        {
            await JSRuntime.InvokeVoidAsync("log", exception.Message);
            Console.WriteLine(exception.Message);
        }
        finally
        {
            await JSRuntime.InvokeVoidAsync("log", "Bağlantı başarılı.");
            Console.WriteLine($"Hub'a bağlantı.");
        }
    }

    /// <summary>
    /// Handles authenticationState.StateChanged. On login it opens a hub connection, on logout it
    /// disposes it, and then it redraws.
    /// </summary>
    private async void OnAuthChange()
    {
        await ConnectToHub();
        OnStateChange();
    }
    /// <summary>
    /// Used both for language changes and after auth changes. InvokeAsync lets it be raised from
    /// any thread.
    /// </summary>
    private async void OnStateChange()
    {
        InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// The sign-out button exists only inside the modal, so the flag is true here and the toggle
    /// closes the modal after navigating to /login.
    /// </summary>
    private async Task Logout()
    {
        await authenticationState.LogOutAsync();
        navigationManager.NavigateTo("/login", false);
        IsProfileModalOpen = !IsProfileModalOpen;
    }
    /// <summary>
    /// The toast explains the hand-off first, then Launcher opens the registration page in the
    /// system browser outside the app.
    /// </summary>
    private async Task OpenRegister()
    {
        toastService.ShowToast("warn", "Yönlendiriliyorsunuz..","Kayıt Ol ve Şifremi Unuttum işlemleri için tarayıcıdan devam ediniz.", 5000);
        await Launcher.OpenAsync("https://lorralia.example/tr/kayit/");
    }

    /// <summary>
    /// A null response leaves authenticationState untouched and forces the modal closed. Otherwise
    /// the returned data refreshes the auth state, which raises StateChanged and so triggers
    /// OnAuthChange. init only chooses the toast text and whether the modal is toggled.
    /// </summary>
    private async Task RefreshToken(bool init = false)
    {
        var response = await userService.RefreshToken();
        if (response == null)
        {
            IsProfileModalOpen = false;
            return;
        }
        
        await authenticationState.RefreshStateAsync(response.Data!);
        if (!init)
        {
            toastService.ShowToast("info", "Başarılı", "Sistem güncellendi.", 5000);
            // The manual path is reached from the modal's button while the flag is true, so this
            // toggle closes the modal.
            IsProfileModalOpen = !IsProfileModalOpen;
        }
        else
        {
            toastService.ShowToast("info", "Başarılı", "Sistem'e bağlandı.", 5000);
        }
    }
}
