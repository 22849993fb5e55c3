/*
 * Finds a small bitmap inside a larger one with OpenCV template matching; compareType is cast
 * directly to TemplateMatchModes. Both bitmaps become 3-channel Mats through PNG encoding, and
 * MatchTemplate fills a score map. MatchImages then takes the best score again and again,
 * returning the indexImage-th (zero-based) candidate and otherwise masking the area around each
 * candidate so the next best can win. It returns null once a score drops below percent or maxTime
 * seconds pass.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using OpenCvSharp;

namespace OCRModules
{
    // Поиск картинки шаблонным сравнением OpenCV; compareType — значение TemplateMatchModes
    public class ClassTableDetectOCR : IDisposable
    {
        // Загружает нативную библиотеку OpenCV
        public void Initialize()
        {
            // Forces the native library to load here, so a load failure shows up now and not at
            // the first match.
            Cv2.GetVersionString();
        }

        public MatchImageResult MatchImages(Bitmap bigBmp, Bitmap smallBmp, int compareType, float percent, int indexImage, int maxTime)
        {
            TemplateMatchModes mode = (TemplateMatchModes)compareType;
            // For squared-difference modes a lower value is better, so the minimum is taken and
            // the score is inverted; every other mode uses the maximum.
            bool sqdiff = mode == TemplateMatchModes.SqDiff || mode == TemplateMatchModes.SqDiffNormed;
            Stopwatch watch = Stopwatch.StartNew();

            using (Mat big = ToMat(bigBmp))
            using (Mat small = ToMat(smallBmp))
            using (Mat result = new Mat())
            {
                Cv2.MatchTemplate(big, small, result, mode);
                // maxTime is checked before each candidate, so a timeout ends the loop and the
                // method returns null.
                for (int index = 0; watch.Elapsed.TotalSeconds <= maxTime; index++)
                {
                    double minVal, maxVal;
                    OpenCvSharp.Point minLoc, maxLoc;
                    Cv2.MinMaxLoc(result, out minVal, out maxVal, out minLoc, out maxLoc);
                    OpenCvSharp.Point loc = sqdiff ? minLoc : maxLoc;
                    // Example: SqDiffNormed with minVal 0.02 gives score 98; a normed mode with
                    // maxVal 0.9 gives 90; percent is compared on this 0–100 scale.
                    double score = sqdiff ? (1 - minVal) * 100 : maxVal * 100;
                    // Candidates come best first, so the first one below the threshold ends the
                    // search.
                    if (score < percent) return null;
                    if (index == indexImage) return new MatchImageResult { Rect = new Rectangle(loc.X, loc.Y, small.Width, small.Height) };

                    // Закрываем найденное место, чтобы искать следующее
                    Rect taken = new Rect(loc.X - small.Width + 1, loc.Y - small.Height + 1, small.Width * 2 - 1, small.Height * 2 - 1);
                    // Filled (thickness -1) with the worst possible value for the mode, so these
                    // positions never win MinMaxLoc again.
                    Cv2.Rectangle(result, taken, Scalar.All(sqdiff ? double.MaxValue : double.MinValue), -1);
                }
            }

            return null;
        }

        private static Mat ToMat(Bitmap bitmap)
        {
            using (MemoryStream png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                // ImreadModes.Color decodes to 3 channels and drops alpha, so transparency takes
                // no part in the comparison.
                return Cv2.ImDecode(png.ToArray(), ImreadModes.Color);
            }
        }

        public void Dispose()
        {
        }
    }
}
