// Stand-in for O2S PDF4NET, newer API (not served): the low-level (COS) objects of a document, over PDFsharp's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace O2S.Components.PDF4NET.Core.Cos
{
    public class PDFCosObject
    {
        internal static PDFCosObject Wrap(PdfItem item)
        {
            var reference = item as PdfReference;
            if (reference != null)
                item = reference.Value;
            var dictionary = item as PdfDictionary;
            if (dictionary != null)
                return dictionary.Stream != null ? new PDFCosStream(dictionary) : new PDFCosDictionary(dictionary);
            var array = item as PdfArray;
            if (array != null)
                return new PDFCosArray(array);
            var text = item as PdfString;
            return text == null ? null : new PDFCosString(text.Value);
        }

        internal static PdfItem Unwrap(PDFCosObject value)
        {
            if (value == null)
                return PdfNull.Value;
            var dictionary = value as PDFCosDictionary;
            if (dictionary != null)
                return dictionary.Sharp.Reference != null ? (PdfItem)dictionary.Sharp.Reference : dictionary.Sharp;
            var array = value as PDFCosArray;
            if (array != null)
                return array.Sharp;
            return new PdfString(((PDFCosString)value).Value);
        }
    }

    public class PDFCosString : PDFCosObject
    {
        public PDFCosString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    // Setting an entry to null removes it.
    public class PDFCosDictionary : PDFCosObject
    {
        internal readonly PdfDictionary Sharp;

        internal PDFCosDictionary(PdfDictionary dictionary)
        {
            Sharp = dictionary;
        }

        public ICollection<string> Keys { get { return Sharp.Elements.Keys; } }

        public PDFCosObject this[string key]
        {
            get { return Wrap(Sharp.Elements[key]); }
            set
            {
                if (value == null)
                    Sharp.Elements.Remove(key);
                else
                    Sharp.Elements[key] = Unwrap(value);
            }
        }
    }

    public class PDFCosStream : PDFCosDictionary
    {
        internal PDFCosStream(PdfDictionary dictionary) : base(dictionary)
        {
        }

        public MemoryStream DecodedStream { get { return new MemoryStream(Sharp.Stream.UnfilteredValue); } }
    }

    public class PDFCosArray : PDFCosObject
    {
        internal readonly PdfArray Sharp;

        internal PDFCosArray(PdfArray array)
        {
            Sharp = array;
        }

        public PDFCosArray()
        {
            Sharp = new PdfArray();
        }

        public int Length { get { return Sharp.Elements.Count; } }
        public PDFCosObject this[int index] { get { return Wrap(Sharp.Elements[index]); } }

        public void Add(PDFCosObject value)
        {
            Sharp.Elements.Add(Unwrap(value));
        }
    }
}
