using System;
using System.Collections.Generic;
using System.Linq;
using O2S.Components.PDF4NET.Content;

/// <summary>
/// Spacing heuristic over text runs in display coordinates, where Y grows downward.
/// </summary>
public static class PDFTextRunUtils
{
    /// <summary>
    /// Detects vertical column gap percentage (Y-axis) between neighboring runs (same X overlap)
    /// and returns a suggested vertical column gap value between 0.0 and 1.0 (fraction of the text run height).
    /// 
    /// Returns 0 if:
    /// - The collection is null, empty, has fewer than 2 runs
    /// - More than 1000 runs are present
    /// - Less than the configured percentage of runs have such a neighbor
    /// 
    /// The returned gap includes a safety margin (default 20%) and is capped at 1.0 (100%).
    /// </summary>
    /// <param name="runs">Collection of text runs to analyze</param>
    /// <param name="percentThreshold">Minimum percentage of runs that must have a valid neighbor (0.0-1.0, default 0.5)</param>
    /// <param name="desiredGapFactor">Safety margin to apply to detected gap (default 0.2 = 20%)</param>
    /// <param name="minHorizontalOverlapFactor">Minimum horizontal overlap ratio to consider same column (0.0-1.0, default 0.5)</param>
    /// <param name="gapThresholdFactor">Gap threshold as factor of text run height (default 0.1)</param>
    /// <param name="outputPercentile">
    /// Percentile of the collected gaps to return as the vertical column gap (0.0-1.0, default 0.9).
    /// If the collection is empty, returns 0. If only one gap sample exists, returns that gap.
    /// </param>
    /// <returns>Suggested vertical column gap between 0.0 (0%) and 1.0 (100%), or 0 if validation fails</returns>
    public static double DetectAndSuggestVerticalMarginPercent(
        PDFTextRunCollection runs,
        double percentThreshold = 0.5,
        double desiredGapFactor = 0.2,
        double minHorizontalOverlapFactor = 0.5,
        double gapThresholdFactor = 0.1,
        double outputPercentile = 0.9)
    {
        // Validation checks
        if (runs == null)
            return 0;

        if (runs.Count < 2)
            return 0;

        // Runs with more than 1000 entries are not analysed at all, and only the first 201 runs
        // are used as references, because the pair scan is quadratic.
        if (runs.Count > 1000)
            return 0;

        int totalNonNull = 0;
        int validNeighbors = 0;

        // Collect gap samples as fractions (0.0 - 1.0). We'll compute a high percentile on these.
        List<double> gapSamples = new List<double>();

        for (int i = 0; i < runs.Count; i++)
        {
            if (i > 200)
                break;
            var r = runs[i];
            var rb = r.DisplayBounds;
            double rTop = rb.Top;
            double rLeft = rb.Left;
            double rRight = rb.Left + rb.Width;
            double rBottom = rb.Top + rb.Height;
            double rHeight = rb.Height;

            // Find candidates that are visually below r (same column)
            // Skip runs with invalid baseline geometry (e.g., rotated bases where corners form a degenerate rectangle)
            var candidates = new List<PDFTextRun>();
            foreach (var c in runs)
            {
                if (c == r || c.DisplayBounds == null)
                    continue;

                var cb = c.DisplayBounds;
                // Only runs whose top is strictly below the reference top count. Runs on the same
                // line, or above it, never pair.
                if (cb.Top <= rTop)
                    continue; // must be strictly below in Y

                if ((Math.Abs(c.Corners[0].X - c.Corners[1].X) < 0.01) && (c.Corners[2].X < c.Corners[1].X))
                    continue; // skip if min==max along x and the width is negative, may indicate degenerate rectangle
                
                if ((Math.Abs(c.Corners[0].Y - c.Corners[3].Y) < 0.01) && (c.Corners[0].X < c.Corners[3].X))
                    continue; // skip if min==max along y and the corners are reversed, may indicate degenerate rectangle

                double cLeft = cb.Left;
                double cRight = cb.Left + cb.Width;

                // horizontal overlap
                double overlap = Math.Min(rRight, cRight) - Math.Max(rLeft, cLeft);
                // Overlap is measured against the narrower run. With a factor of 0.5, a 40 pt run
                // under a 100 pt run needs at least 20 pt of shared X range.
                double minWidth = Math.Min(Math.Max(rb.Width, 0), Math.Max(cb.Width, 0));
                if (overlap < minWidth * minHorizontalOverlapFactor)
                    continue;

                candidates.Add(c);
            }

            if (candidates.Count == 0)
                continue;

            // Separate candidates: those that overlap vertically (below, negative gap) and those that are strictly below
            var overlapping = new List<PDFTextRun>();
            var nonOverlapping = new List<PDFTextRun>();
            foreach (var cand in candidates)
            {
                if (cand.DisplayBounds.Top < rBottom)
                    overlapping.Add(cand);
                else
                    nonOverlapping.Add(cand);
            }

            // choose candidate: prefer overlapping ones (negative gap). Among overlapping choose the one with largest top (closest below r)
            PDFTextRun chosenCandidate = null;
            double chosenGap = double.MaxValue; // positive if non-overlapping, negative if overlapping

            if (overlapping.Count > 0)
            {
                // For candidates that overlap vertically, the one whose top is lowest is chosen,
                // which gives the smallest-magnitude negative gap.
                chosenCandidate = overlapping.OrderByDescending(c => c.DisplayBounds.Top).First();
                chosenGap = chosenCandidate.DisplayBounds.Top - rBottom; // negative
            }
            else
            {
                chosenCandidate = nonOverlapping.OrderBy(c => c.DisplayBounds.Top).First();
                chosenGap = chosenCandidate.DisplayBounds.Top - rBottom; // positive
            }

            // Both lists cannot be empty here, so this check never skips. totalNonNull therefore
            // counts every reference that has a column neighbour.
            if (chosenCandidate == null)
                continue;

            totalNonNull++;
            // Height falls back to the neighbour's height, then to 10, so the division below never
            // uses zero.
            double refHeight = rHeight > 0 ? rHeight : (chosenCandidate.DisplayBounds.Height > 0 ? chosenCandidate.DisplayBounds.Height : 10d);
            // Only tight pairs count as line spacing, meaning a gap under 10% of the height by
            // default. Wider gaps lower the ratio and yield no sample.
            if (chosenGap < refHeight * gapThresholdFactor)
            {
                validNeighbors++;

                // Calculate safety-adjusted gap (desiredGapFactor applied) and cap at 100%
                double gapAdjusted = desiredGapFactor - chosenGap / refHeight;
                if (gapAdjusted < 0)
                    gapAdjusted = 0;
                if (gapAdjusted > 1)
                    gapAdjusted = 1;
           
                gapSamples.Add(gapAdjusted);
            }
        }

        // Check threshold condition
        if (totalNonNull == 0)
            return 0;

        double ratio = (double)validNeighbors / totalNonNull;
        if (ratio < percentThreshold)
            return 0;

        // If no gap samples collected, return 0
        if (gapSamples.Count == 0)
            return 0;

        // Sort and pick the requested percentile (linear interpolation between samples)
        gapSamples.Sort();
        double p = Math.Max(0.0, Math.Min(1.0, outputPercentile));
        int n = gapSamples.Count;
        double suggestedGap;
        if (n == 1)
        {
            suggestedGap = gapSamples[0];
        }
        else
        {
            // Linear-interpolated percentile. With 5 samples and p = 0.9, pos = 3.6, giving 0.4 ×
            // s[3] + 0.6 × s[4].
            double pos = p * (n - 1);
            int lo = (int)Math.Floor(pos);
            int hi = (int)Math.Ceiling(pos);
            if (lo == hi)
                suggestedGap = gapSamples[lo];
            else
            {
                double frac = pos - lo;
                suggestedGap = gapSamples[lo] * (1 - frac) + gapSamples[hi] * frac;
            }
        }

        return Math.Max(0.0, Math.Min(1.0, suggestedGap));
    }
}
