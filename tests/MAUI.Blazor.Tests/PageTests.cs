using System.Reflection;
using Bunit;
using MAUI.Blazor.Components;
using MAUI.Blazor.Components.Layout;
using MAUI.Blazor.Components.Pages;
using MAUI.Blazor.Components.Pages.Converters;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Data;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Xunit;

namespace MAUI.Blazor.Tests;

/// <summary>Each job through the page that offers it, with the app's services and the web API stand-in.</summary>
public class PageTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so EndTest runs after
    /// every test, whether it passed or failed.
    /// </summary>
    public void Dispose() => TestApp.EndTest();

    /// <summary>
    /// Used in place of bUnit's default wait timeout wherever a step waits on the backend, an OCR
    /// run or the hub connection.
    /// </summary>
    static readonly TimeSpan Slow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The rows go straight into SQLite before the page is rendered. Each term matches only one of
    /// the two texts ("submarine" the first, "castle" the second), so both snippets appearing shows
    /// that a row matching either term is listed.
    /// </summary>
    [Fact]
    public void SearchFindsStoredSnippetsByEitherTerm()
    {
        var services = TestApp.Services();
        var sqlite = services.GetRequiredService<SqliteHelper>();
        sqlite.AddOcrToSql("first", "/docs/first.pdf", "a yellow submarine below the waves");
        sqlite.AddOcrToSql("second", "/docs/second.pdf", "the purple castle on the hill");
        using var context = TestApp.Components(services);

        var cut = context.Render<OcrSearch>();
        cut.Find("#term1").Change("submarine");
        cut.Find("#term2").Change("castle");
        cut.Find("button").Click();

        cut.WaitForAssertion(() => Assert.Contains("yellow submarine below the", cut.Markup));
        Assert.Contains("purple castle on the hill", cut.Markup);
    }

    /// <summary>
    /// NavMenu and Preferences are rendered separately over the same services. The menu switching
    /// from "Ana Sayfa" to "Homepage" shows that the choice reaches other components, and the
    /// stored "en" shows that it is kept in SecureStorage.
    /// </summary>
    [Fact]
    public async Task ChoosingEnglishRendersTheMenuInEnglishAndKeepsIt()
    {
        var services = TestApp.Services();
        using var context = TestApp.Components(services);
        var menu = context.Render<NavMenu>();
        Assert.Contains("Ana Sayfa", menu.Markup);

        // Single throws unless exactly one button reads "English", so a renamed or duplicated
        // button fails the test here.
        context.Render<Preferences>().FindAll("button").Single(b => b.TextContent == "English").Click();

        menu.WaitForAssertion(() => Assert.Contains("Homepage", menu.Markup));
        Assert.Equal("en", await SecureStorage.GetAsync("CurrentLanguage"));
    }

    /// <summary>
    /// The folder does not exist yet, so saving it must create it. It must also become the value
    /// StorageService returns and appear in #defaultDirectory.
    /// </summary>
    [Fact]
    public async Task ANewDefaultDirectoryIsCreatedAndUsed()
    {
        var services = TestApp.Services();
        using var context = TestApp.Components(services);
        var folder = Path.Combine(TestEnvironment.Root, "Chosen", "Documents");

        var cut = context.Render<Preferences>();
        cut.Find("#newDirectory").Change(folder);
        cut.FindAll("button").Single(b => b.TextContent == "Kaydet").Click();

        Assert.True(Directory.Exists(folder));
        Assert.Equal(folder, await services.GetRequiredService<StorageService>().GetOrSetDefaulDirectory());
        cut.WaitForAssertion(() => Assert.Equal(folder, cut.Find("#defaultDirectory").TextContent));
    }

    [Fact]
    public void HomeSignedOutOffersLoginAndRegisterAndRegisterOpensTheBrowser()
    {
        var services = TestApp.Services();
        using var context = TestApp.Components(services);
        // Registered before the click, so the toast's title is caught.
        var toasts = Toasts(services);
        // The Launcher stub writes the address to the console. Redirecting Console.Out lets the
        // test read the address that would have opened, and the finally block puts the real output
        // back for later tests.
        var console = new StringWriter();
        var standardOutput = Console.Out;
        Console.SetOut(console);
        try
        {
            // Home takes the AuthenticationState as a cascading value. Here it is the signed-out
            // state from the services.
            var cut = context.Render<Home>(p => p.AddCascadingValue(services.GetRequiredService<AuthenticationState>()));
            Assert.Equal(new[] { "Giriş Yap", "Kayıt Ol" }, cut.FindAll("a").Select(a => a.TextContent));
            // The register link, the one of the two links with the cursor-pointer class.
            cut.Find("a.cursor-pointer").Click();

            Assert.Equal("Yönlendiriliyorsunuz..", Assert.Single(toasts));
            Assert.Contains("Launcher: https://portal.example/tr/kayit/", console.ToString());
        }
        finally
        {
            Console.SetOut(standardOutput);
        }
    }

    /// <summary>
    /// Navigating to /login before rendering Routes makes the router show the login page. A wrong
    /// password must keep the address on /login with the error. The right one must go to "/" and
    /// show the session's credits in the top row.
    /// </summary>
    [Fact]
    public async Task LoginLandsHomeWithTheCreditsAndAWrongPasswordStaysWithAnError()
    {
        var services = TestApp.Services();
        using var context = TestApp.Components(services);
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo("/login");
        var cut = context.Render<Routes>();

        // ChangeAsync awaits the bound handler, so the value is in the form's model before the
        // submit.
        await cut.WaitForElement("#email", Slow).ChangeAsync(new ChangeEventArgs { Value = TestApp.Email });
        await cut.Find("#password").ChangeAsync(new ChangeEventArgs { Value = "wrong" });
        await cut.Find("form").SubmitAsync();
        cut.WaitForAssertion(() => Assert.Contains("E-posta veya şifre hatalı.", cut.Markup), Slow);
        Assert.EndsWith("/login", navigation.Uri);

        await cut.Find("#password").ChangeAsync(new ChangeEventArgs { Value = TestApp.Password });
        await cut.Find("form").SubmitAsync();
        cut.WaitForAssertion(() => Assert.EndsWith("/", navigation.Uri), Slow);
        var credits = services.GetRequiredService<AuthenticationState>().Credits;
        Assert.True(credits > 0);
        cut.WaitForAssertion(() => Assert.Equal(credits.ToString(), cut.Find(".top-row b.text-success").TextContent));
    }

    [Fact]
    public void ANewerVersionShowsOnlyTheUpdateScreenWhichFetchesThePackage()
    {
        // The argument becomes the latest version the update check reports, as ServiceTests shows
        // with "1.2.0". With "9.1.0" the update screen replaces the normal layout.
        var services = TestApp.Services("9.1.0");
        using var context = TestApp.Components(services);
        var cut = context.Render<Routes>();

        // The two bold values are the running version, 1.0.0, and the offered one, 9.1.0. The
        // missing .sidebar shows that the menu layout is not rendered.
        cut.WaitForAssertion(() => Assert.Equal(new[] { "1.0.0", "9.1.0" }, cut.FindAll("p b").Select(b => b.TextContent)), Slow);
        Assert.Equal(2, cut.FindAll("li").Count);
        Assert.Empty(cut.FindAll(".sidebar"));

        var package = Path.Combine(FileSystem.CacheDirectory, "update.msix");
        // The old package is deleted first, so its existence afterwards proves that this click
        // downloaded it.
        File.Delete(package);
        cut.Find("button.btn-primary").Click();
        cut.WaitForAssertion(() => Assert.True(File.Exists(package)), Slow);
        // With the backend stopped, a second download must fail, re-enable the button and show the
        // error text.
        TestApp.StopBackend();

        cut.Find("button.btn-primary").Click();
        cut.WaitForAssertion(() => Assert.False(cut.Find("button.btn-primary").HasAttribute("disabled")), Slow);
        Assert.Contains("Güncelleme indirilemedi.", cut.Markup);
    }

    [Fact]
    public async Task TheProfileModalShowsTheUserRefreshesTheSessionAndSignsOut()
    {
        var services = TestApp.Services();
        await TestApp.SignIn(services);
        using var context = TestApp.Components(services);
        var authState = services.GetRequiredService<AuthenticationState>();
        var cut = context.Render<Routes>();
        // Reads MainLayout's private _hubConnection by reflection to check that the layout
        // connects while signed in and disconnects after sign-out.
        var hub = () => (HubConnection)typeof(MainLayout).GetField("_hubConnection", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cut.FindComponent<MainLayout>().Instance);

        cut.WaitForElement(".bi-person-circle", Slow).Click();
        cut.WaitForAssertion(() => Assert.Equal(HubConnectionState.Connected, hub().State), Slow);
        var profile = cut.WaitForElement(".profile-modal").TextContent;
        Assert.Contains("Deneme Kullanıcı", profile);
        Assert.Contains(TestApp.Email, profile);
        Assert.Contains(authState.Credits.ToString(), profile);

        // Refreshing the session must show its success message and leave the user signed in.
        cut.FindAll("button").Single(b => b.TextContent.Contains("Oturumu Yenile")).Click();
        cut.WaitForAssertion(() => Assert.Contains("Sistem güncellendi.", cut.Markup), Slow);
        Assert.True(authState.IsLoggedIn);

        cut.Find(".bi-person-circle").Click();
        // The modal is opened again. WaitForState holds until its sign-out button has rendered.
        cut.WaitForState(() => cut.FindAll("button").Any(b => b.TextContent.Contains("Çıkış Yap")));
        cut.FindAll("button").Single(b => b.TextContent.Contains("Çıkış Yap")).Click();
        cut.WaitForAssertion(() => Assert.EndsWith("/login", context.Services.GetRequiredService<NavigationManager>().Uri));
        Assert.False(authState.IsLoggedIn);
        // Sign-out must reset the credits and the e-mail and remove the stored refresh token.
        Assert.Equal((0, ""), (authState.Credits, authState.Email));
        Assert.Null(await SecureStorage.GetAsync(MAUI.Blazor.Constants.GlobalConstants.REFRESH_TOKEN_KEY));
        cut.WaitForAssertion(() => Assert.Equal(HubConnectionState.Disconnected, hub().State), Slow);
    }

    [Fact]
    public async Task OcrActionsShowOnlyWhenSignedIn()
    {
        var services = TestApp.Services();
        using var context = TestApp.Components(services);
        var menu = context.Render<NavMenu>();
        Assert.DoesNotContain("OCR İşlemleri", menu.Markup);

        // SignIn runs on the renderer's dispatcher, so the state change it raises can re-render
        // the menu.
        await menu.InvokeAsync(() => TestApp.SignIn(services));
        menu.WaitForAssertion(() => Assert.Contains("OCR İşlemleri", menu.Markup));
    }

    [Theory]
    [InlineData(typeof(JpgToPdf), "invoice.jpg")]
    [InlineData(typeof(PngToPdf), "invoice.png")]
    public async Task AnImagePageSavesItsPdfListsItsWordsAndCharges(Type page, string input)
    {
        var services = TestApp.Services();
        await TestApp.SignIn(services);
        // letter.pdf sits beside the image. The single saved file checked below shows that the
        // image page's pick leaves it out.
        TestApp.PickerHolds(input, "letter.pdf");
        var credits = services.GetRequiredService<AuthenticationState>().Credits;
        using var context = TestApp.Components(services);
        var cut = context.Render(Page(page));

        // The first button opens the picker.
        cut.Find("button").Click();
        // Ticking German must show the message that at most two languages can be chosen.
        cut.Find("#lang_Almanca").Change(true);
        Assert.Contains("En fazla iki dil seçebilirsiniz.", cut.Markup);
        var start = () => cut.FindAll("button").Single(b => b.TextContent == "Dönüştürmeyi Başlat");
        start().Click();
        // The start button stays disabled while the run is under way.
        Assert.True(start().HasAttribute("disabled"));

        // .bi-check marks a file as done. The button turning enabled again marks the end of the
        // run.
        cut.WaitForElement(".bi-check", Slow);
        cut.WaitForAssertion(() => Assert.False(start().HasAttribute("disabled")), Slow);
        var saved = Assert.Single(Directory.GetFiles(await services.GetRequiredService<StorageService>().GetOrSetDefaulDirectory()));
        // The PDF is named after the source, then a dd.dd.dddd-dd.dd stamp, then .ocr.pdf.
        Assert.Matches(@"invoice-\d\d\.\d\d\.\d{4}-\d\d\.\d\d\.ocr\.pdf$", saved);
        var row = (await services.GetRequiredService<SqliteHelper>().GetAllOcrsFromSql()).Single(r => r.FullPath == saved);
        Assert.Contains("INVOICE ZEBRA", row.Content);
        // One image costs one credit.
        Assert.Equal(credits - 1, services.GetRequiredService<AuthenticationState>().Credits);
    }

    [Theory]
    [InlineData(typeof(JpgToPdf), "invoice.jpg")]
    [InlineData(typeof(PngToPdf), "invoice.png")]
    public async Task AnImagePageTakesANewPickDuringARunAndMarksARefusedFileFailed(Type page, string input)
    {
        var services = TestApp.Services();
        // The session has no credits, so the API refuses every file with "Yetersiz kredi.".
        await TestApp.SignInWithoutCredits(services);
        TestApp.PickerHolds(input);
        var errors = new List<string>();
        // Only error toasts are counted, and their messages are what get compared.
        services.GetRequiredService<ToastService>().OnShow += (type, _, message, _) => { if (type == "error") errors.Add(message); };
        using var context = TestApp.Components(services);
        var cut = context.Render(Page(page));
        var start = () => cut.FindAll("button").Single(b => b.TextContent == "Dönüştürmeyi Başlat");

        cut.Find("button").Click();
        // The start click and a new pick run in one dispatcher turn, so the pick lands while the
        // run's first request is still awaited. run keeps the click's task so the test can wait
        // for the run to end.
        Task run = null;
        await cut.InvokeAsync(() =>
        {
            run = start().ClickAsync(new MouseEventArgs());
            cut.Find("button").Click();
        });
        await run.WaitAsync(Slow);
        // The file under way when the pick came is refused with its reason; the run ends there.
        Assert.Equal(new[] { "Yetersiz kredi." }, errors);
        // The refused run leaves the file still queued ("Sırada"). Starting again then marks it
        // failed and adds a second error.
        Assert.Contains("Sırada", cut.Markup);

        start().Click();
        cut.WaitForAssertion(() => Assert.Contains("OCR Yapılamadı.", cut.Markup), Slow);
        Assert.Equal(2, errors.Count);
    }

    [Theory]
    [InlineData(typeof(TiffToPdf), "letter.tiff")]
    [InlineData(typeof(PdfToPdf), "letter.pdf")]
    [InlineData(typeof(WordToPdf), "letter.docx")]
    public async Task ALongOperationIsListedThenCompletedAndSaved(Type page, string input)
    {
        var services = TestApp.Services();
        await TestApp.SignIn(services);
        TestApp.PickerHolds(input);
        using var context = TestApp.Components(services);
        // Navigating to the route template read from the page's RouteAttribute lets Routes render
        // the page inside its layout.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(page.GetCustomAttributes(typeof(RouteAttribute), false).Cast<RouteAttribute>().Single().Template);
        var cut = context.Render<Routes>();
        var listed = false;
        // The pending list can disappear once the operation completes, so every markup update is
        // checked and `|=` keeps true once seen. The row is looked for as letter.tiff for every
        // input, including .pdf and .docx.
        cut.OnMarkupUpdated += (_, _) => listed |= cut.Markup.Contains("<td>letter.tiff</td>");

        cut.WaitForElement("button.btn-primary", Slow).Click();
        // As a user does, start once the page shows where it saves: it reads that after its pending list.
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find("#saveLocation").TextContent), Slow);
        cut.Find("button.btn-success").Click();

        cut.WaitForAssertion(() => Assert.Contains("OCR Tamamlandı", cut.Markup), Slow);
        Assert.True(listed);
        var saved = Assert.Single(Directory.GetFiles(await services.GetRequiredService<StorageService>().GetOrSetDefaulDirectory()));
        // A looser pattern than the image pages use: letters, then any run of digits, dots and
        // hyphens before .ocr.pdf.
        Assert.Matches(@"letter-[\d.-]+\.ocr\.pdf$", saved);
    }

    [Theory]
    [InlineData(typeof(TiffToPdf), "letter.tiff")]
    [InlineData(typeof(PdfToPdf), "letter.pdf")]
    [InlineData(typeof(WordToPdf), "letter.docx")]
    public async Task ALongOperationWithoutCreditsFailsWithTheReason(Type page, string input)
    {
        var services = TestApp.Services();
        await TestApp.SignInWithoutCredits(services);
        TestApp.PickerHolds(input);
        var messages = new List<string>();
        // All toasts are collected here, whatever their type, so the refusal must be the only one.
        services.GetRequiredService<ToastService>().OnShow += (_, _, message, _) => messages.Add(message);
        using var context = TestApp.Components(services);
        var cut = context.Render(Page(page));

        cut.Find("button.btn-primary").Click();
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find("#saveLocation").TextContent), Slow);
        cut.Find("button.btn-success").Click();

        // The progress bar reads "Başarısız" once the refusal is handled.
        cut.WaitForAssertion(() => Assert.Equal("Başarısız", cut.Find(".progress-bar").TextContent), Slow);
        Assert.Equal("Yetersiz kredi.", Assert.Single(messages));
    }

    [Theory]
    [InlineData(typeof(TiffToPdf), "letter.tiff")]
    [InlineData(typeof(PdfToPdf), "letter.pdf")]
    [InlineData(typeof(WordToPdf), "letter.docx")]
    public async Task ResetWhileConvertingEndsTheRunAndALeftPageHearsNoMoreNotices(Type page, string input)
    {
        var services = TestApp.Services();
        await TestApp.SignIn(services);
        TestApp.PickerHolds(input);
        var folder = Environment.GetEnvironmentVariable("FILEPICKER_FOLDER");
        // A second copy of the input gives the run a second file, which Reset must keep from being
        // sent.
        File.Copy(Path.Combine(folder, input), Path.Combine(folder, "second-" + input));
        var authState = services.GetRequiredService<AuthenticationState>();
        var credits = authState.Credits;
        using var context = TestApp.Components(services);
        var cut = context.Render(Page(page));

        cut.Find("button.btn-primary").Click();
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find("#saveLocation").TextContent), Slow);
        Task run = null;
        // Start, then Reset while its first request is under way, before any reply is handled.
        await cut.InvokeAsync(() =>
        {
            run = cut.Find("button.btn-success").ClickAsync(new MouseEventArgs());
            cut.Find("button.btn-danger").Click();
        });
        await run.WaitAsync(Slow);

        // The file under way when Reset came is charged (two pages); the second is not sent.
        Assert.False(context.Renderer.UnhandledException.IsCompleted);
        // Two credits here, because the first file has two pages.
        Assert.Equal(credits - 2, authState.Credits);
        await context.DisposeComponentsAsync();
        // After the components are disposed, SignalRService's OcrCompleted event has no handlers
        // left. The event's backing field, read by reflection, must be null, so the page
        // unsubscribed when it was left.
        Assert.Null(typeof(MAUI.Blazor.Services.SignalR.SignalRService).GetField("OcrCompleted", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(services.GetRequiredService<MAUI.Blazor.Services.SignalR.SignalRService>()));
    }

    [Fact]
    public async Task TheDocumentListListsRowsAndRemoveDeletesRowAndFile()
    {
        var services = TestApp.Services();
        var sqlite = services.GetRequiredService<SqliteHelper>();
        // Eight hex characters of a new GUID keep the name apart from rows left by other tests.
        var name = "listed-" + Guid.NewGuid().ToString("N")[..8];
        var file = Path.Combine(TestEnvironment.Root, name + ".pdf");
        File.WriteAllText(file, "%PDF-1.4");
        sqlite.AddOcrToSql(name, file, "listed text");
        using var context = TestApp.Components(services);

        var cut = context.Render<OcrList>();
        // The second button in the row is the remove button.
        cut.FindAll("tr").Single(r => r.TextContent.Contains(name)).QuerySelectorAll("button")[1].Click();

        Assert.False(File.Exists(file));
        Assert.DoesNotContain(await sqlite.GetAllOcrsFromSql(), r => r.FileName == name);
        cut.WaitForAssertion(() => Assert.DoesNotContain(name, cut.Markup));
        // After a removal the page calls reinitDataTable through JS interop, which bUnit records.
        context.JSInterop.VerifyInvoke("reinitDataTable");
    }

    /// <summary>The converter page of this type, to render on its own.</summary>
    static RenderFragment Page(Type page) => builder => { builder.OpenComponent(0, page); builder.CloseComponent(); };

    /// <summary>
    /// Collects the title, the second argument of every toast shown from now on.
    /// </summary>
    static List<string> Toasts(IServiceProvider services)
    {
        var toasts = new List<string>();
        services.GetRequiredService<ToastService>().OnShow += (_, title, _, _) => toasts.Add(title);
        return toasts;
    }
}
