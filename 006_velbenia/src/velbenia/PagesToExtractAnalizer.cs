/*
 * Turns a selection such as "2,5-7,9-" into a StringCollection of 1-based page numbers for a
 * document of numPdfPages pages. Numbers keep the order given, and duplicates are kept. With 10
 * pages, that example gives 2, 5, 6, 7, 9, 10. Entries that are not whole numbers, single pages
 * past the end and ranges starting past the end are skipped; range ends are clipped to the last
 * page. An empty selection gives an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using O2S.Components.PDF4NET.Graphics;

namespace velbenia
{
   internal class PagesToExtractAnalizer
   {
      public static StringCollection GetPages(string PagesToExtract, int numPdfPages)
      {
         StringCollection pageNums = new StringCollection();

         if (PagesToExtract != "")
         {
            foreach (string n in PagesToExtract.Split(','))
            {
               if (n.IndexOf(@"-") > -1)
               {
                  string[] extrem = n.Split('-');
                  List<string> listOfExtrem = new List<string>(extrem);
                  // A trailing dash, as in "9-", leaves an empty second part; removing it makes
                  // the range run to the last page.
                  if (listOfExtrem[1] == "")
                  {
                     listOfExtrem.RemoveAt(1);
                  }
                  int PageBgn = 1;

                  // The start is read from the original split, so "-3" has an empty start and is
                  // skipped.
                  string strPageBgn = extrem[0];
                  // Mixed text such as "2a" is not a whole number and is skipped.
                  if (!int.TryParse(strPageBgn, out _))
                  {
                     continue;
                  }

                  PageBgn = int.Parse(strPageBgn);
                  if (PageBgn > numPdfPages)
                  {
                     continue;
                  }


                  int PageEnd = numPdfPages;
                  if (listOfExtrem.Count > 1)
                  {
                     string strPageEnd = listOfExtrem[1];
                     if (!int.TryParse(strPageEnd, out _))
                     {
                        continue;
                     }
                     PageEnd = int.Parse(strPageEnd);
                     if (PageEnd > numPdfPages)
                     {
                        PageEnd = numPdfPages;
                     }
                     // A range whose end is below its start, such as "7-5", adds nothing.
                     for (int k = PageBgn; k <= PageEnd; k++)
                     {
                        pageNums.Add(k.ToString());
                     }
                  }
                  else
                  {
                     for (int k = PageBgn; k <= numPdfPages; k++)
                     {
                        pageNums.Add(k.ToString());
                     }
                     // After an open-ended range, the rest of the selection is ignored, so "9-,2"
                     // yields only 9 through the last page.
                     break;
                  }

               }
               else if (int.TryParse(n, out _) && int.Parse(n) <= numPdfPages)
               {
                  // A single number is added as written, after a check of the upper bound only.
                  pageNums.Add(n);
               }
            }
         }

         return pageNums;
      }
   }
}
