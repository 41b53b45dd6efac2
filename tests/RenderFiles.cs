using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace Program.Tests
{
    // Inputs and outputs of the two VellaRex editions.
    static class RenderFiles
    {
        // The password file as the programs read it: Base64 of the password between 61 and 83 filler characters.
        public static string PasswordFile(string dir, string password)
        {
            string path = Path.Combine(dir, "pwd.txt");
            File.WriteAllText(path, Convert.ToBase64String(Encoding.UTF8.GetBytes(new string('a', 61) + password + new string('z', 83))));
            return path;
        }

        // The info files keep the XMP element prefixes undeclared, so they are read without namespaces.
        public static System.Xml.XmlDocument Info(string path)
        {
            var info = new System.Xml.XmlDocument();
            using (var reader = new System.Xml.XmlTextReader(path) { Namespaces = false })
                info.Load(reader);
            return info;
        }

        public static Size ImageSize(string dir, string name)
        {
            using (Image image = Image.FromFile(Path.Combine(dir, name)))
                return image.Size;
        }
    }
}
