/*
 * Holds the rectangle of a found image in the searched bitmap's pixels; it is Empty by default.
 */
using System.Drawing;

namespace OCRModules
{
    public class MatchImageResult
    {
        public Rectangle Rect { get; set; } = Rectangle.Empty;
    }
}
