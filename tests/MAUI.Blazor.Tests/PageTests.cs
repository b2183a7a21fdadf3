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
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Xunit;

namespace MAUI.Blazor.Tests;

/// <summary>Each job through the page that offers it, with the app's services and the web API stand-in.</summary>
public class PageTests
{
    static readonly TimeSpan Slow = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task SearchFindsStoredSnippetsByEitherTerm()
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

    [Fact]
    public async Task ChoosingEnglishRendersTheMenuInEnglishAndKeepsIt()
    {
        var services = TestApp.Services();
        await services.GetRequiredService<LocalizationService>().LoadTranslationsAsync();
        using var context = TestApp.Components(services);
        var menu = context.Render<NavMenu>();
        Assert.Contains("Ana Sayfa", menu.Markup);

        context.Render<Preferences>().FindAll("button").Single(b => b.TextContent == "English").Click();

        menu.WaitForAssertion(() => Assert.Contains("Homepage", menu.Markup));
        Assert.Equal("en", await SecureStorage.GetAsync("CurrentLanguage"));
    }

    [Fact]
    public async Task ANewDefaultDirectoryIsCreatedAndUsed()
    {
        var services = TestApp.Services();
        using var context = TestApp.Components(services);
        var folder = Path.Combine(TestEnvironment.Root, "Chosen", "Documents");

        var cut = context.Render<Preferences>();
        cut.Find("#newDirectory").Change(folder);
        cut.FindAll("button").Single(b => b.TextContent == "[Save]").Click();

        Assert.True(Directory.Exists(folder));
        Assert.Equal(folder, await services.GetRequiredService<StorageService>().GetOrSetDefaulDirectory());
        cut.WaitForAssertion(() => Assert.Equal(folder, cut.Find("#defaultDirectory").TextContent));
    }
}
