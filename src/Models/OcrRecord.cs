/*
 * One OcrTexts row: id, file name, full path and the extracted text.
 */
namespace MAUI.Blazor.Models;

public class OcrRecord
{
    public string Id { get; set; }
    public string FileName { get; set; }
    public string FullPath { get; set; }
    public string Content { get; set; }
}
