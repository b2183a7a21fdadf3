/*
 * Renders the start page at route "/". It shows a logo and a translated welcome heading. While the
 * cascaded AuthenticationState reports no login, it also shows a login link and a register link.
 * The login link navigates inside the app to /login. The register link's click runs OpenRegister,
 * which shows a toast and then hands the registration page to the external browser. Every label
 * goes through TranslationExtensions.Translate, so the text follows the active language.
 */
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel;

namespace MAUI.Blazor.Components.Pages
{

    [Route("/")]
    public class Home : ComponentBase
    {
        [Inject]
        private ToastService toastService { get; set; } = default!;

        /// <summary>
        /// Filled by type from the unnamed AuthenticationState CascadingValue set up in Routes, so
        /// it is the same instance Routes has injected.
        /// </summary>
        [CascadingParameter]
        private AuthenticationState authState { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "d-flex flex-column justify-content-center align-items-center vh-100");
            __builder.AddMarkupContent(2, "<img style=\"max-width:300px\" src=\"images/lorralialogo.jpg\">\r\n");
            __builder.OpenElement(3, "h1");
            // This h1 is the element that FocusOnNavigate in Routes selects, so focus lands on the
            // welcome heading after navigating here.
            __builder.AddContent(4, Services.Localization.TranslationExtensions.Translate("Welcome"));
            __builder.CloseElement();
            // Logged-in users see only the logo and heading, because the whole link paragraph is
            // skipped.
            if (!authState.IsLoggedIn)
            {
                __builder.OpenElement(5, "p");
                __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(6);
                __builder.AddComponentParameter(7, "href", "/login");
                __builder.AddComponentParameter(8, "class", "nav-item");
                __builder.AddComponentParameter(9, "active-class", "active");
                __builder.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddContent(11, Services.Localization.TranslationExtensions.Translate("Login"));
                }));
                __builder.CloseComponent();
                __builder.AddContent(12, " ");
                __builder.AddContent(13, Services.Localization.TranslationExtensions.Translate("Or"));
                __builder.AddMarkupContent(14, "\r\n            ");
                __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(15);
                // No href is passed, so clicking this NavLink does not change the app route; the
                // click only invokes OpenRegister.
                __builder.AddComponentParameter(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenRegister));
                __builder.AddComponentParameter(17, "class", "nav-item cursor-pointer");
                __builder.AddComponentParameter(18, "active-class", "active");
                __builder.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddContent(20, Services.Localization.TranslationExtensions.Translate("Register"));
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        private async Task OpenRegister()
        {
            // The warning toast is raised before the launch is awaited, so it is already shown
            // when Launcher.OpenAsync hands the URL to the system's default handler.
            toastService.ShowToast("warn", "Yönlendiriliyorsunuz..", "Kayıt Ol ve Şifremi Unuttum işlemleri için tarayıcıdan devam ediniz.", 5000);

            await Launcher.OpenAsync("https://portal.example/tr/kayit/");
        }
    }
}
