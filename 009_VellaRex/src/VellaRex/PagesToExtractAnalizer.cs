/*
 * Turns a page selection such as "1-3,7,9-" into a list of page-number strings for a document with
 * numPdfPages pages; with 10 pages that input gives 1,2,3,7,9,10. Entries keep input order and
 * duplicates are kept.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace VellaRex
{
    class PagesToExtractAnalizer
    {
        public static StringCollection GetPages(string PagesToExtract, int numPdfPages)
        {
            StringCollection PagesToExtractColl = new StringCollection();
            // An empty selection returns an empty collection.
            if (PagesToExtract != "")
            {
                foreach (string pts in PagesToExtract.Split(','))
                {
                    if (pts.IndexOf("-") > -1)
                    {
                        string[] Fromto = pts.Split('-');
                        List<string> FromtoList = new List<string>(Fromto);
                        // For a trailing dash, as in "9-", the second part is empty, and removing
                        // it makes the range run to the last page. Parts after a second dash are
                        // ignored.
                        if(FromtoList[1]=="")
                            FromtoList.RemoveAt(1);
                        string fromTo0 = Fromto[0];
                        // Input that is not a whole number, such as "a1", is skipped.
                        if (!int.TryParse(fromTo0, out _)) continue;
                        int fromNumber = int.Parse(fromTo0);
                        // A range that starts past the last page is skipped entirely.
                        if (fromNumber > numPdfPages) continue;
                        int toNumber = numPdfPages;
                        if (FromtoList.Count > 1)
                        {
                            string fromTo1 = FromtoList[1];
                            if (!int.TryParse(fromTo1, out _)) continue;
                            toNumber = int.Parse(fromTo1);
                            // The end is clamped to the last page. If the start exceeds the end,
                            // as in "5-3", nothing is added.
                            if (toNumber > numPdfPages) toNumber = numPdfPages;
                            for (int i = fromNumber; i <= toNumber; i++)
                            {
                                PagesToExtractColl.Add(i.ToString());
                            }
                        }
                        else
                        {
                            for (int i = fromNumber; i <= numPdfPages; i++)
                            {
                                PagesToExtractColl.Add(i.ToString());
                            }
                            // An open-ended range already reaches the last page, so the loop ends
                            // here and any later entries are ignored.
                            break;
                        }
                    }
                    else if (int.TryParse(pts, out _))
                    {
                        // The entry's original text is added, not the parsed number.
                        if (int.Parse(pts) <= numPdfPages)
                            PagesToExtractColl.Add(pts);
                    }
                }
            }
            return PagesToExtractColl;

        }
    }
}
