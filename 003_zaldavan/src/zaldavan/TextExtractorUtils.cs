/*
 * Decides whether PDF text runs are effectively invisible, either from their brush color or from
 * lying outside every rectangular clipping area on the page. GetClippingPathsInCanvas gathers
 * rectangle clipping items from a content extractor into a list of the shape
 * IsHiddenByClippingPaths takes. IsHiddenByClippingPaths then tests a run's corners against each
 * rectangle's bounding box. IsTransparent works on its own, from the run's brush color only, and
 * the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Content;
using O2S.Components.PDF4NET.Graphics;

namespace zaldavan
{
    internal class TextExtractorUtils
    {
        /// <summary>
        /// Returns true when the run has no brush. With a brush, it returns true only for an RGB
        /// color whose three components are all negative. Gray colors, other color types and any
        /// exception while reading the color all give false.
        /// </summary>
        public bool IsTransparent(PDFTextRun run)
        {
            bool retVal = false;
            if(run.Brush != null)
            {
                try
                {
                    if (run.Brush.Color != null && run.Brush.Color is PDFRgbColor)
                    {

                        PDFRgbColor rgbColor = (PDFRgbColor)run.Brush.Color;
                        if (rgbColor.B >= 0 || rgbColor.R >= 0 || rgbColor.G >= 0)
                        {
                            retVal = false;
                        }
                        else
                        {
                            retVal = true;
                        }

                    }
                    else if (run.Brush.Color is PDFGrayColor)
                    {
                        PDFGrayColor grayColor = (PDFGrayColor)run.Brush.Color;
                        if (grayColor.G > 0)
                        {
                            retVal = false;
                        }
                        else if (grayColor.G == 0)
                        {
                            retVal = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception from reading the brush color is written to the console and
                    // counted as not transparent.
                    System.Console.WriteLine("Exception {0}", e.Message);
                    retVal = false;
                }
            }
            else
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Returns false (not hidden) for a null or empty list, and also returns false as soon as
        /// the run overlaps any usable rectangle. True means no rectangle overlapped, which also
        /// happens when every path was skipped for not being a rectangle or having fewer than two
        /// points.
        /// </summary>
        public bool IsHiddenByClippingPaths(PDFTextRun run, List<PDFPathItem> clippingPaths)
        {
            if (clippingPaths == null) return false;
            if (clippingPaths.Count == 0) return false;
            foreach (PDFPathItem clippingPath in clippingPaths)
            {
                if (clippingPath.Type != PDFPathItemType.Rectangle || clippingPath.Points == null || clippingPath.Points.Length < 2)
                    continue;
                // Taking the min and max over all points gives an axis-aligned bounding box, so
                // the order of the rectangle's points does not matter.
                double x1 = clippingPath.Points.Min(p => p.X);
                double x2 = clippingPath.Points.Max(p => p.X);
                double y1 = clippingPath.Points.Min(p => p.Y);
                double y2 = clippingPath.Points.Max(p => p.Y);

                // For a rectangle spanning X 0..100, a run with Corners[3].X = 90 and Corners[2].X
                // = 150 overlaps it and passes the horizontal test.
                if (run.Corners[3].X <= x2 && run.Corners[2].X >= x1 && run.Corners[3].Y <= y2 && run.Corners[0].Y >= y1)
                {
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// Keeps only rectangle items from clipping-path objects, and drops any rectangle with a
        /// point outside 0..Width or 0..Height of the page. For a page 612 wide, a rectangle with a
        /// point at X 700 is left out.
        /// </summary>
        public List<PDFPathItem> GetClippingPathsInCanvas(PDFContentExtractor ce, PDFPage pdfPage)
        {
            // Retrieve all visual objects 
            List<PDFPathItem> retVal = new List<PDFPathItem>();

            PDFVisualObjectCollection visObjects = ce.ExtractVisualObjects(false);
            for (int index = 0; index < visObjects.Count; index++)
            {
                if (visObjects[index].Type == PDFVisualObjectType.Path)
                {
                    PDFPathVisualObject o = visObjects[index] as PDFPathVisualObject;

                    // An object adds nothing unless it is a clipping path and carries a graphics
                    // state that has its own clipping path.
                    if (o == null || !o.IsClippingPath || o.GraphicsState == null ||
                        o.GraphicsState?.ClippingPath == null)
                        continue;

                    foreach (PDFPathItem pathItem in o.PathItems)
                    {
                        if (pathItem.Type != PDFPathItemType.Rectangle || pathItem.Points == null)
                        {
                            continue;
                        }
                        bool withinPageBoundary = true;
                        foreach (PDFPoint pdfPoint in pathItem.Points)
                        {
                            if (pdfPoint.X < 0 || pdfPoint.X > pdfPage.Width || pdfPoint.Y < 0 ||
                                pdfPoint.Y > pdfPage.Height)
                            {
                                withinPageBoundary = false;
                                break;
                            }
                        }
                        if (withinPageBoundary)
                        {
                            retVal.Add(pathItem);
                        }
                    }
                }
            }
            return retVal;
        }
    }
}
