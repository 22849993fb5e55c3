/*
 * Runs the tesseract program on a bitmap and turns its TSV output into word boxes. ParseTsv
 * rescales the image by OCRScale, sends it as PNG on stdin, reads the TSV from stdout, keeps
 * word-level rows that have text, and maps their boxes back to the original pixel size through
 * Unscale. Result is replaced on each call. It reports Success only when the process exits with 0
 * and every kept row parses; any exception, including a program that cannot start, sets Failed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace OCRModules
{
    // Tesseract OCR: программа tesseract, вывод в TSV
    public class ClassTesseractOCR : ClassOCRBase
    {
        private readonly string programPath;
        private readonly string dataPath;
        private readonly int? pageSegMode;
        /// <summary>
        /// Language used when SetLanguages is never called.
        /// </summary>
        private string languages = "eng";

        public ClassTesseractOCR(string programPath, string dataPath, int? pageSegMode)
        {
            this.programPath = programPath;
            this.dataPath = dataPath;
            this.pageSegMode = pageSegMode;
        }

        public override void SetLanguages(string languages)
        {
            // Commas, plus signs and spaces all count as separators, and empty parts are dropped;
            // for example "eng, rus" becomes "eng+rus".
            this.languages = string.Join("+", languages.Split(new[] { ',', '+', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public override void ParseTsv(Bitmap bitmap)
        {
            // A new OCRResult starts as Failed with no items, so any early return leaves it that
            // way.
            Result = new OCRResult();
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(programPath)
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // Argument order is input "stdin", output base "stdout", then options, with the
                // "tsv" config added last; ArgumentList passes each one as a separate argument.
                foreach (string arg in new[] { "stdin", "stdout", "-l", languages }) info.ArgumentList.Add(arg);
                if (dataPath != null)
                {
                    info.ArgumentList.Add("--tessdata-dir");
                    info.ArgumentList.Add(dataPath);
                }
                if (pageSegMode.HasValue)
                {
                    info.ArgumentList.Add("--psm");
                    info.ArgumentList.Add(pageSegMode.Value.ToString(CultureInfo.InvariantCulture));
                }
                info.ArgumentList.Add("tsv");

                string tsv;
                using (Process process = Process.Start(info))
                {
                    // The size is rounded; for example OCRScale 3 on a 100x50 bitmap gives
                    // 300x150. A scale that rounds a side to 0 makes the Bitmap constructor throw,
                    // which ends as Failed.
                    using (Bitmap scaled = new Bitmap((int)Math.Round(bitmap.Width * OCRScale), (int)Math.Round(bitmap.Height * OCRScale)))
                    using (Graphics g = Graphics.FromImage(scaled))
                    using (MemoryStream png = new MemoryStream())
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(bitmap, 0, 0, scaled.Width, scaled.Height);
                        scaled.Save(png, ImageFormat.Png);
                        process.StandardInput.BaseStream.Write(png.ToArray());
                        // Closing stdin marks the end of the image, so tesseract can start
                        // producing output.
                        process.StandardInput.Close();
                    }
                    tsv = process.StandardOutput.ReadToEnd();
                    // stderr is read and discarded.
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // A non-zero exit, as with an unknown language, leaves the status Failed and
                    // no items.
                    if (process.ExitCode != 0) return;
                }

                // Колонки: level page block par line word left top width height conf text
                foreach (string line in tsv.Split('\n'))
                {
                    string[] cols = line.TrimEnd('\r').Split('\t');
                    // Only level-5 (word) rows with non-blank text are kept; the header row, rows
                    // with fewer than 12 columns such as the trailing empty line, and block or
                    // line rows are skipped.
                    if (cols.Length < 12 || cols[0] != "5" || string.IsNullOrWhiteSpace(cols[11])) continue;

                    // If Unscale throws on a bad number, the catch sets Failed, but items added
                    // before that stay in Items.
                    Result.Items.Add(new OCRResult.ResultItem
                    {
                        Text = cols[11],
                        Rect = new Rectangle(Unscale(cols[6]), Unscale(cols[7]), Unscale(cols[8]), Unscale(cols[9]))
                    });
                }
                Result.Status = OCRStatus.Success;
            }
            catch
            {
                Result.Status = OCRStatus.Failed;
            }
        }

        private int Unscale(string value)
        {
            // Maps a scaled pixel value back to source pixels, rounding to nearest; for example
            // left 301 at scale 3 gives 100.
            return (int)Math.Round(int.Parse(value, CultureInfo.InvariantCulture) / OCRScale);
        }
    }
}
