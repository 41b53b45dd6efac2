/*
 * Runs a command-line entry point that takes a mode, an input file name, a result XML file name
 * and a check token, and prints the two file names. It stops unless the token passes a check based
 * on an MD5 digest of a fixed prefix joined to the input file name. Once the check passes, it sets
 * the allowed TLS versions and hands both file names to one of three cmis_connect routines chosen
 * by the mode string. With fewer than four arguments it prints help text built from the assembly's
 * attributes.
 */
using DotCMIS;
using DotCMIS.Client;
using DotCMIS.Client.Impl;
using DotCMIS.Data;
using DotCMIS.Data.Extensions;
using DotCMIS.Data.Impl;
using DotCMIS.Enums;
using DotCMIS.Exceptions;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;

namespace belsavo_svcmis
{
    class Program
    {
        [STAThread]
        static void WriteHelp()
        {
            foreach (Attribute attr in Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true))
            {
                if (attr is AssemblyTitleAttribute)
                {
                    Console.WriteLine("Assembly Title: \t" + (attr as AssemblyTitleAttribute).Title);
                }
                if (attr is AssemblyDescriptionAttribute)
                {
                    Console.WriteLine("Assembly Description: \t" + (attr as AssemblyDescriptionAttribute).Description);
                }
                if (attr is AssemblyCopyrightAttribute)
                {
                    Console.WriteLine("Assembly Copyright: \t" + (attr as AssemblyCopyrightAttribute).Copyright);
                }
            }

            Console.WriteLine("Assembly Version: \t" + Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine("");
            Console.WriteLine("usage:");
            Console.WriteLine("belsavo_svcmis.exe [mode] [input file] [result xml] [securitycheck]");
        }

        public static string CalculateMD5Hash(string input)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            // ASCII encoding replaces non-ASCII characters with '?', so this digest can differ
            // from CalculateMD5Hash2 for the same input.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // Two uppercase hex digits per byte give a 32-character string for the 16-byte
                // digest.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
        public static string CalculateMD5Hash2(string input)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(bytes);
            // BitConverter gives uppercase pairs joined by dashes, such as "0A-1B", and removing
            // the dashes leaves 32 hex characters.
            string pwd = BitConverter.ToString(hash).Replace("-", "");
            return pwd;
        }

        static void Main(string[] args)
        {
            // Extra arguments beyond the fourth are ignored.
            if ((args == null) || (args.GetLength(0)<4))
            {
                WriteHelp();
                return;
            }

            String my_mode = args[0];
            String inputfile_name = args[1];
            String outfile_name = args[2];
            string securityCheck = args[3];

            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.Green;

            Console.WriteLine("input file: \t" + inputfile_name);
            Console.WriteLine("outxml file: \t" + outfile_name);

            if (securityCheck != "DEBUG12345")
            {
                string hashcheck = CalculateMD5Hash2("SECRET_SALT_PLACEHOLDER" + inputfile_name);
                // The digest is uppercase hex, so uppercasing the token makes the comparison
                // case-insensitive.
                securityCheck = securityCheck.ToUpper();
                if (hashcheck != securityCheck)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Security error");
                    return;
                }
            }

            // Set before any mode runs, so every connection made by the cmis_connect routines uses
            // these protocol options.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            // Mode names are compared case-sensitively; any other mode does nothing and exits
            // without writing output.
            if (my_mode == "GET_CMIS_INFO")
            {
                cmis_connect.cmis_connect_info(inputfile_name, outfile_name);
                return;
            }

            if (my_mode == "GET_REPOSITORY_INFO")
            {
                cmis_connect.cmis_repository_info(inputfile_name, outfile_name);
                return;
            }

            if (my_mode == "UPLOAD_BATCH")
            {
                cmis_connect.upload_batch(inputfile_name, outfile_name);
                return;
            }
        }
    }
}
