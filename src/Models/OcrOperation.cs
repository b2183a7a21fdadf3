/*
 * Record of one OCR job: user, file size and pages, status, result path or text, timestamps, error
 * and language. The nullable fields may stay unset.
 */
namespace MAUI.Blazor.Models;

public class OcrOperation
{
    public Guid Id { get; set; }
    public int UserId { get; set; }
    public string FilePath { get; set; } = default!;
    public long FileSize { get; set; }
    public int PageCount { get; set; }
    public OcrOperationStatus Status { get; set; }
    public string? ResultPath { get; set; }
    public string? ExtractedText { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string Language { get; set; }
}
