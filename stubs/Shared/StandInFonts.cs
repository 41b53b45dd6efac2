// Part of the PDF library stand-ins (stubs/): the fonts that they give PDFsharp to draw with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace StandIns
{
    // Font bytes by family name, for PDFsharp.
    internal class StandInFonts : IFontResolver
    {
        static readonly Dictionary<string, byte[]> fonts = new Dictionary<string, byte[]>();

        internal static byte[] SystemSans
        {
            get
            {
                string[] candidates = { "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", @"C:\Windows\Fonts\arial.ttf" };
                string found = candidates.FirstOrDefault(File.Exists);
                if (found == null)
                    throw new FileNotFoundException("No sans-serif TrueType font (DejaVu Sans, Liberation Sans or Arial) is installed");
                return File.ReadAllBytes(found);
            }
        }

        // Chinese, Japanese and Korean text is drawn with Droid Sans Fallback (Debian's fonts-droid-fallback).
        internal static byte[] SystemCjk
        {
            get { return File.ReadAllBytes("/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf"); }
        }

        internal static byte[] Read(Stream stream)
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }

        // A font program PDFsharp can't draw with (an embedded subset, say) is replaced by the system sans-serif font.
        internal static string RegisterUsable(byte[] font, double size)
        {
            string family = Register(font);
            try
            {
                XGraphics.CreateMeasureContext(new XSize(100, 100), XGraphicsUnit.Point, XPageDirection.Downwards).MeasureString("a", new XFont(family, size));
                return family;
            }
            catch (Exception)
            {
                return Register(SystemSans);
            }
        }

        internal static void Install()
        {
            lock (fonts)
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new StandInFonts();
        }

        internal static string Register(byte[] font)
        {
            Install();
            lock (fonts)
            {
                string family = "StandIn" + BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(font)).Replace("-", "");
                fonts[family] = font;
                return family;
            }
        }

        // A family asked by PDFsharp itself (such as for a signature's appearance) is the system sans-serif font.
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            lock (fonts)
            {
                if (!fonts.ContainsKey(familyName))
                    fonts[familyName] = SystemSans;
                return new FontResolverInfo(familyName);
            }
        }

        public byte[] GetFont(string faceName)
        {
            lock (fonts)
                return fonts[faceName];
        }
    }
}
