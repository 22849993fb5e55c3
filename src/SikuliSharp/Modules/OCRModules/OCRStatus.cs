/*
 * Outcome of an OCR run; OCRResult starts as Failed until a run sets Success.
 */
namespace OCRModules
{
    public enum OCRStatus
    {
        Success,
        Failed
    }
}
