/*
 * An OcrTexts row plus the context snippets found around the search terms.
 */
namespace MAUI.Blazor.Models;

public class OcrSearchRecord
{
    public string Id { get; set; }
    public string FileName { get; set; }
    public string FullPath { get; set; }
    public string Content { get; set; }
    public List<string> Matches { get; set; }
}
