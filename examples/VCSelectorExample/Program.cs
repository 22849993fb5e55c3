/*
 * Command-line demo that cuts a target rectangle out of a screenshot, records a nearby text anchor
 * for it, and then looks for the target on a second screenshot, or on the same file when none is
 * given. The one VCDescriptor carries the source screenshot size, the optional compare type and
 * any recorded anchor from TryFillAnchor into FindTarget, so both calls must share it and run in
 * that order. Exit code 0 means found, 1 means not found, 2 means too few arguments.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using VCSelector;

namespace VCSelectorExample
{
    // Запоминает цель на снимке и ищет её на новом снимке
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Five positional arguments are required (image path, x, y, width, height); the sixth
            // and seventh are optional.
            if (args.Length < 5)
            {
                Console.WriteLine("usage: VCSelectorExample <screenshot.png> <x> <y> <width> <height> [<newScreenshot.png>] [<compareType>]");
                return 2;
            }

            // Parsed with the invariant culture, so a non-numeric argument makes int.Parse throw
            // instead of returning the usage code 2.
            Rectangle targetRect = new Rectangle(
                int.Parse(args[1], CultureInfo.InvariantCulture),
                int.Parse(args[2], CultureInfo.InvariantCulture),
                int.Parse(args[3], CultureInfo.InvariantCulture),
                int.Parse(args[4], CultureInfo.InvariantCulture));

            // targetImage is a 32bpp ARGB copy of the rectangle; when no sixth argument is given,
            // the first file is loaded again, so the target is searched for on its own source
            // image.
            using (Bitmap screenshot = new Bitmap(args[0]))
            using (Bitmap targetImage = screenshot.Clone(targetRect, PixelFormat.Format32bppArgb))
            using (Bitmap newScreenshot = new Bitmap(args.Length > 5 ? args[5] : args[0]))
            {
                // The container size records the dimensions of the screenshot the target was cut
                // from.
                VCDescriptor descriptor = new VCDescriptor
                {
                    ContainerWidth = screenshot.Width,
                    ContainerHeight = screenshot.Height
                };
                // Without a seventh argument the descriptor keeps its default compare type.
                if (args.Length > 6) descriptor.CompareType = args[6];

                // A false result does not stop the run; FindTarget still gets the same descriptor.
                if (VCSelectorEngine.TryFillAnchor(descriptor, screenshot, targetRect))
                    Console.WriteLine("anchor: \"" + descriptor.AnchorText + "\" #" + descriptor.AnchorOccurrence + " " + descriptor.AnchorRect);
                else
                    Console.WriteLine("no anchor recorded: searching from the saved rect alone");

                VCMatchResult match = VCSelectorEngine.FindTarget(descriptor, newScreenshot, targetImage);
                // A null result means no match, which gives exit code 1.
                if (match == null)
                {
                    Console.WriteLine("target not found");
                    return 1;
                }

                Console.WriteLine("predicted: " + match.PredictedRect);
                Console.WriteLine("search: " + match.SearchRect);
                Console.WriteLine("match: " + match.MatchRect);
                return 0;
            }
        }
    }
}
