/*
 * Base for OCR engines, with a factory that only knows "Tesseract OCR" (trimmed, case-sensitive)
 * and builds a ClassTesseractOCR. Callers run ParseTsv on a bitmap and then read Result.
 */
using System;
using System.Drawing;

namespace OCRModules
{
    public abstract class ClassOCRBase : IDisposable
    {
        /// <summary>
        /// Factor applied to the image size before recognition; 1 means no resize.
        /// </summary>
        public float OCRScale { get; set; } = 1f;
        public OCRResult Result { get; protected set; } = new OCRResult();

        // Пустой аргумент — значение по умолчанию
        public static ClassOCRBase GetOCR(string module, string languages, string dataPath, int? pageSegMode, float? scale, string programPath)
        {
            // A null module is treated as empty and is rejected like any other unknown name.
            if ((module ?? "").Trim() != "Tesseract OCR")
                throw new ArgumentException("Неизвестный модуль OCR: " + module);

            // A null programPath falls back to the bare name "tesseract", left for the process
            // launcher to resolve.
            ClassOCRBase ocr = new ClassTesseractOCR(programPath ?? "tesseract", dataPath, pageSegMode);
            if (languages != null) ocr.SetLanguages(languages);
            if (scale.HasValue) ocr.OCRScale = scale.Value;
            return ocr;
        }

        public abstract void SetLanguages(string languages);

        public abstract void ParseTsv(Bitmap bitmap);

        public virtual void Dispose()
        {
        }
    }
}
