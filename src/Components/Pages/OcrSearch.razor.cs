using MAUI.Blazor.Data;
using MAUI.Blazor.Models;
using Microsoft.AspNetCore.Components;

namespace MAUI.Blazor.Components.Pages;

/// <summary>
/// Searches the stored OCR texts for either of two terms and shows each match in its context.
/// </summary>
[Route("/ocr-search")]
public partial class OcrSearch
{
    [Inject] SqliteHelper sqliteHelper { get; set; }

    private string term1 = string.Empty;
    private string term2 = string.Empty;

    /// <summary>
    /// Null until the first search, so no result line shows before it.
    /// </summary>
    private List<OcrSearchRecord> records;

    private async Task Search()
    {
        records = await sqliteHelper.Search(term1, term2);
    }
}
