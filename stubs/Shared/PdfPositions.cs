// Part of the PDF library stand-ins (stubs/): the words of a page and their positions as PdfPig reads them, on the page
// turned as it is now.
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace StandIns
{
    internal static class PdfPositions
    {
        // The words, their letters grouped along their own direction, in the order their letters are drawn.
        internal static IEnumerable<Word> Words(Page page)
        {
            Dictionary<Letter, int> drawn = page.Letters.Select((l, i) => Tuple.Create(l, i)).ToDictionary(l => l.Item1, l => l.Item2);
            return page.GetWords(NearestNeighbourWordExtractor.Instance).Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.Letters.Min(l => drawn[l]));
        }

        // PdfPig gives positions on the page turned by the /Rotate of its file, from the lower left corner, Y upwards:
        // this is the position on the page turned by the given rotation instead, and the height of that page.
        internal static PdfPoint Turn(Page page, int rotation, PdfPoint point, out double height)
        {
            int turns = ((rotation - page.Rotation.Value) / 90 % 4 + 4) % 4;
            double width = page.Width;
            height = turns % 2 == 0 ? page.Height : page.Width;
            switch (turns)
            {
                case 1:
                    return new PdfPoint(point.Y, width - point.X);
                case 2:
                    return new PdfPoint(width - point.X, page.Height - point.Y);
                case 3:
                    return new PdfPoint(page.Height - point.Y, point.X);
                default:
                    return point;
            }
        }
    }
}
