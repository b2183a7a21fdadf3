/*
 * Renders a login form whose email and password inputs are bound to fields, and on submit sends
 * them to the user service. A successful result stores the returned token, credits, refresh token
 * and expiration in the injected authentication state and navigates to the home route. While a
 * request is in flight, one busy flag disables both inputs and the button and swaps the button
 * label for a spinner. A separate clickable text shows a toast and opens a password-reset page in
 * the external browser.
 */
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Entities;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MAUI.Blazor.Components.Pages;

[Route( "/login" )]
public class Login : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private ToastService toastService { get; set; }
    [Inject] private UserService userService { get; set; }
    [Inject] private AuthenticationState authenticationState { get; set; }

    private string email = string.Empty;
    private string password = string.Empty;
    private bool IsButtonDisabled { get; set; } = false;

    /// <summary>
    /// The markup is built by hand, and each sequence number must stay tied to its source position
    /// so the renderer's diff matches frames across renders; that is why the two branches of the
    /// button content use separate ranges (38–39 and 40–46).
    /// </summary>
    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        builder.OpenElement( 0, "div" );
        builder.AddAttribute( 1, "class", "d-flex justify-content-center align-items-center vh-100 flex-column" );
        builder.OpenElement( 2, "form" );
        // Submitting the form, by the button or the Enter key, runs HandleLogin through an
        // EventCallback, so the component re-renders around the handler's awaits.
        builder.AddAttribute( 3, "onsubmit", EventCallback.Factory.Create<EventArgs>( this, HandleLogin ) );

        builder.OpenElement( 4, "div" );
        builder.AddAttribute( 5, "class", "mb-3" );
        builder.OpenElement( 6, "label" );
        builder.AddAttribute( 7, "for", "email" );
        builder.AddAttribute( 8, "class", "form-label" );
        builder.AddContent( 9, TranslationExtensions.Translate( "Email" ) );
        builder.CloseElement();
        builder.AddMarkupContent( 10, "\r\n            " );
        builder.OpenElement( 11, "input" );
        builder.AddAttribute( 12, "id", "email" );
        builder.AddAttribute( 13, "disabled", IsButtonDisabled );
        builder.AddAttribute( 14, "class", "form-control" );
        builder.AddAttribute( 15, "value", BindConverter.FormatValue( email ) );
        // CreateBinder assigns the input string to email on the change event, which fires when the
        // field is committed or loses focus, not on each keystroke; SetUpdatesAttributeName below
        // tells the renderer that this handler owns the value attribute.
        builder.AddAttribute( 16, "onchange", EventCallback.Factory.CreateBinder( this, value => email = value, email ) );
        builder.SetUpdatesAttributeName( "value" );
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent( 17, "\r\n        " );

        builder.OpenElement( 18, "div" );
        builder.AddAttribute( 19, "class", "mb-3" );
        builder.OpenElement( 20, "label" );
        builder.AddAttribute( 21, "for", "password" );
        builder.AddAttribute( 22, "class", "form-label" );
        builder.AddContent( 23, TranslationExtensions.Translate( "Password" ) );
        builder.CloseElement();
        builder.AddMarkupContent( 24, "\r\n            " );
        builder.OpenElement( 25, "input" );
        builder.AddAttribute( 26, "id", "password" );
        builder.AddAttribute( 27, "disabled", IsButtonDisabled );
        builder.AddAttribute( 28, "type", "password" );
        builder.AddAttribute( 29, "class", "form-control" );
        builder.AddAttribute( 30, "value", BindConverter.FormatValue( password ) );
        builder.AddAttribute( 31, "onchange", EventCallback.Factory.CreateBinder( this, value => password = value, password ) );
        builder.SetUpdatesAttributeName( "value" );
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent( 32, "\r\n        " );

        builder.OpenElement( 33, "button" );
        builder.AddAttribute( 34, "type", "submit" );
        builder.AddAttribute( 35, "disabled", IsButtonDisabled );
        builder.AddAttribute( 36, "class", "btn btn-primary w-100 d-flex align-items-center justify-content-center" );
        builder.AddAttribute( 37, "style", "min-height: 40px;" );
        // Only one branch renders: the translated label when idle, otherwise a small spinner whose
        // visually hidden text keeps the button announced to screen readers.
        if( !IsButtonDisabled )
        {
            builder.OpenElement( 38, "span" );
            builder.AddContent( 39, TranslationExtensions.Translate( "Login" ) );
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement( 40, "div" );
            builder.AddAttribute( 41, "class", "spinner-border" );
            builder.AddAttribute( 42, "role", "status" );
            builder.AddAttribute( 43, "style", "width: 1rem; height: 1rem;" );
            builder.OpenElement( 44, "span" );
            builder.AddAttribute( 45, "class", "visually-hidden" );
            builder.AddContent( 46, TranslationExtensions.Translate( "Loading" ) + "..." );
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent( 47, "\r\n        " );

        builder.OpenElement( 48, "p" );
        // The handler is on a plain paragraph rather than a link, so the click runs ResetPassword
        // instead of navigating inside the app.
        builder.AddAttribute( 49, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, ResetPassword ) );
        builder.AddAttribute( 50, "class", "text-danger cursor-pointer text-center mt-2" );
        builder.AddContent( 51, TranslationExtensions.Translate( "Forgot Password?" ) );
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Setting the flag before the first await lets the render Blazor performs when the handler
    /// yields show the disabled inputs and spinner. The finally block clears the flag whether the
    /// call succeeds, fails or throws, and the render after the handler completes shows the form
    /// again.
    /// </summary>
    private async Task HandleLogin()
    {
        IsButtonDisabled = true;
        try
        {
           var apiResult = await userService.Login( email, password );
            // An unsuccessful result leaves the page as it is; UserService.Login has shown its error.
            if( apiResult.IsSuccessful )
            {
                // The session data comes from the service result, except the email, which is the
                // one typed into the form.
                await authenticationState.LogInAsync( apiResult.Data.Token, email, apiResult.Data.Credits, apiResult.Data.RefreshToken, apiResult.Data.Expiration );
                StateHasChanged();
                // forceLoad false keeps the navigation inside the app without a reload, and
                // replace false adds a history entry, so Back returns here.
                navigationManager.NavigateTo( "/", forceLoad: false, replace: false );
            }
        }
        catch( Exception )
        {
            // Any exception from the login call or from storing the state lands here and shows a
            // fixed Turkish failure toast for 5000 ms; the exception object itself is not used.
            toastService.ShowToast( "error", "Başarısız", "Giriş başarısız.", 5000 );
        }
        finally
        {
            IsButtonDisabled = false;
        }
    }

    /// <summary>
    /// The warning toast, shown for 5000 ms, tells the user in Turkish that registration and
    /// password reset continue in the browser. Launcher then hands the address to the platform's
    /// default browser, and this page does not change.
    /// </summary>
    private async Task ResetPassword()
    {
        toastService.ShowToast( "warn", "Yönlendiriliyorsunuz..", "Kayıt Ol ve Şifremi Unuttum işlemleri için tarayıcıdan devam ediniz.", 5000 );
        await Launcher.OpenAsync( new Uri( "https://docs-portal.example/tr/sifremi-unuttum/" ) );
    }
}
