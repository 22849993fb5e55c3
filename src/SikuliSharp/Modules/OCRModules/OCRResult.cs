/*
 * Holds the word boxes and status of one OCR run and finds a word's box by fuzzy text match.
 * FindText compares trimmed, lower-cased text with each item through GetSimilarity, a percentage
 * derived from Levenshtein distance, and counts the items that pass in list order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace OCRModules
{
    public class OCRResult
    {
        public class ResultItem
        {
            public string Text { get; set; } = null;
            public Rectangle Rect { get; set; } = Rectangle.Empty;
        }

        public OCRStatus Status { get; set; } = OCRStatus.Failed;
        public List<ResultItem> Items { get; set; } = new List<ResultItem>();

        /// <summary>
        /// occurrence is 1-based, so 0 or a negative value never matches; Empty comes back when
        /// fewer items pass. Example: over items Save, Sava, Help, save with "save" at 75, the
        /// second hit is Sava.
        /// </summary>
        public Rectangle FindText(string text, int occurrence, int percent)
        {
            string target = (text ?? "").Trim().ToLower();
            int found = 0;

            foreach (ResultItem item in Items)
            {
                string value = (item.Text ?? "").Trim().ToLower();
                if (GetSimilarity(target, value) >= percent && ++found == occurrence)
                    return item.Rect;
            }

            return Rectangle.Empty;
        }

        // Сходство строк в процентах по расстоянию Левенштейна
        private static double GetSimilarity(string a, string b)
        {
            int length = Math.Max(a.Length, b.Length);
            // Two empty strings count as identical (100).
            if (length == 0) return 100;

            // Only two rows of the edit-distance table are kept, so memory grows with the length
            // of b alone.
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) previous[j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // The minimum over insertion, deletion and substitution (free when the
                    // characters are equal).
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                // Swapping makes previous hold the row just filled, so after the loop
                // previous[b.Length] is the distance.
                int[] swap = previous;
                previous = current;
                current = swap;
            }

            // Example: "save" against "sava" has distance 1 over length 4, giving 75; "save"
            // against "help" has distance 4, giving 0.
            return (1.0 - (double)previous[b.Length] / length) * 100;
        }
    }
}
