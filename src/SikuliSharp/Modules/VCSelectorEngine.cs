/*
 * Finds a saved screen element inside a new screenshot by combining a stored position, an optional
 * nearby OCR text anchor and image template matching. TryFillAnchor is the setup step: it runs OCR
 * on a container image, picks the best word outside the target rectangle and records that word's
 * text, occurrence index and rectangle in the descriptor. FindTarget later runs OCR again to find
 * that word, shifts and scales the saved rectangle by how far the anchor moved, pads it into a
 * search region and matches the target image there, with the whole image as the fallback. The
 * descriptor is the only state carried between these calls, and TryFillAnchor writes into it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using OCRModules;

namespace VCSelector
{
    /// <summary>
    /// Everything needed to find one element again, filled when the element is captured and read
    /// back on every search.
    /// </summary>
    public class VCDescriptor
    {
        public string ImageName { get; set; } = null;
        public string CompareType { get; set; } = "SQDIFF";
        public float Percent { get; set; } = 95f;
        /// <summary>
        /// When zero, PredictTargetRect uses the current image width as the base, so the saved
        /// rectangle is not scaled.
        /// </summary>
        public int ContainerWidth { get; set; } = 0;
        public int ContainerHeight { get; set; } = 0;
        public Rectangle TargetRect { get; set; } = Rectangle.Empty;
        /// <summary>
        /// FindTarget clamps negative values to 0, so the search region is then exactly the
        /// predicted rectangle.
        /// </summary>
        public int SearchPadding { get; set; } = 80;
        public string AnchorText { get; set; } = null;
        /// <summary>
        /// One-based index among OCR words with the same normalized, lower-cased text, counted in
        /// OCR item order.
        /// </summary>
        public int AnchorOccurrence { get; set; } = 1;
        public int AnchorPercent { get; set; } = 90;
        public Rectangle AnchorRect { get; set; } = Rectangle.Empty;
        public string OCRModule { get; set; } = "Tesseract OCR";
        public string OCRLanguages { get; set; } = "eng,rus";
        /// <summary>
        /// Zero or negative means CreateOCR falls back to the per-module default from
        /// GetDefaultOCRScale.
        /// </summary>
        public float OCRScale { get; set; } = 0f;
    }

    /// <summary>
    /// All rectangles are in container-image pixels; AnchorRect stays empty when the anchor text
    /// was not found.
    /// </summary>
    public class VCMatchResult
    {
        public Rectangle MatchRect { get; set; } = Rectangle.Empty;
        public Rectangle PredictedRect { get; set; } = Rectangle.Empty;
        public Rectangle SearchRect { get; set; } = Rectangle.Empty;
        public Rectangle AnchorRect { get; set; } = Rectangle.Empty;
    }

    public static class VCSelectorEngine
    {
        public static float GetDefaultOCRScale(string module)
        {
            // The match is exact and case-sensitive after trimming, so any other module name or
            // null yields 1.
            string m = (module ?? "").Trim();
            if (m == "Tesseract OCR") return 3f;
            if (m == "Microsoft OCR") return 2f;
            return 1f;
        }

        public static string NormalizeText(string value)
        {
            try
            {
                // Splitting on whitespace with empty entries removed collapses runs, so "  Foo\t
                // bar\n" becomes "Foo bar" and null becomes "".
                string[] parts = (value ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return string.Join(" ", parts).Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns false, leaving the anchor fields unchanged, when OCR fails, finds no words or
        /// finds no word that qualifies.
        /// </summary>
        public static bool TryFillAnchor(VCDescriptor descriptor, Bitmap containerImage, Rectangle targetRect)
        {
            try
            {
                if (descriptor == null || containerImage == null) return false;
                // An explicit rectangle is stored in the descriptor before OCR runs, so it stays
                // saved even if no anchor is found.
                if (!targetRect.IsEmpty) descriptor.TargetRect = targetRect;
                targetRect = targetRect.IsEmpty ? descriptor.TargetRect : targetRect;
                if (targetRect.IsEmpty) return false;

                using (ClassOCRBase ocr = CreateOCR(descriptor))
                {
                    ocr.ParseTsv(containerImage);
                    if (ocr.Result.Status != OCRStatus.Success || ocr.Result.Items == null || ocr.Result.Items.Count == 0)
                        return false;

                    // The chosen word's rectangle must not overlap targetRect, so the anchor never
                    // comes from the element itself.
                    OCRResult.ResultItem anchor = GetBestAnchorItem(ocr.Result.Items, targetRect, containerImage.Size);
                    if (anchor == null) return false;

                    descriptor.AnchorText = anchor.Text;
                    // The occurrence index lets FindAnchorRect tell this word apart from earlier
                    // words with the same text.
                    descriptor.AnchorOccurrence = GetAnchorOccurrence(ocr.Result.Items, anchor);
                    descriptor.AnchorRect = anchor.Rect;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static Rectangle FindAnchorRect(VCDescriptor descriptor, Bitmap containerImage)
        {
            try
            {
                if (descriptor == null || containerImage == null) return Rectangle.Empty;
                if (string.IsNullOrWhiteSpace(descriptor.AnchorText)) return Rectangle.Empty;

                using (ClassOCRBase ocr = CreateOCR(descriptor))
                {
                    ocr.ParseTsv(containerImage);
                    if (ocr.Result.Status != OCRStatus.Success) return Rectangle.Empty;

                    // Both values are raised to at least 1 before they are passed to FindText.
                    int occurrence = Math.Max(descriptor.AnchorOccurrence, 1);
                    int percent = Math.Max(descriptor.AnchorPercent, 1);
                    return ocr.Result.FindText(descriptor.AnchorText, occurrence, percent);
                }
            }
            catch
            {
                return Rectangle.Empty;
            }
        }

        public static Rectangle PredictTargetRect(VCDescriptor descriptor, Bitmap containerImage)
        {
            Rectangle anchorRect;
            return PredictTargetRect(descriptor, containerImage, out anchorRect);
        }

        /// <summary>
        /// Returns null when any input is null or when neither the padded region nor the whole
        /// image yields a match.
        /// </summary>
        public static VCMatchResult FindTarget(VCDescriptor descriptor, Bitmap containerImage, Bitmap targetImage)
        {
            try
            {
                if (descriptor == null || containerImage == null || targetImage == null) return null;

                Rectangle anchorRect;
                Rectangle predictedRect = PredictTargetRect(descriptor, containerImage, out anchorRect);
                // An empty prediction expands to the whole image, so the fallback below is skipped
                // and only one search runs.
                Rectangle searchRect = ExpandRect(predictedRect, Math.Max(descriptor.SearchPadding, 0), containerImage.Size);

                MatchImageResult match = TryFindImage(containerImage, targetImage, descriptor, searchRect);
                // A region smaller than the target image also returns null, which leads to the
                // whole-image retry here.
                if (match == null && !IsWholeImage(searchRect, containerImage.Size))
                {
                    match = TryFindImage(containerImage, targetImage, descriptor, Rectangle.Empty);
                }

                if (match == null) return null;

                return new VCMatchResult
                {
                    MatchRect = match.Rect,
                    PredictedRect = predictedRect,
                    SearchRect = searchRect,
                    AnchorRect = anchorRect
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The saved rectangle is first scaled to the image size, then replaced by an
        /// anchor-relative placement if the anchor is found now and was recorded before.
        /// </summary>
        private static Rectangle PredictTargetRect(VCDescriptor descriptor, Bitmap containerImage, out Rectangle anchorRect)
        {
            anchorRect = Rectangle.Empty;
            if (descriptor == null || containerImage == null) return Rectangle.Empty;

            Rectangle saved = descriptor.TargetRect;
            Rectangle predicted = saved;

            // Taking the larger of saved and current size means the scale is never above 1: a
            // 1920-wide capture seen at 960 gives 0.5, while a larger image gives 1.
            int baseWidth = Math.Max(descriptor.ContainerWidth, containerImage.Width);
            int baseHeight = Math.Max(descriptor.ContainerHeight, containerImage.Height);
            baseWidth = Math.Max(baseWidth, 1);
            baseHeight = Math.Max(baseHeight, 1);

            // With scale 0.5, a saved rect (400,200,100,50) becomes (200,100,50,25); width and
            // height never drop below 1.
            float scaleX = (float)containerImage.Width / baseWidth;
            float scaleY = (float)containerImage.Height / baseHeight;
            predicted = new Rectangle(
                (int)Math.Round(saved.X * scaleX),
                (int)Math.Round(saved.Y * scaleY),
                Math.Max((int)Math.Round(saved.Width * scaleX), 1),
                Math.Max((int)Math.Round(saved.Height * scaleY), 1));

            anchorRect = FindAnchorRect(descriptor, containerImage);
            Rectangle originalAnchor = descriptor.AnchorRect;
            if (!anchorRect.IsEmpty && !originalAnchor.IsEmpty)
            {
                // The anchor's size change gives the scale; e.g. an anchor recorded as 40x10 and
                // found as 80x20 gives 2 on both axes.
                float anchorScaleX = originalAnchor.Width > 0 ? (float)anchorRect.Width / originalAnchor.Width : scaleX;
                float anchorScaleY = originalAnchor.Height > 0 ? (float)anchorRect.Height / originalAnchor.Height : scaleY;

                // The target keeps its offset from the anchor, scaled: anchor now at (500,300),
                // before at (400,250), target at (450,260,100,30) with scale 2 gives
                // (600,320,200,60).
                predicted = new Rectangle(
                    anchorRect.X + (int)Math.Round((saved.X - originalAnchor.X) * anchorScaleX),
                    anchorRect.Y + (int)Math.Round((saved.Y - originalAnchor.Y) * anchorScaleY),
                    Math.Max((int)Math.Round(saved.Width * anchorScaleX), 1),
                    Math.Max((int)Math.Round(saved.Height * anchorScaleY), 1));
            }

            return NormalizeRect(predicted, containerImage.Size);
        }

        /// <summary>
        /// The caller owns the returned engine and disposes it through a using block.
        /// </summary>
        private static ClassOCRBase CreateOCR(VCDescriptor descriptor)
        {
            string module = descriptor?.OCRModule;
            if (string.IsNullOrWhiteSpace(module)) module = "Tesseract OCR";

            ClassOCRBase ocr = ClassOCRBase.GetOCR(module, null, null, null, null, null);

            float scale = descriptor?.OCRScale ?? 0f;
            // Scale falls back to the module default, and the second check keeps it positive
            // whatever that default returns.
            if (scale <= 0f) scale = GetDefaultOCRScale(module);
            if (scale <= 0f) scale = 1f;
            ocr.OCRScale = scale;

            string languages = descriptor?.OCRLanguages;
            if (string.IsNullOrWhiteSpace(languages)) languages = "eng,rus";
            // A failure to set languages is swallowed, so OCR runs with whatever languages the
            // engine already has.
            try
            {
                ocr.SetLanguages(languages);
            }
            catch { }

            return ocr;
        }

        /// <summary>
        /// Lowest score wins: distance between centres plus axis penalties, adjusted by which side
        /// of the target the word sits on and how long it is.
        /// </summary>
        private static OCRResult.ResultItem GetBestAnchorItem(List<OCRResult.ResultItem> items, Rectangle targetRect, Size pageSize)
        {
            OCRResult.ResultItem best = null;
            double bestScore = double.MaxValue;

            // Центр целевого блока — точка, к которой тянемся
            Point targetCenter = GetCenter(targetRect);

            foreach (OCRResult.ResultItem item in items)
            {
                try
                {
                    if (item == null) continue;                          // слово не прочитано
                    if (string.IsNullOrWhiteSpace(item.Text)) continue;  // пустая рамка
                    // Length is checked on the normalized text, so a word that is one letter once
                    // spaces are removed is skipped.
                    if (NormalizeText(item.Text).Length < 2) continue;   // однобуквенный шум
                    if (item.Rect.IsEmpty) continue;                     // слово без координат

                    // Рамки НЕ ДОЛЖНЫ ПЕРЕСЕКАТЬСЯ: якорное слово вне блока
                    if (targetRect.IntersectsWith(item.Rect)) continue;

                    Point itemCenter = GetCenter(item.Rect);

                    // Разница по X и Y. Знак показывает в какую сторону от блока слово.
                    int dx = targetCenter.X - itemCenter.X;
                    int dy = targetCenter.Y - itemCenter.Y;

                    // Слишком далеко за пределами страницы — гарантированно шум
                    if (Math.Abs(dx) > pageSize.Width || Math.Abs(dy) > pageSize.Height) continue;

                    // Слово должно лежать целиком по одну из сторон блока:
                    //   Left  — правый край слова левее левого края блока
                    //   Right — левый край слова правее правого края блока
                    //   Above — низ слова выше верха блока
                    //   Below — верх слова ниже низа блока
                    bool atLeft = item.Rect.Right <= targetRect.Left;
                    bool atRight = item.Rect.Left >= targetRect.Right;
                    bool atAbove = item.Rect.Bottom <= targetRect.Top;
                    bool atBelow = item.Rect.Top >= targetRect.Bottom;
                    // Words that lie diagonally still qualify as long as they are fully clear of
                    // the target on at least one side.
                    if (!(atLeft || atRight || atAbove || atBelow)) continue;

                    // Евклидова дистанция — для сравнения кандидатов
                    double dist = Math.Sqrt(dx * dx + dy * dy);

                    // Штраф за вертикальный разбег между словом и центром блока
                    double verticalPenalty = Math.Abs(targetCenter.Y - itemCenter.Y) * 0.4;

                    // Горизонтальный разбег тоже штрафуем, но слабо
                    double horizontalPenalty = Math.Abs(targetCenter.X - itemCenter.X) * 0.1;

                    // Поправка по стороне: слева — самый сильный бонус, снизу — самый большой штраф
                    double sideBonus = 0;
                    // The checks run in order, so a word both left and above gets the left bonus.
                    // E.g. target centre (200,100): "Name" centred at (100,100) scores
                    // 100+0+10-35-8=67, and centred at (200,160) below scores 60+24+0+30-8=106, so
                    // the left word wins.
                    if (atLeft) sideBonus = -35;
                    else if (atRight) sideBonus = -15;
                    else if (atAbove) sideBonus = 10;
                    else if (atBelow) sideBonus = 30;

                    // Длинное слово-якорь (например «Помощь») надёжнее коротких знаков
                    double textBonus = Math.Min(item.Text.Length, 20) * 2.0;

                    // The text bonus uses the raw length, spaces included, capped at 20
                    // characters.
                    double score = dist + verticalPenalty + horizontalPenalty + sideBonus - textBonus;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = item;
                    }
                }
                catch { }
            }

            return best;
        }

        /// <summary>
        /// Counts words whose normalized lower-case text equals the anchor's, up to and including
        /// the anchor itself, e.g. matches at positions 0 and 3 with the anchor at 3 give 2.
        /// </summary>
        private static int GetAnchorOccurrence(List<OCRResult.ResultItem> items, OCRResult.ResultItem anchorItem)
        {
            try
            {
                if (anchorItem == null) return 1;
                string target = NormalizeText(anchorItem.Text).ToLower();
                int occurrence = 0;

                foreach (OCRResult.ResultItem item in items)
                {
                    string text = NormalizeText(item?.Text).ToLower();
                    if (text == target) occurrence++;
                    // Identity rather than text equality pins the count to this exact item; if the
                    // anchor is not in the list the method returns 1.
                    if (ReferenceEquals(item, anchorItem))
                        return Math.Max(occurrence, 1);
                }
            }
            catch { }

            return 1;
        }

        private static MatchImageResult TryFindImage(Bitmap containerImage, Bitmap targetImage, VCDescriptor descriptor, Rectangle searchRect)
        {
            try
            {
                if (containerImage == null || targetImage == null) return null;

                int compareType = GetCompareType(descriptor?.CompareType);
                float percent = descriptor?.Percent ?? 95f;
                // Passed unchanged to every SearchImage call.
                int maxTime = 5;

                Rectangle actualSearchRect = searchRect;
                // An empty region means the whole container is searched.
                if (actualSearchRect.IsEmpty)
                {
                    actualSearchRect = new Rectangle(0, 0, containerImage.Width, containerImage.Height);
                }

                actualSearchRect = NormalizeRect(actualSearchRect, containerImage.Size);
                if (actualSearchRect.IsEmpty) return null;

                // Область поиска меньше искомого изображения — искать нечего
                if (actualSearchRect.Width < targetImage.Width || actualSearchRect.Height < targetImage.Height)
                    return null;

                // A full-image region skips the crop and avoids copying the bitmap.
                if (IsWholeImage(actualSearchRect, containerImage.Size))
                {
                    return SearchImage(containerImage, targetImage, compareType, percent, 0, false, maxTime);
                }

                // The crop is converted to 32-bit ARGB and disposed once the search returns.
                using (Bitmap cropped = containerImage.Clone(actualSearchRect, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    MatchImageResult m = SearchImage(cropped, targetImage, compareType, percent, 0, false, maxTime);
                    if (m != null)
                    {
                        // The match is found in crop coordinates and moved back into container
                        // coordinates: a match at (10,20) in a crop taken at (100,50) becomes
                        // (110,70).
                        m.Rect = new Rectangle(
                            m.Rect.X + actualSearchRect.X,
                            m.Rect.Y + actualSearchRect.Y,
                            m.Rect.Width,
                            m.Rect.Height);
                    }
                    return m;
                }
            }
            catch
            {
                return null;
            }
        }

        private static MatchImageResult SearchImage(Bitmap bigBmp, Bitmap smallBmp, int compareType, float percent, int indexImage, bool needCount, int maxTime)
        {
            try
            {
                // Compare type 10 (from "NATIVE") uses ClassBitmapDetector; every other value goes
                // to ClassTableDetectOCR, which is initialized first.
                if (compareType == 10)
                {
                    using (ClassBitmapDetector detector = new ClassBitmapDetector())
                    {
                        return detector.Processed(bigBmp, smallBmp, percent, indexImage, needCount, maxTime);
                    }
                }
                using (ClassTableDetectOCR ocr = new ClassTableDetectOCR())
                {
                    ocr.Initialize();
                    return ocr.MatchImages(bigBmp, smallBmp, compareType, percent, indexImage, maxTime);
                }
            }
            catch
            {
                return null;
            }
        }

        private static int GetCompareType(string compareType)
        {
            // Unknown, empty or null names map to 1, the same as the default "SQDIFF".
            string value = (compareType ?? "").ToUpperInvariant();
            if (value == "CCORR") return 3;
            if (value == "CCOEFF") return 5;
            if (value == "NATIVE") return 10;
            return 1;
        }

        /// <summary>
        /// Clips a rectangle to the image: (-20,10,100,50) in a 60x40 image becomes (0,10,60,30); a
        /// rectangle fully outside gives Rectangle.Empty.
        /// </summary>
        private static Rectangle NormalizeRect(Rectangle rect, Size bounds)
        {
            try
            {
                if (bounds.Width <= 0 || bounds.Height <= 0) return Rectangle.Empty;

                int left = Math.Max(rect.X, 0);
                int top = Math.Max(rect.Y, 0);
                int right = Math.Min(rect.Right, bounds.Width);
                int bottom = Math.Min(rect.Bottom, bounds.Height);

                if (right <= left || bottom <= top) return Rectangle.Empty;
                return new Rectangle(left, top, right - left, bottom - top);
            }
            catch
            {
                return Rectangle.Empty;
            }
        }

        private static Rectangle ExpandRect(Rectangle rect, int padding, Size bounds)
        {
            // An empty input means the whole image, which FindTarget then treats as needing no
            // fallback.
            if (rect.IsEmpty)
            {
                return new Rectangle(0, 0, bounds.Width, bounds.Height);
            }

            // With padding 80, (200,100,50,25) grows to (120,20,210,185) before it is clipped to
            // the image.
            Rectangle expanded = new Rectangle(
                rect.X - padding,
                rect.Y - padding,
                rect.Width + (padding * 2),
                rect.Height + (padding * 2));
            return NormalizeRect(expanded, bounds);
        }

        private static bool IsWholeImage(Rectangle rect, Size bounds)
        {
            return rect.X == 0 && rect.Y == 0 && rect.Width == bounds.Width && rect.Height == bounds.Height;
        }

        /// <summary>
        /// Integer division rounds half sizes down, so a 5-wide rect at X=0 has its centre at 2.
        /// </summary>
        private static Point GetCenter(Rectangle rect)
        {
            return new Point(rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2));
        }
    }
}
