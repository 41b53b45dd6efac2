/*
 * Builds shared inputs for the generation and signing tests: a blank scan image with an hOCR file
 * beside it, a password-protected .pfx made by two openssl runs, and a check that reads back a
 * signed PDF. Scan and Certificate write into the caller's folder and return paths. CheckSignature
 * verifies a detached CMS signature over the bytes a /ByteRange names, then returns the whole file
 * as Latin-1 text so callers can search it for dictionary entries.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Program.Tests
{
    // Inputs of the generation and signing jobs.
    static class TestScans
    {
        // An 850 x 1100 page scanned at 100 dpi, and its hOCR with two words.
        public static string Scan(string dir, string name)
        {
            // The Graphics is disposed before saving, so the gray fill is finished before the
            // pixels are written.
            using (var bitmap = new Bitmap(850, 1100))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.LightGray);
                // At 100 dpi the 850 x 1100 pixel page is 8.5 x 11 inches, which is 612 x 792
                // points at 72 points per inch.
                bitmap.SetResolution(100, 100);
                bitmap.Save(Path.Combine(dir, name), ImageFormat.Png);
            }
            // The hOCR file sits beside the image, named as the image plus .hocr. Its page box
            // matches the pixel size, and the two word boxes start at x 100 and x 320.
            System.IO.File.WriteAllText(Path.Combine(dir, name + ".hocr"), "<html><body><div class='ocr_page' title='bbox 0 0 850 1100'>" +
                "<span class='ocrx_word' id='w1' title='bbox 100 100 300 140'>Hello</span><span class='ocrx_word' id='w2' title='bbox 320 100 500 140'>World</span></div></body></html>");
            return Path.Combine(dir, name);
        }

        // A self-signed certificate in a .pfx that Mono reads (3DES, SHA-1 MAC).
        public static string Certificate(string dir, string password)
        {
            Func<string, int> openssl = arguments =>
            {
                using (Process process = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
                {
                    // Standard error is drained before WaitForExit so the child process cannot
                    // block on a full pipe buffer.
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            };
            // Both steps run in dir, so key.pem and cert.pem are written next to the output;
            // -nodes leaves the key unencrypted for the export step.
            Assert.Equal(0, openssl("req -x509 -newkey rsa:2048 -keyout key.pem -out cert.pem -days 30 -nodes -subj /CN=Signer"));
            // The password is joined onto the command line after pass:, so it must not contain
            // spaces.
            Assert.Equal(0, openssl("pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:" + password + " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1"));
            return Path.Combine(dir, "cert.pfx");
        }

        // Checks the CMS signature over the signed byte ranges of the file (and its digest algorithm, when given) and
        // gives the file as text.
        public static string CheckSignature(string pdf, string digestOid = null)
        {
            byte[] signed = File.ReadAllBytes(pdf);
            // ISO-8859-1 maps each byte to one char, so character offsets in text equal byte
            // offsets in signed.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(signed);
            // range holds the first /ByteRange's four numbers: the start and length of the part
            // before the signature, then the start and length of the part after it.
            int[] range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)").Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            // The gap between the two ranges is the hex /Contents string, with its angle brackets,
            // spaces and trailing zero padding stripped. The first range is taken to start at byte
            // 0, so range[1] is where the gap begins.
            string hex = text.Substring(range[1], range[2] - range[1]).Trim('<', '>', ' ').TrimEnd('0');
            // The content is both signed ranges joined together, and true marks the CMS as
            // detached, so it is checked against these bytes.
            var cms = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(signed.Take(range[1]).Concat(signed.Skip(range[2]).Take(range[3])).ToArray()), true);
            // An odd digit count gets one 0 appended before the pairs are parsed; for example,
            // 3082A becomes the bytes 30 82 A0.
            cms.Decode(Enumerable.Range(0, (hex.Length + 1) / 2).Select(i => Convert.ToByte((hex + "0").Substring(2 * i, 2), 16)).ToArray());
            // Passing true verifies only the signature and not the certificate chain, since the
            // test certificate is self-signed.
            cms.CheckSignature(true);
            // The digest algorithm is compared for the first signer only.
            if (digestOid != null)
                Assert.Equal(digestOid, cms.SignerInfos[0].DigestAlgorithm.Value);
            return text;
        }
    }
}
