/*
 * Turns a comma-separated page selection such as "1,3-5,8-" into a StringCollection of page
 * numbers for a document with numPdfPages pages. Single numbers, closed ranges and open-ended
 * ranges are handled in input order, and numbers above the page count are dropped or clamped.
 * Duplicates are kept and the result is not sorted.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace zaldavan
{
    class PagesToExtractAnalizer
    {
        public static StringCollection GetPages(string PagesToExtract, int numPdfPages)
        {

            StringCollection pagesToExtract = new StringCollection();

            // An empty selection returns an empty collection.
            if (PagesToExtract != "")
            {

                foreach (string s1 in PagesToExtract.Split(','))
                {
                    if (s1.IndexOf("-") > -1)
                    {
                        // Because s1 contains a hyphen, Split yields at least two parts, so
                        // rangeList[1] always exists; any parts after the second, as in "3-5-7",
                        // are ignored.
                        string[] range = s1.Split('-');
                        List<string> rangeList = new List<string>(range);
                        // A trailing hyphen leaves an empty second part, and removing it marks the
                        // range as open-ended.
                        if (rangeList[1] == "")
                            rangeList.RemoveAt(1);

                        string fromMatched = range[0];
                        // Entries that are not whole numbers are skipped.
                        if (!int.TryParse(fromMatched, out _))
                        {
                            continue; //il testo non contiene alcun digit
                        }
                        else
                        {
                            int from = int.Parse(fromMatched);
                            // A range that starts past the last page contributes nothing.
                            if (from > numPdfPages)
                                continue;

                            int to = numPdfPages;
                            if (rangeList.Count > 1)
                            {
                                string toMatched = rangeList[1];
                                if (!int.TryParse(toMatched, out _))
                                {
                                    continue; //il testo non contiene alcun digit
                                }
                                else
                                {
                                    to = int.Parse(toMatched);
                                    // With 5 pages, "3-10" is clamped to give 3, 4 and 5, while a
                                    // reversed range such as "5-3" adds nothing.
                                    if (to > numPdfPages)
                                    {
                                        to = numPdfPages;
                                    }
                                    for (int i = from; i <= to; i++)
                                    {
                                        pagesToExtract.Add(i.ToString());
                                    }
                                }
                            }
                            else
                            {
                                for (int i = from; i <= numPdfPages; i++)
                                {
                                    pagesToExtract.Add(i.ToString());
                                }
                                // An open-ended range runs to the last page and ends the loop, so
                                // later entries are never read: with 5 pages, "2-,1" gives 2 to 5
                                // only.
                                break;
                            }



                        }
                    }
                    else
                    {
                        // Single numbers are added exactly as written, while range pages are
                        // rebuilt with ToString.
                        if (int.TryParse(s1, out _) && int.Parse(s1) <= numPdfPages)
                        {
                            pagesToExtract.Add(s1);
                        }
                    }
                }

            }
            return pagesToExtract;
        }
    }
}
