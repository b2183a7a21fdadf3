/*
 * Shows stored OCR records as an HTML table, loading them once from the SQLite helper when the
 * component initializes. After the first render, it hands the table to a JavaScript initDataTable
 * function together with the current language. Each row offers Open, which reveals the file in the
 * desktop file manager, and Remove, which deletes the database row, the file on disk and the
 * in-memory entry, then asks JavaScript to rebuild the table. The markup renders only from the
 * in-memory list.
 */
using MAUI.Blazor.Data;
using MAUI.Blazor.Models;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Diagnostics;
using Console = System.Console;

namespace MAUI.Blazor.Components.Pages;

[Route( "/ocr-list" )]
public class OcrList : ComponentBase
{

    [Inject] private LocalizationService localizationService { get; set; }
    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private SqliteHelper sqliteHelper { get; set; }

    /// <summary>
    /// Empty until OnInitialized's await completes, which then renders the loaded records.
    /// </summary>
    private List<OcrRecord> ocrRecords { get; set; } = new List<OcrRecord>();

    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        builder.OpenElement( 0, "h3" );
        builder.AddContent( 1, TranslationExtensions.Translate( "Document List" ) );
        builder.CloseElement();
        builder.AddMarkupContent( 2, "\r\n" );

        builder.OpenElement( 3, "div" );
        builder.AddAttribute( 4, "class", "row" );
        builder.OpenElement( 5, "table" );
        builder.AddAttribute( 6, "class", "table" );
        builder.AddAttribute( 7, "id", "tbl" );

        builder.OpenElement( 8, "thead" );
        builder.OpenElement( 9, "tr" );
        builder.OpenElement( 10, "th" );
        builder.AddAttribute( 11, "scope", "col" );
        builder.AddContent( 12, TranslationExtensions.Translate( "File Name" ) );
        builder.CloseElement();
        builder.AddMarkupContent( 13, "\r\n                " );
        builder.OpenElement( 14, "th" );
        builder.AddAttribute( 15, "scope", "col" );
        builder.AddContent( 16, TranslationExtensions.Translate( "Actions" ) );
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent( 17, "\r\n        " );

        builder.OpenElement( 18, "tbody" );
        // Every row reuses sequence numbers 19–32 and has no key, so the renderer matches rows by
        // position. Each lambda captures the record of its own iteration, so each button acts on
        // its own row.
        foreach( var record in ocrRecords )
        {
            builder.OpenElement( 19, "tr" );
            builder.OpenElement( 20, "td" );
            builder.AddContent( 21, record.FileName );
            builder.CloseElement();
            builder.AddMarkupContent( 22, "\r\n                    " );
            builder.OpenElement( 23, "td" );
            builder.OpenElement( 24, "button" );
            builder.AddAttribute( 25, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, () => OpenFileLocation( record.FullPath ) ) );
            builder.AddAttribute( 26, "class", "btn btn-primary" );
            builder.AddContent( 27, TranslationExtensions.Translate( "Open" ) );
            builder.CloseElement();
            builder.AddMarkupContent( 28, "\r\n                        " );
            builder.OpenElement( 29, "button" );
            builder.AddAttribute( 30, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, () => RemoveOcr( record ) ) );
            builder.AddAttribute( 31, "class", "btn btn-warning" );
            builder.AddContent( 32, TranslationExtensions.Translate( "Remove" ) );
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// async void means the first render can run before the records load (it shows an empty list),
    /// and exceptions from the query are not observed by the framework.
    /// </summary>
    protected override async void OnInitialized()
    {
        // The awaited query replaces the initial empty list. StateHasChanged is needed because the
        // framework does not await an async void override, so no automatic render follows the
        // load.
        ocrRecords = await sqliteHelper.GetAllOcrsFromSql();
        StateHasChanged();
        base.OnInitialized();
    }

    /// <summary>
    /// The JavaScript setup runs only on the first render; later renders leave the table to the
    /// JavaScript side and to reinitDataTable.
    /// </summary>
    protected override async void OnAfterRender( bool firstRender )
    {
        if( firstRender )
        {
            // When the localization service returns null, the language falls back to "tr".
            var currentLanguage = await localizationService.GetCurrentLanguageAsync() ?? "tr";
            await JSRuntime.InvokeVoidAsync( "initDataTable", new object[] { "tbl", currentLanguage } );
        }
    }


    /// <summary>
    /// The method is static and self-contained. A missing file and an unsupported platform each end
    /// in a console message, and the catch keeps exceptions from reaching the click handler that
    /// calls it.
    /// </summary>
    internal static async Task OpenFileLocation( string filePath )
    {
        try
        {
            // Dosyanın var olup olmadığını kontrol et
            if( File.Exists( filePath ) )
            {
                var fileDirectory = Path.GetDirectoryName( filePath );
                if( !string.IsNullOrEmpty( fileDirectory ) )
                {
                    // Platform kontrolü
                    if( DeviceInfo.Platform == DevicePlatform.WinUI ) // Windows
                    {
                        // For example, for C:\docs\a.pdf explorer receives /select,"C:\docs\a.pdf"
                        // and opens the folder with that file highlighted; the quotes keep a path
                        // containing spaces as one argument.
                        Process.Start( "explorer.exe", $"/select,\"{filePath}\"" );
                    }
                    else if( DeviceInfo.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Platform == DevicePlatform.macOS ) // macOS
                    {
                        // On macOS and Mac Catalyst, only the containing folder is opened; the
                        // file itself is not selected.
                        Process.Start( "open", fileDirectory );
                    }
                    else
                    {
                        Console.WriteLine( "Bu platform desteklenmiyor." );
                    }
                }
            }
            else
            {
                Console.WriteLine( $"Dosya bulunamadı: {filePath}" );
            }
        }
        catch( Exception ex )
        {
            Console.WriteLine( $"Konum açılırken hata oluştu: {ex.Message}" );
        }
    }


    /// <summary>
    /// The steps run in order and stop at the first exception. The database row is deleted by its
    /// Id converted to a string, then the file if it still exists, then the record is removed from
    /// the list by reference. Finally, reinitDataTable rebuilds the JavaScript table on the element
    /// with id "tbl".
    /// </summary>
    private async Task RemoveOcr( OcrRecord record )
    {
        await sqliteHelper.RemoveOcrById( record.Id.ToString() );

        if( File.Exists( record.FullPath ) ) File.Delete( record.FullPath );
        ocrRecords.Remove( record );
        await JSRuntime.InvokeVoidAsync( "reinitDataTable", new object[] { "tbl" } );
    }

    private async Task Remove( int id, string filePath )
    {

    }
}
