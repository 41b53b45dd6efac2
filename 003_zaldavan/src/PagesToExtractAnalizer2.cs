using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Collections.Generic;

class PagesToExtractAnalizer2
{
    /// <summary>
    /// Turns a selection such as "1,3-5,-2,7-" into 1-based page numbers as strings, in input order
    /// and with duplicates kept. An empty selection gives an empty collection. Pages above
    /// numPdfPages are dropped, and so is a part that is not a whole number.
    /// </summary>
    public static StringCollection GetPages(string PagesToExtract, int numPdfPages)
    {
        StringCollection Pags = new StringCollection();
        string[] StrPags;
        if (PagesToExtract != "")
        {
            StrPags = PagesToExtract.Split(',');
            int i;
            int j;
            string Num1;
            string Num2;
            // for each pag analize
            foreach (string pag in StrPags)
            {
                // A part with any hyphen is treated as a range. Only the first two pieces of the
                // split are used, so "2-4-6" reads as 2-4.
                if (pag.IndexOf("-") > -1)
                {
                    // --------------------------
                    // page number declared as a range
                    // --------------------------
                    string[] St = pag.Split('-');
                    List<string> ListNums = new List<string>(St);
                    {
                        // let's take a look if we have from or to defined
                        if (ListNums[0] == "") // range begins in from : -10
                        {
                            // "-N" selects one page counted from the end, not a range. With 10
                            // pages, "-2" gives (10 + 1) - 2 = 9, and "-1" gives the last page.
                            Num2 = St[1];
                            if (int.TryParse(Num2, out _))
                            {
                                i = int.Parse(Num2);
                                i = (numPdfPages + 1) - i; // number of page for reverse order

                                // An N larger than the page count gives zero or less and is
                                // skipped, as is N = 0.
                                if (i > 0 && i <= numPdfPages)
                                {
                                    Pags.Add(i.ToString());
                                }
                            }
                        }
                        else // range begins in a specific page
                        {
                            if (ListNums[1] == "") // and ends with [x-]
                            {
                                // An open end such as "7-" is reduced to one element, so the Count
                                // check below takes the branch that runs to the last page.
                                ListNums.RemoveAt(1);
                            }
                            Num1 = St[0];
                            if (int.TryParse(Num1, out _))
                            {
                                i = int.Parse(Num1);
                                // There is no lower bound, so a start of 0 adds page "0".
                                if (i <= numPdfPages)  // the page analized number can not be greater than last pdf page available
                                {
                                    // let's take a look to the [-x] option
                                    j = numPdfPages;

                                    if (ListNums.Count > 1)
                                    {
                                        string Dir2 = ListNums[1];
                                        if (int.TryParse(Dir2, out _))
                                        {
                                            // An end past the last page is clamped to the last
                                            // page. An end below the start adds nothing, because
                                            // the loop never runs.
                                            j = int.Parse(Dir2);
                                            if (j > numPdfPages)
                                            {
                                                j = numPdfPages;
                                            }
                                            // add pages in this range
                                            for (int k = i; k <= j; k++)
                                            {
                                                Pags.Add(k.ToString());
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // add pages in this range
                                        for (int k = i; k <= numPdfPages; k++)
                                        {
                                            Pags.Add(k.ToString());
                                        }
                                        // An open-ended range stops the whole parse, so any parts
                                        // after "7-" are ignored.
                                        break;  // if there's no range end, exit from for loop cycle
                                    }
                                }
                            }
                        }

                    }
                }
                else
                {
                    // this page is declared as a single value, not as a range
                    if (int.TryParse(pag, out _))
                    {
                        // A single value is added as typed, so " 3" keeps its space and "03" stays
                        // "03".
                        if (int.Parse(pag) <= numPdfPages)  // the page analized number can not be greater than last pdf page available
                        {
                            Pags.Add(pag);
                        }
                    }
                }  // end  else of if (pag.IndexOf("-") > -1)
            }  // end foreach
        }  // end if (PagesToExtract != "")
        return Pags;
    }
}
