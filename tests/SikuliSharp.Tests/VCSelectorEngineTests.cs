/*
 * xUnit tests for the selector engine and OCR helpers on drawn screenshots. Draw paints words on a
 * white background plus a gradient target block, all shifted by (dx, dy), so a moved copy of the
 * same form can be compared with the original. The tests cover recording an anchor, finding an
 * anchor, predicting a rectangle, the text helpers, fuzzy text search, OCR failure handling, and
 * target search with native and OpenCV compare types.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OCRModules;
using VCSelector;
using Xunit;

namespace SikuliSharp.Tests
{
    public class VCSelectorEngineTests
    {
        /// <summary>
        /// Target block in the unshifted form: 120x36 at (200,96), to the right of the "Password"
        /// label drawn at (40,100).
        /// </summary>
        private static readonly Rectangle Target = new Rectangle(200, 96, 120, 36);

        // Снимок: белый фон, слова DejaVu Sans 20px и целевой блок, всё сдвинуто на (dx, dy)
        private static Bitmap Draw(int width, int height, int dx, int dy, bool withTarget, params (string Text, int X, int Y)[] words)
        {
            // 32bpp ARGB matches the format used when the target is cloned, so pixel values
            // compare equal.
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font("DejaVu Sans", 20, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                foreach ((string text, int x, int y) in words)
                    g.DrawString(text, font, Brushes.Black, x + dx, y + dy);
                if (withTarget)
                {
                    for (int x = 0; x < Target.Width; x++)
                        for (int y = 0; y < Target.Height; y++)
                            bitmap.SetPixel(Target.X + dx + x, Target.Y + dy + y, Color.FromArgb(255 - x / 2, 255 - y, 255 - (x + y) % 30));
                }
            }
            return bitmap;
        }

        private static Bitmap DrawForm(int dx, int dy)
        {
            // A 640x330 form with three labels and the target; dx and dy move all of them
            // together.
            return Draw(640, 330, dx, dy, true, ("Settings", 40, 20), ("Password", 40, 100), ("Help", 480, 250));
        }

        private static Rectangle Move(Rectangle rect, int dx, int dy)
        {
            return new Rectangle(rect.X + dx, rect.Y + dy, rect.Width, rect.Height);
        }

        private static void AssertNear(Rectangle expected, Rectangle actual)
        {
            // Each of position and size may differ by up to 2 pixels.
            Assert.InRange(actual.X, expected.X - 2, expected.X + 2);
            Assert.InRange(actual.Y, expected.Y - 2, expected.Y + 2);
            Assert.InRange(actual.Width, expected.Width - 2, expected.Width + 2);
            Assert.InRange(actual.Height, expected.Height - 2, expected.Height + 2);
        }

        [Fact]
        public void TryFillAnchor_RecordsLabelLeftOfTarget()
        {
            VCDescriptor descriptor = new VCDescriptor();
            using (Bitmap screen = DrawForm(0, 0))
            {
                // "Password" is the only word to the left of the target on about the same row;
                // "Settings" and "Help" must not be chosen.
                Assert.True(VCSelectorEngine.TryFillAnchor(descriptor, screen, Target));
                Assert.Equal("Password", descriptor.AnchorText);
                Assert.Equal(1, descriptor.AnchorOccurrence);

                // Рамка слова в пикселях самого снимка, внутри места надписи
                Rectangle label = new Rectangle(40, 100, 110, 26);
                Assert.True(label.Contains(descriptor.AnchorRect), descriptor.AnchorRect.ToString());
                // A width over 60 shows the box covers the whole word and not a fragment.
                Assert.True(descriptor.AnchorRect.Width > 60);

                // An empty target rectangle must give false.
                Assert.False(VCSelectorEngine.TryFillAnchor(new VCDescriptor(), screen, Rectangle.Empty));
            }
        }

        [Fact]
        public void FindAnchorRect_TakesOccurrenceAndMissesAbsentWord()
        {
            VCDescriptor descriptor = new VCDescriptor { AnchorText = "Search", AnchorOccurrence = 2 };
            using (Bitmap screen = Draw(500, 300, 0, 0, false, ("Search", 40, 40), ("Search", 260, 200)))
            {
                Rectangle second = VCSelectorEngine.FindAnchorRect(descriptor, screen);
                // With occurrence 2 the box must be the second "Search", drawn at (260,200).
                Assert.True(new Rectangle(260, 200, 90, 26).Contains(second), second.ToString());

                descriptor.AnchorText = "Cancel";
                // A word not on the screen gives Empty.
                Assert.Equal(Rectangle.Empty, VCSelectorEngine.FindAnchorRect(descriptor, screen));
            }
        }

        [Fact]
        public void PredictTargetRect_FollowsAnchorElseScalesSavedRect()
        {
            // The container size matches the first screenshot, so the 320x165 screenshot is
            // exactly half of it.
            VCDescriptor descriptor = new VCDescriptor { ContainerWidth = 640, ContainerHeight = 330 };
            using (Bitmap first = DrawForm(0, 0))
            using (Bitmap moved = DrawForm(40, 30))
            using (Bitmap half = Draw(320, 165, 0, 0, false))
            {
                Assert.True(VCSelectorEngine.TryFillAnchor(descriptor, first, Target));
                // After the form moves by (40,30), the prediction follows the anchor to within 2
                // pixels.
                AssertNear(Move(Target, 40, 30), VCSelectorEngine.PredictTargetRect(descriptor, moved));
                // The half-size screenshot has no words, so the saved rectangle is scaled by
                // 320/640 and 165/330: (200,96,120,36) becomes (100,48,60,18).
                Assert.Equal(new Rectangle(100, 48, 60, 18), VCSelectorEngine.PredictTargetRect(descriptor, half));
            }
        }

        [Fact]
        public void DefaultScaleAndNormalizeText()
        {
            // The scale name is trimmed before lookup, and a null name gives 1.
            Assert.Equal(3f, VCSelectorEngine.GetDefaultOCRScale(" Tesseract OCR "));
            Assert.Equal(2f, VCSelectorEngine.GetDefaultOCRScale("Microsoft OCR"));
            Assert.Equal(1f, VCSelectorEngine.GetDefaultOCRScale(null));
            // Runs of spaces, tabs and line breaks collapse to one space and the ends are trimmed;
            // null gives an empty string.
            Assert.Equal("a b c", VCSelectorEngine.NormalizeText(" a\t b\r\nc "));
            Assert.Equal("", VCSelectorEngine.NormalizeText(null));
        }

        [Fact]
        public void FindText_MatchesByPercentAndCountsOccurrences()
        {
            OCRResult result = new OCRResult();
            string[] words = { "Save", "Sava", "Help", "save" };
            for (int i = 0; i < words.Length; i++)
                result.Items.Add(new OCRResult.ResultItem { Text = words[i], Rect = new Rectangle(i, 0, 5, 5) });

            // " SAVE " becomes "save"; at 100 only "Save" (X 0) and "save" (X 3) pass, so the
            // second is X 3.
            Assert.Equal(3, result.FindText(" SAVE ", 2, 100).X);
            // At 75, "Sava" (one edit in four letters, 75) also passes and comes before "save", so
            // the second is X 1.
            Assert.Equal(1, result.FindText("save", 2, 75).X);
            // Only three items pass at 75, so a fourth occurrence gives Empty.
            Assert.Equal(Rectangle.Empty, result.FindText("save", 4, 75));
        }

        [Fact]
        public void ParseTsv_FailsWhenTesseractCannotRunOrFails()
        {
            using (Bitmap screen = Draw(100, 50, 0, 0, false, ("Text", 10, 10)))
            using (ClassOCRBase missing = ClassOCRBase.GetOCR("Tesseract OCR", null, null, null, null, "/nonexistent/tesseract"))
            using (ClassOCRBase badLanguage = ClassOCRBase.GetOCR("Tesseract OCR", "nolang", null, null, null, null))
            {
                // A program path that does not exist makes Process.Start throw, which ParseTsv
                // turns into Failed.
                missing.ParseTsv(screen);
                // An unknown language makes the run fail either at start or with a non-zero exit,
                // and both cases end as Failed.
                badLanguage.ParseTsv(screen);
                Assert.Equal(OCRStatus.Failed, missing.Result.Status);
                Assert.Equal(OCRStatus.Failed, badLanguage.Result.Status);
            }
        }

        // Цель вырезана из первого снимка с записанным якорем и ищется на сдвинутом втором
        private static void AssertFindsMovedTarget(string compareType)
        {
            // Runs the full flow: record the anchor on the first screenshot, then search the form
            // moved by (40,30) with the given compare type.
            VCDescriptor descriptor = new VCDescriptor { CompareType = compareType, ContainerWidth = 640, ContainerHeight = 330 };
            using (Bitmap first = DrawForm(0, 0))
            using (Bitmap targetImage = first.Clone(Target, PixelFormat.Format32bppArgb))
            using (Bitmap moved = DrawForm(40, 30))
            {
                Assert.True(VCSelectorEngine.TryFillAnchor(descriptor, first, Target));
                VCMatchResult match = VCSelectorEngine.FindTarget(descriptor, moved, targetImage);
                Assert.NotNull(match);
                // Requires exact equality, not the 2-pixel tolerance of AssertNear.
                Assert.Equal(Move(Target, 40, 30), match.MatchRect);
            }
        }

        [Fact]
        public void FindTarget_Native_FindsMovedTarget()
        {
            AssertFindsMovedTarget("NATIVE");
        }

        [SkippableFact]
        public void FindTarget_OpenCV_FindsMovedTarget()
        {
            // Runs only in an x64 process; on other architectures the test is reported as skipped.
            Skip.IfNot(RuntimeInformation.ProcessArchitecture == Architecture.X64);
            // Each OpenCV compare type runs the whole scenario on its own.
            foreach (string compareType in new[] { "SQDIFF", "CCORR", "CCOEFF" })
                AssertFindsMovedTarget(compareType);
        }

        [Fact]
        public void FindTarget_FallsBackToWholeScreenAndReturnsNullWhenAbsent()
        {
            // No anchor and no container size are set; only a saved rectangle at the top-left
            // corner is given.
            VCDescriptor descriptor = new VCDescriptor { CompareType = "NATIVE", TargetRect = new Rectangle(0, 0, 120, 36) };
            using (Bitmap first = DrawForm(0, 0))
            using (Bitmap targetImage = first.Clone(Target, PixelFormat.Format32bppArgb))
            using (Bitmap far = DrawForm(200, 150))
            using (Bitmap empty = Draw(640, 330, 0, 0, false))
            {
                VCMatchResult match = VCSelectorEngine.FindTarget(descriptor, far, targetImage);
                // The reported search window is 200x116 at the top-left, but the match lies at
                // (400,246), outside that window, so the search must look beyond the reported
                // window to find it.
                Assert.Equal(new Rectangle(0, 0, 200, 116), match.SearchRect);
                Assert.Equal(Move(Target, 200, 150), match.MatchRect);
                // A blank screenshot without the target gives null.
                Assert.Null(VCSelectorEngine.FindTarget(descriptor, empty, targetImage));
            }
        }
    }
}
