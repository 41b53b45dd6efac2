using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint.Client;

namespace Ixvovan
{
	partial class Program
	{
		/// <summary>
		/// Returns the list of the web whose title is listTitle, or null. The caller has loaded
		/// web.Lists.
		/// </summary>
		private static List GetSharePointList(Web web, ClientContext clientContext, string listTitle)
		{
			return web.Lists.FirstOrDefault(l => l.Title == listTitle);
		}

		/// <summary>
		/// Creates the folder path in param2, level by level, under the root of the list named by
		/// param1, and answers with the folder's server-relative URL.
		/// </summary>
		private static bool createfolder()
		{
			try
			{
				string errorString;
				ClientContext clientContext = GetContext(out errorString);

				if (clientContext == null)
				{
					throw new ArgumentException("Error connecting to SharePoint: " + errorString, "original");
				}

				Web web = clientContext.Web;
				clientContext.Load(web.Lists);
				clientContext.ExecuteQuery();
				List oList = GetSharePointList(web, clientContext, procedure_param1);
				if (oList == null)
				{
					throw new ArgumentException("The list '" + procedure_param1 + "' was not found.", "original");
				}
				clientContext.Load(oList.RootFolder);
				clientContext.ExecuteQuery();

				Folder folder = CreateFolder(web, oList, procedure_param2);

				XmlTextWriter xtw = new XmlTextWriter(outfile, null);
				xtw.WriteStartDocument();
				xtw.WriteStartElement("IxvoVan");
				xtw.WriteAttributeString("outcode", "0");
				xtw.WriteAttributeString("procedure", "createfolder");
				xtw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
				xtw.WriteAttributeString("ServerRelativeUrl", folder.ServerRelativeUrl);
				xtw.WriteEndElement();
				xtw.WriteEndDocument();
				xtw.Close();

				return true;
			}
			catch (Exception e)
			{
				WriteOutXml(1, outfile, e.ToString());

				Console.WriteLine("");
				Console.WriteLine("error: \r\n{0}", e.ToString());
			}

			return false;
		}
	}
}
