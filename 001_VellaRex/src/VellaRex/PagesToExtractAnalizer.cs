/*
 * Turns a page selection such as "1,3,5-7,9-" into a list of 1-based page numbers, as strings,
 * limited to a document's page count. Items are separated by commas; an item with a dash is a
 * range, and a range with no end runs to the last page. Invalid or out-of-range items are skipped,
 * duplicates and order are kept, and an empty selection gives an empty list.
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
            StringCollection sc = new StringCollection();

            if (PagesToExtract != "")
            {
                string[] pc = PagesToExtract.Split(new char[] { ',' }); //esta separados por comas

                foreach (var s in pc)
                {
                    // With numPdfPages 10 and "2,5-7,12,9-": "2" adds 2, "5-7" adds 5, 6 and 7,
                    // "12" is past the last page and skipped, and "9-" adds 9 and 10.
                    if (s.IndexOf("-") > -1) //estam0s analizando rangos
                    {
                        string[] prang = s.Split(new char[] { '-' });
                        List<string> lstpra = new List<string>(prang);
                        // A trailing dash, as in "9-", leaves an empty second part, which is
                        // removed so the range is treated as open-ended.
                        if (lstpra[1] == "")
                        {
                            lstpra.RemoveAt(1);
                        }
                        string begin = prang[0];

                     
                        // Values that are not whole numbers, like "1a", are skipped.
                        if (!int.TryParse(begin, out _))
                        {
                            // A leading dash, as in "-3", leaves the start empty, so the item is
                            // skipped.
                            continue;
                        }
                        int inicio = int.Parse(begin);
                        //el inicio no puede ser mayor que el numero de paginas
                        if (inicio > numPdfPages)
                        {
                            continue;
                        }

                        int fin =  numPdfPages;

                        if (lstpra.Count > 1)
                        {
                            // Anything after a second dash is ignored, so "5-7-9" acts as "5-7".
                            string end = lstpra[1];

                          
                            if (!int.TryParse(end, out _))
                            {
                                continue;
                            }
                            fin = int.Parse(end);
                            // The end is clamped to the page count, but a start past it skips the
                            // whole item; an end below the start adds nothing.
                            if (fin > numPdfPages)
                            {
                                fin = numPdfPages;
                            }
                            for (int npag = inicio; npag <= fin; npag++)
                            {
                                sc.Add(npag.ToString());
                            }
                            
                       
                       
                        }
                        else
                        {
                            for (int npag = inicio; npag <= numPdfPages; npag++)
                            {
                                sc.Add(npag.ToString());
                            }
                            // The break ends parsing, so items after an open range, as in "9-,2",
                            // are never read.
                            break;
                        }

                    }
                    else
                    {
                        if (!int.TryParse(s, out _))
                        {
                            continue;
                        }
                        if (int.Parse(s) > numPdfPages)
                        {
                            continue;
                        }
                        sc.Add(s);
                    }
                }
            }
            
            return sc;

        }
    }
}
