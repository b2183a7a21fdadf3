/*
 * These tests check that the app starts and that its search store keeps its data. The first test
 * builds the app's container and resolves every type that a component in the app assembly injects.
 * It also expects Translate on an untranslated key to return that key in brackets. The second test
 * writes a version-one database by hand and migrates it. It then reads, adds, searches and removes
 * OCR rows through SqliteHelper.
 */
using System.Reflection;
using MAUI.Blazor.Data;
using MAUI.Blazor.Data.Migration;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MAUI.Blazor.Tests;

public class StartupTests
{
    [Fact]
    public void ContainerCreatesEveryInjectedServiceAndTranslateWorks()
    {
        using var app = MauiProgram.CreateMauiApp();
        using var scope = app.Services.CreateScope();
        // Collects the distinct property types behind every [Inject] attribute, so a component
        // that asks for an unregistered service fails this test.
        var injected = typeof(MauiProgram).Assembly.GetTypes()
            .Where(t => typeof(IComponent).IsAssignableFrom(t))
            .SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(p => p.GetCustomAttribute<InjectAttribute>() != null)
            .Select(p => p.PropertyType).Distinct().ToList();

        Assert.Contains(typeof(SqliteHelper), injected);
        foreach (var type in injected)
        {
            Assert.NotNull(scope.ServiceProvider.GetService(type));
        }
        Assert.Equal("[Welcome]", "Welcome".Translate());
    }

    [Fact]
    public async Task VersionOneDatabaseUpgradesAndKeepsItsRows()
    {
        var dbPath = Path.Combine(TestEnvironment.Root, "v1.db");
        Directory.CreateDirectory(TestEnvironment.Root);
        // With pooling off, disposing the connection closes the file before the migration opens
        // it.
        using (var connection = new SqliteConnection($"Data Source={dbPath};Pooling=False"))
        {
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = @"CREATE VIRTUAL TABLE OcrTexts USING fts5(fileName, fullPath, content);
                CREATE TABLE VersionInfo (Version INTEGER PRIMARY KEY, AppliedDate TEXT);
                INSERT INTO VersionInfo VALUES (1, '2024-01-01 00:00:00');
                INSERT INTO OcrTexts VALUES ('old', '/docs/old.pdf', 'an old invoice text');";
            command.ExecuteNonQuery();
        }

        new MigrationHelper(dbPath).Migrate();

        var sqlite = new SqliteHelper(dbPath);
        var old = Assert.Single(await sqlite.GetAllOcrsFromSql());
        Assert.Equal(("old", "/docs/old.pdf", "an old invoice text"), (old.FileName, old.FullPath, old.Content));
        Assert.Matches("^[0-9A-F]{32}$", old.Id);

        sqlite.AddOcrToSql("new", "/docs/new.pdf", "the quick brown fox jumps over the lazy dog");
        // Both terms are matched, FOX regardless of case; the expected snippets hold one word
        // before each hit and up to three after it.
        var results = await sqlite.Search("FOX", "invoice");
        Assert.Equal(2, results.Count);
        Assert.Equal(new[] { "brown fox jumps over the" }, results.Single(r => r.FileName == "new").Matches);
        Assert.Equal(new[] { "old invoice text" }, results.Single(r => r.FileName == "old").Matches);
        // With both terms empty, no rows come back; with only the first empty, the second term
        // still filters.
        Assert.Empty(await sqlite.Search("", ""));
        Assert.Equal(new[] { "new" }, (await sqlite.Search("", "fox")).Select(r => r.FileName));

        var added = (await sqlite.GetAllOcrsFromSql()).Single(r => r.FileName == "new");
        Assert.Matches("^[0-9a-f]{32}$", added.Id);
        await sqlite.RemoveOcrById(added.Id);
        Assert.Equal(new[] { "old" }, (await sqlite.GetAllOcrsFromSql()).Select(r => r.FileName));

        sqlite.AddOcrToSql("plus", "/docs/plus.pdf", "notes on C++ (templates) for beginners");
        // The term "c++", with its symbols and any case, still finds its row.
        Assert.Equal(new[] { "on C++ (templates) for beginners" }, (await sqlite.Search("c++", "")).Single().Matches);
    }
}
