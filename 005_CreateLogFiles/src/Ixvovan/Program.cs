/*
 * Reads an XML request file named by the first argument, copies the attributes of its connect
 * element and its procedure element into static fields, and runs the procedure named there against
 * a SharePoint site through the client object model. The result goes to the XML response file
 * named by the second argument, under an IxvoVan root whose outcode attribute is 0 on success and
 * 1 on failure. getapplist, getappdescription, UploadDocument and UploadListItem each open their
 * own ClientContext through GetContext. That method reads the connection fields, so Main must fill
 * them before any of these runs. UploadDocument repeats a failed attempt after a wait;
 * UploadListItem and the list readers try once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Security;
using System.Xml;
using System.Reflection;
using CreateLogFiles;
using Microsoft.SharePoint.Client;

namespace Ixvovan
{
	partial class Program
	{
		/// <summary>
		/// Set from args[0] and args[1] in Main; outfile is deleted at start and later rewritten
		/// either by a procedure's success writer or by an error writer.
		/// </summary>
		static String infile;
		static String outfile;
		// sharepoint connection information
		static String server;
		/// <summary>
		/// Only used in Main to append the site path to server when server does not already end
		/// with it.
		/// </summary>
		static String site;
		/// <summary>
		/// GetContext compares this with the exact string "true", so "True" or "1" fall through to
		/// the credentialstype branches.
		/// </summary>
		static String isOAuth2;
		/// <summary>
		/// GetContext recognises "SharePoint Online", "RegularAccount" and "WindowsLogonUser"; any
		/// other value leaves the context's credentials unset.
		/// </summary>
		static String credentialstype;
		static String user;
		static String password;
		static String domain;
		/// <summary>
		/// Optional; stays null when the token attribute is absent, and is sent as a bearer token
		/// only when isOAuth2 is "true".
		/// </summary>
		static String token;
		/// <summary>
		/// Seconds, default 60; GetContext multiplies by 1000 because RequestTimeout takes
		/// milliseconds, so 60 becomes 60000.
		/// </summary>
		static int timeout;
		/// <summary>
		/// Total attempts for UploadDocument, default 2: the first failure makes retrycounter 1,
		/// and 1 &lt; 2 allows one more try; the second failure makes it 2 and stops. A value of 0
		/// or 1 gives a single attempt.
		/// </summary>
		static int retries;
		/// <summary>
		/// Wait between UploadDocument attempts in seconds, default 20, passed to Thread.Sleep as
		/// 20000 ms.
		/// </summary>
		static int retrysec;

		// procedure
		static String procedure_name;

		// procedure parameters
		static String procedure_param1;
		/// <summary>
		/// In the upload procedures param1 is the list title, param2 the destination folder, param3
		/// the destination file name and param4 the local source file path; each stays null when
		/// its attribute is missing.
		/// </summary>
		static String procedure_param2;
		static String procedure_param3;
		static String procedure_param4;
		static String procedure_param5;
		static String procedure_param6;
		static String procedure_param7;
		static String procedure_param8;
		static String procedure_param9;
		/// <summary>
		/// Only the exact value "false" makes UploadDocument check for an existing file; anything
		/// else, including null, uploads with Overwrite set.
		/// </summary>
		static String FileExistOverWrite;
		/// <summary>
		/// Read only when FileExistOverWrite is "false": "0" skips, "1" fails, "2" to "5" add a
		/// numbered suffix, and any other value stops checking and overwrites.
		/// </summary>
		static String FileExistOverWriteAction;
		/// <summary>
		/// "CurrentWindowsUser" sets the uploaded item's Editor from the process's Windows account;
		/// any other non-empty value is looked up as an email address; null or empty leaves Editor
		/// unchanged.
		/// </summary>
		static String Editor;
		/// <summary>
		/// Writes an error-style response: it deletes the file, then writes &lt;IxvoVan
		/// outcode="n"&gt;&lt;errorinfo&gt;text&lt;/errorinfo&gt; plus one element per row of
		/// additionalNodes, with column 0 as the element name and column 1 as its text. For
		/// example, the row {"a","b"} adds &lt;a&gt;b&lt;/a&gt;. No XML declaration is written
		/// because WriteStartDocument is not called. If the delete or the writer creation throws,
		/// it only prints to the console and leaves no response file.
		/// </summary>
		private static void WriteOutXml(int nCode, String outxml, String errorText, String[,] additionalNodes = null)
		{
			try
			{
				System.IO.File.Delete(outxml);
			}
			catch (Exception e)
			{
				Console.WriteLine("");
				Console.WriteLine("File delete error: {0}", e.ToString());
				return;
			}

			XmlTextWriter xtw = null;

			try
			{
				// A null encoding makes XmlTextWriter write UTF-8; the constructor creates the
				// file or truncates an existing one.
				xtw = new XmlTextWriter(outxml, null);
			}
			catch (Exception e)
			{
				Console.WriteLine("");
				Console.WriteLine("Cannot create outxml " + outxml, e.ToString());
				return;
			}

			xtw.WriteStartElement("IxvoVan");
			xtw.WriteAttributeString("outcode", nCode.ToString());
			xtw.WriteElementString("errorinfo", errorText);
			if (additionalNodes != null)
			{
				for (int i = 0; i < additionalNodes.GetLength(0); i++)
				{
					xtw.WriteElementString(additionalNodes[i, 0], additionalNodes[i, 1]);
				}
			}

			xtw.WriteEndElement();
			xtw.Flush();
			xtw.Close();
		}

		static void WriteHelp()
		{
			Assembly a = Assembly.Load(Assembly.GetExecutingAssembly().FullName);
			object[] atts = a.GetCustomAttributes(true);

			foreach (Attribute att in atts)
			{
				if (att is AssemblyTitleAttribute)
				{
					Console.WriteLine("Assembly Title: \t" + (att as AssemblyTitleAttribute).Title);
				}

				if (att is AssemblyDescriptionAttribute)
				{
					Console.WriteLine("Assembly Description: \t" + (att as AssemblyDescriptionAttribute).Description);
				}

				if (att is AssemblyCopyrightAttribute)
				{
					Console.WriteLine("Assembly Copyright: \t" + (att as AssemblyCopyrightAttribute).Copyright);
				}
			}

			// The null-conditional operator prints an empty value instead of throwing when the
			// assembly has no version.
			Console.WriteLine("Assembly Version: \t" + Assembly.GetExecutingAssembly().GetName().Version?.ToString());

			Console.WriteLine("");
			Console.WriteLine("usage:");
			Console.WriteLine("Teldevex [query.xml] [response.xml]");
		}

		/// <summary>
		/// Parses the request, fills the static fields and dispatches on procedure_name. Any
		/// exception thrown here, or any that a procedure lets escape, is caught at the bottom and
		/// written as an outcode 1 response.
		/// </summary>
		static void Main(string[] args)
		{
			// With fewer than two arguments there is no output path, so only help is printed and
			// no response file is produced.
			if ((args == null) || args.GetLength(0) < 2)
			{
				WriteHelp();
				return;
			}

			infile = args[0];
			outfile = args[1];

			Console.WriteLine("input  file: \t" + infile);
			Console.WriteLine("output file: \t" + outfile);

			try
			{
				// File.Delete does not throw for a missing file, so only a real failure, such as a
				// locked file or a bad path, ends the run here, with a console message and no
				// response file.
				System.IO.File.Delete(outfile);
			}
			catch (Exception e)
			{
				Console.WriteLine("");
				Console.WriteLine("File delete error: {0}", e.ToString());
				return;
			}

			XmlTextReader xtr = null;
			XmlDocument xmld = null;

			try
			{
				xtr = new XmlTextReader(infile);
				// Ignoring whitespace keeps formatting nodes out of the document; a null
				// XmlResolver stops the reader from fetching external DTDs or entities.
				xtr.WhitespaceHandling = WhitespaceHandling.None;
				xtr.XmlResolver = null;

				// load XML data from input
				xmld = new XmlDocument();
				xmld.Load(xtr);
				Console.WriteLine("Teldevex loaded with XML data successfully ...");

				// get connection attributes
				XmlNode connectnode = xmld.SelectSingleNode("//connect");
				XmlNode procedurenode = xmld.SelectSingleNode("//procedure");

				if (connectnode == null)
				{
					// The second argument only fills ParamName; the message and the whole
					// exception text reach the response through the catch at the end of Main.
					throw new ArgumentException("Node connect cannot be null", "original");
				}

				if (procedurenode == null)
				{
					throw new ArgumentException("Node procedure cannot be null", "original");
				}

				XmlAttribute attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("server");
				if (attr == null)
				{
					throw new ArgumentException("Parameter connect/server cannot be null", "original");
				}

				server = attr.Value;

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("site");
				if (attr == null)
				{
					throw new ArgumentException("Parameter connect/site cannot be null", "original");
				}
				site = attr.Value;
				if (!server.EndsWith(site))
				{
					if (server.EndsWith("/"))
					{
						server = server.Substring(0, server.Length - 1);
					}
					if (!site.StartsWith("/"))
					{
						site = "/" + site;
					}
					server += site;
				}

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("OAuth2");
				if (attr == null)
				{
					throw new ArgumentException("Parameter connect/OAuth2 cannot be null", "original");
				}
				// Required even when bearer-token authentication is not used.
				isOAuth2 = attr.Value;

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("credentialstype");
				if (attr == null)
				{
					throw new ArgumentException("Parameter connect/credentialstype cannot be null", "original");
				}
				credentialstype = attr.Value;

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("user");
				if (attr == null)
				{
					throw new ArgumentException("Parameter connect/user cannot be null", "original");
				}

				user = attr.Value;

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("password");
				if (attr == null)
				{
					throw new ArgumentException("Parameter connect/password cannot be null", "original");
				}

				password = attr.Value;

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("domain");
				if (attr == null)
				{
					throw new ArgumentException("Parameter connect/domain cannot be null", "original");
				}

				// Required for every credential type, although GetContext passes it only to the
				// RegularAccount NetworkCredential.
				domain = attr.Value;

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("token");
				if (attr != null)
				{
					token = attr.Value;
				}

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("timeout");
				if (attr == null)
				{
					timeout = 60;
				}
				else
				{
					// Convert.ToInt32 throws FormatException for non-numeric or empty text, which
					// ends the run with outcode 1.
					timeout = Convert.ToInt32(attr.Value);
				}

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("retries");
				if (attr == null)
				{
					retries = 2;
				}
				else
				{
					retries = Convert.ToInt32(attr.Value);
				}

				attr = (XmlAttribute)connectnode.Attributes.GetNamedItem("retrysec");
				if (attr == null)
				{
					retrysec = 20;
				}
				else
				{
					retrysec = Convert.ToInt32(attr.Value);
				}

				/* procedure attributes */
				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("name");
				if (attr == null)
				{
					throw new ArgumentException("Parameter procedure/name cannot be null", "original");
				}

				procedure_name = attr.Value;

				// Optional attributes leave their fields null, so procedures must tolerate null
				// parameters, as UploadDocument does with param2.
				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param1");
				if (attr != null)
					procedure_param1 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param2");
				if (attr != null)
					procedure_param2 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param3");
				if (attr != null)
					procedure_param3 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param4");
				if (attr != null)
					procedure_param4 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param5");
				if (attr != null)
					procedure_param5 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param6");
				if (attr != null)
					procedure_param6 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param7");
				if (attr != null)
					procedure_param7 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param8");
				if (attr != null)
					procedure_param8 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("param9");
				if (attr != null)
					procedure_param9 = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("Editor");
				if (attr != null)
					Editor = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("FileExistOverWrite");
				if (attr != null) FileExistOverWrite = attr.Value;

				attr = (XmlAttribute)procedurenode.Attributes.GetNamedItem("FileExistOverWriteAction");
				if (attr != null) FileExistOverWriteAction = attr.Value;

				Console.WriteLine("Executing procedure: " + procedure_name);

				// Procedure names are compared case-sensitively, so "UploadDocument" would not
				// match "uploaddocument".
				if (procedure_name == "getapplist")
				{
					getapplist();
				}
				else if (procedure_name == "getappdescription")
				{
					getappdescription();
				}
				else if (procedure_name == "createfolder")
				{
					createfolder();
				}
				else if (procedure_name == "uploaddocument")
				{
					// The upload procedures receive the whole document because they read the
					// fieldset and additionalfiles elements themselves.
					UploadDocument(xmld);
				}
				else if (procedure_name == "uploadlistItem")
				{
					// Only this exact mixed-case spelling, with a capital I, selects
					// UploadListItem.
					UploadListItem(xmld);
				}
				else
				{
					throw new ArgumentException("Parameter procedure/name is not valid (" + procedure_name + ")", "original");
				}

			}
			catch (Exception e)
			{
				// Reports request-parsing errors and unknown procedure names; the procedures catch
				// their own errors and write their own responses.
				WriteOutXml(1, outfile, e.ToString());

				Console.WriteLine("");
				Console.WriteLine("error: \r\n{0}", e.ToString());
			}
		}

		/// <summary>
		/// Builds a context that always uses SharePointOnlineCredentials, whatever the credential
		/// settings, and hands it back through the ref parameter. It then loads the web Title in
		/// one round trip to prove the connection; any failure propagates to the caller as an
		/// exception.
		/// </summary>
		private static bool GetContextUserPwd(ref ClientContext ctx)
		{
			ctx = new ClientContext(server);
			var secPassword = new SecureString();
			foreach (Char c in password.ToCharArray())
				secPassword.AppendChar(c);

			ctx.Credentials = new SharePointOnlineCredentials(user, secPassword);
			ctx.RequestTimeout = timeout * 1000;

			Web web = ctx.Web;
			ctx.Load(web, w => w.Title);
			ctx.ExecuteQuery();
			Console.WriteLine("Connected to SharePoint site: " + web.Title);

			return false;
		}

		/// <summary>
		/// Creates the context for server and picks one authentication mode. Loading the web Title
		/// with ExecuteQuery then checks the connection. On success it returns the context and
		/// leaves errorString empty. On failure it returns null with a message in errorString, so
		/// callers test for null and throw.
		/// </summary>
		private static ClientContext GetContext(out string errorString)
		{
			errorString = "";
			// Constructed outside the try, so an exception from the constructor reaches the caller
			// instead of becoming errorString.
			ClientContext ctx = new ClientContext(server);
			try
			{
				if (isOAuth2 == "true")
				{
					// The token is captured in a local, and the handler adds the Authorization
					// header to every request this context sends, including the Title check below.
					string accessToken = token;
					ctx.AuthenticationMode = ClientAuthenticationMode.Default;
					// Turns off the context's own form-digest handling, so the bearer header is
					// the only authentication the context adds.
					ctx.FormDigestHandlingEnabled = false;
					ctx.ExecutingWebRequest += delegate (object sender, WebRequestEventArgs e)
					{
						e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
					};
				}
				else if (credentialstype == "SharePoint Online")
				{
					// SharePointOnlineCredentials needs a SecureString, so the plain password is
					// copied into one character by character.
					var secPassword = new SecureString();
					foreach (Char c in password.ToCharArray())
						secPassword.AppendChar(c);

					ctx.Credentials = new SharePointOnlineCredentials(user, secPassword);
				}
				else if (credentialstype == "RegularAccount")
				{
					NetworkCredential credentials = new NetworkCredential(user, password, domain);
					ctx.Credentials = credentials;
				}
				else if (credentialstype == "WindowsLogonUser")
				{
					ctx.Credentials = System.Net.CredentialCache.DefaultCredentials;
				}

				// Seconds from the request are converted to the milliseconds RequestTimeout
				// expects.
				ctx.RequestTimeout = timeout * 1000;


				Web web = ctx.Web;
				ctx.Load(web, w => w.Title);
				// This first round trip is where wrong credentials or an unreachable server show
				// up; the catches below turn the exception type into a readable message, and the
				// last catch takes any other exception's Message.
				ctx.ExecuteQuery();
				Console.WriteLine("Connected to SharePoint site: " + web.Title);
			}
			catch (WebException)
			{
				errorString = "Failed to connect to SharePoint site. Check your network and site URL. (" + server + ")";
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				errorString = "Access denied. Please check your username and password.";
				return null;
			}
			catch (ArgumentException argEx)
			{
				errorString = "Invalid argument: " + argEx.Message;
				return null;
			}
			catch (Exception ex)
			{
				errorString = ex.Message;
				return null;
			}

			return ctx;
		}

		/// <summary>
		/// Lists the site's lists that are not hidden. For each one it writes a sharepoint_list
		/// element with title, description, folder-creation flag, item count, image URL, id, base
		/// type and root folder URL, and echoes the same to the console. Errors become an outcode 1
		/// response.
		/// </summary>
		private static bool getapplist()
		{
			XmlTextWriter xtw = null;

			try
			{
				string errorString;
				ClientContext clientContext = GetContext(out errorString);

				if (clientContext == null)
				{
					throw new ArgumentException("Error connecting to SharePoint: " + errorString, "original");
				}

				Web web = clientContext.Web;
				Console.WriteLine(web.Title);
				// Loading the Lists collection brings the default list properties read below; the
				// loop itself then needs no further query for them.
				clientContext.Load(web.Lists);
				clientContext.ExecuteQuery();

				// create xml document
				// create outfile
				xtw = new XmlTextWriter(outfile, null);
				xtw.WriteStartDocument();
				xtw.WriteStartElement("IxvoVan");
				xtw.WriteAttributeString("outcode", "0");
				xtw.WriteAttributeString("procedure", "getapplist");
				xtw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

				foreach (List oList in clientContext.Web.Lists)
				{
					if (oList.Hidden == false)
					{
						Console.WriteLine("List Title: {0}", oList.Title);
						Console.WriteLine("|" + oList.Title + "| - " + oList.BaseType.ToString() + " - " + oList.Id.ToString());
						var sName = oList.Description;
						// Shortens the description only for the console: a 30-character
						// description prints as its first 25 characters plus "..."; the XML gets
						// the full text.
						if (sName.Length > 25) sName = sName.Substring(0, 25) + "...";
						Console.WriteLine(oList.Title + ":\t" + sName);
						Console.WriteLine("\tEnableFolderCreation:\t" + oList.EnableFolderCreation.ToString());
						Console.WriteLine("\tItemCount:\t" + oList.ItemCount.ToString());
						Console.WriteLine("\tImageUrl:\t" + oList.ImageUrl);
						Console.WriteLine("\tID:\t\t" + oList.Id.ToString());
						Console.WriteLine("\tBaseType:\t\t" + oList.BaseType.ToString());

						xtw.WriteStartElement("sharepoint_list");
						xtw.WriteAttributeString("Title", oList.Title);
						xtw.WriteAttributeString("Description", oList.Description);
						xtw.WriteAttributeString("EnableFolderCreation", oList.EnableFolderCreation.ToString());
						xtw.WriteAttributeString("ItemCount", oList.ItemCount.ToString());
						xtw.WriteAttributeString("ImageUrl", oList.ImageUrl);
						xtw.WriteAttributeString("ID", oList.Id.ToString());
						xtw.WriteAttributeString("BaseType", oList.BaseType.ToString());

						// RootFolder is not part of the loaded list properties, so each visible
						// list costs one more round trip here.
						clientContext.Load(oList.RootFolder);
						clientContext.ExecuteQuery();
						// list the root url
						Console.WriteLine("\tRootFolder:\t\t" + oList.RootFolder.ServerRelativeUrl);
						xtw.WriteAttributeString("RootFolder", oList.RootFolder.ServerRelativeUrl);

						xtw.WriteEndElement();
					}
				}
				// This path never writes an end element or end document, and it relies on Close to
				// finish the open IxvoVan element.
				xtw.Close();

			}
			catch (Exception e)
			{
				// The partial writer is closed to release the file, so that WriteOutXml can delete
				// it and write the error response in its place.
				if (xtw != null)
				{
					xtw.Close();
				}

				WriteOutXml(1, outfile, e.ToString());

				Console.WriteLine("");
				Console.BackgroundColor = ConsoleColor.Blue;
				Console.ForegroundColor = ConsoleColor.White;
				Console.WriteLine("error: \r\n{0}", e.ToString());
				Console.ResetColor();
			}

			return false;
		}


		/// <summary>
		/// Describes the fields of the list named by param1. It writes one appfield element per
		/// writable field, plus any field of type ContentTypeId. The field whose internal name is
		/// ContentType also gets a nested ContentTypes element listing the list's content types. It
		/// returns true only after the response is fully written.
		/// </summary>
		private static bool getappdescription()
		{
			XmlTextWriter xtw = null;

			try
			{
				string errorString;
				ClientContext clientContext = GetContext(out errorString);

				if (clientContext == null)
				{
					throw new ArgumentException("Error connecting to SharePoint: " + errorString, "original");
				}
				Web web = clientContext.Web;
				Console.WriteLine(web.Title);

				// create outfile
				xtw = new XmlTextWriter(outfile, null);
				xtw.WriteStartDocument();
				xtw.WriteStartElement("IxvoVan");
				xtw.WriteAttributeString("outcode", "0");
				xtw.WriteAttributeString("procedure", "getappdescription");
				xtw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

				clientContext.Load(web.Lists);
				clientContext.ExecuteQuery();
				List oList = GetSharePointList(web, clientContext, procedure_param1);
				// A null result from GetSharePointList is reported as a missing list with outcode
				// 1.
				if (oList == null)
				{
					throw new ArgumentException("The list '" + procedure_param1 + "' was not found.", "original");
				}
				clientContext.Load(oList);
				clientContext.ExecuteQuery();
				FieldCollection fC = oList.Fields;
				clientContext.Load(fC);
				clientContext.ExecuteQuery();

				foreach (Field fld in fC)
				{
					var IsReadOnly = string.Empty;
					var DisplayName = string.Empty;
					var StaticName = string.Empty;
					var Name = string.Empty;
					var type = string.Empty;
					var typerow = string.Empty;
					var EnforceUniqueValues = string.Empty;
					var IDname = string.Empty;
					if (fld.ReadOnlyField == true)
						IsReadOnly = "true";
					else
						IsReadOnly = "false";
					type = fld.TypeAsString;
					// Read-only fields are skipped except those of type ContentTypeId. For
					// example, a read-only Text field is left out, while a writable Choice field
					// and a read-only ContentTypeId field are both written.
					if (IsReadOnly != "true" || type == "ContentTypeId")
					{
						Name = fld.InternalName;
						DisplayName = fld.Title;
						StaticName = fld.StaticName;
						typerow = "false";
						var required = fld.Required;
						if (type == "Choice")
						{
							typerow = "true";
						}

						if (fld.EnforceUniqueValues == true)
							EnforceUniqueValues = "true";
						else
							EnforceUniqueValues = "false";

						IDname = fld.Id.ToString();
						xtw.WriteStartElement("appfield");
						xtw.WriteAttributeString("DisplayName", DisplayName);
						xtw.WriteAttributeString("StaticName", StaticName);
						xtw.WriteAttributeString("Name", Name);
						xtw.WriteAttributeString("type", type);
						xtw.WriteAttributeString("EnforceUniqueValues", EnforceUniqueValues);
						xtw.WriteAttributeString("ID", IDname);
						// Matches on the internal name, so only the field whose InternalName is
						// exactly "ContentType" gets the nested ContentTypes element.
						if (Name == "ContentType")
						{
							xtw.WriteStartElement("ContentTypes");

							// collection of content types
							ContentTypeCollection contentTypes = oList.ContentTypes;
							// The list's content types are loaded only when that field is reached,
							// which costs one more round trip.
							clientContext.Load(contentTypes);
							clientContext.ExecuteQuery();
							foreach (ContentType contentType in contentTypes)
							{
								xtw.WriteStartElement("ContentType");
								xtw.WriteAttributeString("Name", contentType.Name);
								xtw.WriteAttributeString("ID", contentType.Id.ToString());
								xtw.WriteEndElement();
							}
							xtw.WriteEndElement();
						}
						xtw.WriteEndElement();
						Console.WriteLine("Name: " + Name);
						Console.WriteLine("\tDisplayName: " + DisplayName);
						Console.WriteLine("\tIsReadOnly: " + IsReadOnly);
						Console.WriteLine("\ttype: " + type);
						Console.WriteLine("\tEnforceUniqueValues: " + EnforceUniqueValues);
						Console.WriteLine("\tID: " + IDname);
					}
				}

				// Closes the IxvoVan root; the nested ContentTypes elements were already closed
				// inside the loop.
				xtw.WriteEndElement();
				xtw.WriteEndDocument();

				xtw.Close();

				return true;  // all ok

			}
			catch (Exception e)
			{
				if (xtw != null)
				{
					xtw.Close();
				}

				WriteOutXml(1, outfile, e.ToString());

				Console.WriteLine("");
				Console.WriteLine("");
				Console.BackgroundColor = ConsoleColor.Blue;
				Console.ForegroundColor = ConsoleColor.White;
				Console.WriteLine("error: \r\n{0}", e.ToString());
				Console.ResetColor();
			}

			return false;
		}

		// Method to check if a file exists in a SharePoint document library
		public static bool fileExist(Web web, List list, string serverRelativeUrl)
		{
			// Loading a file that is not there makes ExecuteQuery throw; the empty catch turns
			// that, and any other failure, into false, so a network error also reads as "file does
			// not exist".
			var file = web.GetFileByServerRelativeUrl(serverRelativeUrl);
			var ctx = web.Context;
			bool exists = false;
			try
			{
				ctx.Load(file);
				ctx.ExecuteQuery();
				exists = file.Exists;
			}
			catch
			{

			}
			return exists;
		}

		/// <summary>
		/// Rejects a null or empty path, then creates each segment of the path under the list's
		/// root folder and returns the deepest folder.
		/// </summary>
		public static Folder CreateFolder(Web web, List list, string fullFolderPath)
		{
			if (string.IsNullOrEmpty(fullFolderPath))
			{
				throw new ArgumentNullException("fullFolderPath");
			}
			var newFolder = CreateFolderInternal(web, list.RootFolder, fullFolderPath);
			return newFolder;
		}

		private static Folder CreateFolderInternal(Web web, Folder parentFolder, string fullFolderPath)
		{
			// Empty segments are dropped, so "A//B/" becomes ["A","B"].
			var folderUrls = fullFolderPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			var folderUrl = folderUrls[0];
			// Creates the first segment under the parent and commits it before recursing, because
			// the child folder is added to the folder just created. For "A/B/C": add A, recurse
			// with "B/C", add B, recurse with "C", add C and return it. That is one round trip per
			// segment.
			var curFolder = parentFolder.Folders.Add(folderUrl);
			web.Context.Load(curFolder);
			web.Context.ExecuteQuery();

			if (folderUrls.Length > 1)
			{
				var folderName = string.Join("/", folderUrls, 1, folderUrls.Length - 1);
				var newFolder = CreateFolderInternal(web, curFolder, folderName);
				return newFolder;
			}
			else
			{
				return curFolder;
			}
		}

		/// <summary>
		/// Scans the request's field elements for one whose internalname is "ContentType" and takes
		/// its value as a content type name. It returns "" when there is none, the id string when
		/// the site root web has a content type with that name, or "**ERRORR**" with lasterror set
		/// when it does not. UploadDocument checks for that exact string.
		/// </summary>
		private static string GetContentTypeId(XmlNodeList fields, ClientContext clientContext)
		{
			LogFile Log = new LogFile("ixvovan.exe", "ixvovan", MethodBase.GetCurrentMethod().Name);

			String sContentTypeName = "";

			foreach (XmlNode field in fields)
			{
				// loop thru all fields
				String sNameAttr = "";
				String sInternalNameAttr = "";
				String sValueAttr = "";
				String sFieldTypeAttr = "";
				XmlAttribute attr;

				attr = (XmlAttribute)field.Attributes.GetNamedItem("name");
				if (attr != null)
				{
					sNameAttr = attr.Value;
				}

				attr = (XmlAttribute)field.Attributes.GetNamedItem("internalname");
				if (attr != null)
				{
					sInternalNameAttr = attr.Value;
				}

				attr = (XmlAttribute)field.Attributes.GetNamedItem("value");
				if (attr != null)
				{
					sValueAttr = attr.Value;
				}

				attr = (XmlAttribute)field.Attributes.GetNamedItem("FieldType");
				if (attr != null)
				{
					sFieldTypeAttr = attr.Value;
				}

				// only fields to be handled

				switch (sInternalNameAttr)
				{
					// files
					case "ContentType":
						// When several fields name ContentType, the last one wins.
						sContentTypeName = sValueAttr;
						break;
				}
			}
			if (sContentTypeName != "")
			{
				Log.WriteLog("\t\t Looking for a content type id: " + sContentTypeName);
				var contentTypes = clientContext.Site.RootWeb.ContentTypes;
				clientContext.Load(contentTypes);
				clientContext.ExecuteQuery();
				// Names are compared exactly and case-sensitively; if several content types share
				// the name, the first one in the collection is used.
				var contentType = contentTypes.FirstOrDefault(ct => ct.Name == sContentTypeName);
				if (contentType != null)
				{
					Log.WriteLog("\t\t Content type id: " + contentType.Id.ToString());
					return contentType.Id.ToString();
				}
				else
				{
					lasterror = "Error getting GetContentTypeId - Content type: " + sContentTypeName + " doesn't exist";
					Log.WriteLog("\t\t " + lasterror);
					return "**ERRORR**";
				}
			}

			return "";
		}

		/// <summary>
		/// Finds a site user by email and returns a user value that carries only the lookup id,
		/// which is enough to assign a person field.
		/// </summary>
		private static FieldUserValue GetUserByEmail(ClientContext context, string email)
		{
			User spUser = context.Web.SiteUsers.GetByEmail(email);
			context.Load(spUser);
			context.ExecuteQuery();
			var user = new FieldUserValue();
			user.LookupId = spUser.Id;
			return user;
		}

		private static FieldUserValue GetUserByLoginName(ClientContext context, string loginName)
		{
			// EnsureUser resolves the login name and adds the user to the site if needed before
			// its id is read.
			User spUser = context.Web.EnsureUser(loginName);
			context.Load(spUser);
			context.ExecuteQuery();
			var user = new FieldUserValue();
			user.LookupId = spUser.Id;
			return user;
		}

		/// <summary>
		/// Same resolution as GetUserByLoginName, but it also logs and prints the resolved user's
		/// email.
		/// </summary>
		private static FieldUserValue GetUserEmailFromSharePoint(ClientContext context, string loginName)
		{
			User spUser = context.Web.EnsureUser(loginName);
			context.Load(spUser);
			context.ExecuteQuery();
			LogFile Log = new LogFile("ixvovan.exe", "ixvovan", MethodBase.GetCurrentMethod().Name);
			Log.WriteLog("Resolved User Email " + spUser.Email + " For login name " + loginName);
			Console.WriteLine("Resolved User Email: " + spUser.Email);
			var user = new FieldUserValue();
			user.LookupId = spUser.Id;
			return user;
		}

		/// <summary>
		/// Uploads param4 to the list named by param1, under folder param2 and with the name
		/// param3. It then sets the item's fields, content type and Editor from the request and
		/// writes a response. Each pass of the loop reconnects and repeats all the steps. A failure
		/// is retried only while localresult is still true and attempts remain, and a success or a
		/// final failure ends the loop at the break.
		/// </summary>
		private static void UploadDocument(XmlDocument xmld)
		{
			// setup
			String list = procedure_param1;
			int retry = 0;
			// Set to false before throwing for errors that would not change on a retry (empty
			// name, existing file with action "1", unknown content type); the catch then reports
			// at once.
			bool localresult = true;
			int retrycounter = 0;
			String info = "";
			LogFile Log = new LogFile("ixvovan.exe", "ixvovan", MethodBase.GetCurrentMethod().Name);

			while (true)
			{

				Console.Write("Executing UploadDocument\n");

				// Becomes false only for the "document exists" failure, which adds stopOnError="0"
				// to the error response.
				bool stopOnError = true;
				String desturl = "";

				try
				{
					// A missing param2 means the root folder of the list.
					String destfolder = procedure_param2 ?? "";
					String destfilename = procedure_param3;
					String srcfile = procedure_param4;
					String filetype = procedure_param5; // future use

					// establish connection 
					string errorString;
					ClientContext context = GetContext(out errorString);

					if (context == null)
					{
						throw new ArgumentException("Error connecting to SharePoint: " + errorString, "original");
					}

					Web web = context.Web;
					context.Load(web.Lists);
					context.ExecuteQuery();
					List list1 = GetSharePointList(web, context, procedure_param1);
					if (list1 == null)
					{
						throw new ArgumentException("The list '" + procedure_param1 + "' was not found.", "original");
					}
					context.Load(list1);
					context.ExecuteQuery();
					FieldCollection fC = list1.Fields;
					context.Load(fC);
					context.ExecuteQuery();
					// RootFolder is loaded because its ServerRelativeUrl is the base of every
					// destination path built below.
					context.Load(list1.RootFolder);
					context.ExecuteQuery();

					Console.WriteLine("Reading and loading the list named :" + procedure_param1);

					// remove first and last /
					destfolder = destfolder.TrimStart(new Char[] { '/' });
					destfolder = destfolder.TrimEnd(new Char[] { '/' });

					if (destfolder != "")
					{
						// The folder is created on every attempt, and before the file name is
						// checked.
						CreateFolder(web, list1, destfolder);
					}

					string destpath = "";
					destpath = list1.RootFolder.ServerRelativeUrl;
					if (destfolder != "")
					{
						destpath = destpath + "/" + destfolder;
					}
					// For example, root "/sites/team/Docs", folder "A/B" and file "x.pdf" give
					// "/sites/team/Docs/A/B/x.pdf"; with an empty folder the file goes directly
					// under the root.
					destpath = destpath + "/" + destfilename;

					// Puts the scheme and host of the context URL in front of the server-relative
					// path to form the absolute URL reported in the response.
					desturl = new Uri(context.Url).GetLeftPart(UriPartial.Authority) + destpath;

					Log.WriteLog("\t\t destURL: " + desturl);

					// check file extension file

					if (String.IsNullOrEmpty(destfilename))
					{
						localresult = false;
						throw new ArgumentException("Empty file name", "original");
					}

					// overwrite

					bool fileExistsSkip = false;

					if (FileExistOverWrite == "false")
					{
						string postfix = "";
						int lastIndex = destfilename.LastIndexOf('.');
						string FileNameWithOutExt = destfilename;
						string FileExtension = "";
						int FileExistsCounter = 0;

						// lastIndex > 0 splits at the last dot: "report.v2.pdf" gives "report.v2"
						// and ".pdf", while ".env" has a dot at index 0 and is treated as having
						// no extension.
						if (lastIndex > 0)
						{
							FileNameWithOutExt = destfilename.Substring(0, lastIndex);
							FileExtension = destfilename.Substring(lastIndex);
						}
						// Checks the current candidate path and stops at the first one that does
						// not exist. The counter starts at 0, so for "x.pdf" action "2" tries
						// x_0.pdf, then x_1.pdf; "3" tries x_000.pdf, then x_001.pdf; "4" tries
						// x-0.pdf; "5" tries x-000.pdf. PadLeft only adds zeros, so counter 1000
						// gives "_1000".
						for (; ; )
						{
							if (fileExist(web, list1, destpath) == false)
								break;

							if (FileExistOverWriteAction == "0")
							{// if FileExistOverWriteAction==0) do nothing
								info = "File exists, do nothing";
								fileExistsSkip = true;
								break;
							}
							else if (FileExistOverWriteAction == "1")// fails
							{
								localresult = false;
								stopOnError = false;
								throw new ArgumentException("Document exists  -- destURL:" + destpath + ":server=" + server + ":RootFolder=" + list1.RootFolder.ServerRelativeUrl + ":destfolder="
														  + destfolder + ":destfilename=" + destfilename);
							}
							else if (FileExistOverWriteAction == "2") // adds "_1"
							{
								postfix = "_" + FileExistsCounter.ToString();
							}
							else if (FileExistOverWriteAction == "3") // adds "_001"
							{
								postfix = FileExistsCounter.ToString();
								postfix = "_" + postfix.PadLeft(3, '0');
							}
							else if (FileExistOverWriteAction == "4") // adds "-1"
							{
								postfix = "-" + FileExistsCounter.ToString();
							}
							else if (FileExistOverWriteAction == "5") // adds "-001"
							{
								postfix = FileExistsCounter.ToString();
								postfix = "-" + postfix.PadLeft(3, '0');
							}
							else
							{
								// An unrecognised action leaves destpath on the existing file,
								// which the upload below then replaces because Overwrite is true.
								break;
							}
							FileExistsCounter++;

							//--------------
							destpath = list1.RootFolder.ServerRelativeUrl;
							if (destfolder != "")
							{
								destpath = destpath + "/" + destfolder;
							}
							destpath = destpath + "/" + FileNameWithOutExt + postfix + FileExtension;
							desturl = new Uri(context.Url).GetLeftPart(UriPartial.Authority) + destpath;
						}
					}

					if (!fileExistsSkip)
					{
						// Files up to 4 MB (4194304 bytes) go up in one request; larger files go
						// in an upload session in 2 MB (2097152-byte) pieces.
						const int FILE_CHUNK_SIZE_IN_BYTES = 4 * 1024 * 1024;

						Microsoft.SharePoint.Client.File uploadedFile = null;
						int chunkSize = FILE_CHUNK_SIZE_IN_BYTES / 2; // 2MB
						// FileInfo.Length throws when srcfile does not exist; localresult is still
						// true then, so that failure is retried.
						long bytesTotalSize = new FileInfo(srcfile).Length;
						if (bytesTotalSize <= FILE_CHUNK_SIZE_IN_BYTES)
						{
							Log.WriteLog("\t\t uploadig file");
							MemoryStream stream = new MemoryStream(System.IO.File.ReadAllBytes(srcfile));

							Console.WriteLine("Storing the release note Data into File Create information object of SharePoint");
							FileCreationInformation fileCreationInformation = new FileCreationInformation();
							//Assign file contents
							fileCreationInformation.ContentStream = stream;
							//Overwrite file in case exist
							fileCreationInformation.Overwrite = true;
							//Assign where file needs to be uploaded in SharePoint File URl 
							fileCreationInformation.Url = destpath;

							//Adding the file in SharePoint File
							Console.WriteLine("Adding file to  SharePoint");
							// The server-relative Url, not the folder the Add is called on,
							// decides where the file lands. No ExecuteQuery follows: the queued
							// add and update go to the server with the next query, which comes
							// from GetContentTypeId, the Editor lookup or the final item update.
							uploadedFile = list1.RootFolder.Files.Add(fileCreationInformation);
							uploadedFile.Update();
							Log.WriteLog("\t\t uploaded ok");
						}
						else
						{
							Log.WriteLog("\t\t uploadig big file");
							var bufferSize = chunkSize; // 2MB
							var buffer = new byte[bufferSize];
							Guid uploadGuid = Guid.NewGuid();
							using (FileStream fs = (new FileStream(srcfile, FileMode.Open)))
							{
								int bytesRead = 0;
								long completedFileBytes = 0;
								long fileOffset = 0;
								// A 5 MB (5242880-byte) file reads 2097152 bytes and starts the
								// session, reads 2097152 more to reach 4194304 (less than the
								// total) and continues, then reads the last 1048576 bytes, which
								// equals the total and finishes the upload. Each step takes the
								// next offset from the server's reply.
								while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
								{
									completedFileBytes += bytesRead;
									if (uploadedFile == null) // start the upload session
									{
										using (MemoryStream emptyStream = new MemoryStream())
										{
											FileCreationInformation info1 = new FileCreationInformation
											{
												Url = destpath,
												ContentStream = emptyStream,
												Overwrite = true
											};
											// The empty file is created and the first piece sent
											// in the same ExecuteQuery.
											uploadedFile = list1.RootFolder.Files.Add(info1);
											using (MemoryStream stream = new MemoryStream(buffer))
											{
												ClientResult<long> bytesUploaded = uploadedFile.StartUpload(uploadGuid, stream);
												context.ExecuteQuery();
												fileOffset = bytesUploaded.Value;
											}
										}
									}
									else if (completedFileBytes < bytesTotalSize) // continuing fragment upload
									{
										using (MemoryStream stream = new MemoryStream(buffer))
										{
											ClientResult<long> bytesUploaded = uploadedFile.ContinueUpload(uploadGuid, fileOffset,
																								  stream);
											context.ExecuteQuery();
											fileOffset = bytesUploaded.Value;
										}
									}
									else
									{
										// Only the bytesRead valid bytes of the last read are
										// copied, so the final piece carries no leftover data from
										// the earlier buffer.
										byte[] lastBuffer = new byte[bytesRead];
										Array.Copy(buffer, 0, lastBuffer, 0, bytesRead);
										using (MemoryStream stream = new MemoryStream(lastBuffer))
										{
											uploadedFile = uploadedFile.FinishUpload(uploadGuid, fileOffset, stream);
											context.Load(uploadedFile);
											context.ExecuteQuery();
										}
									}
								}
							}
							Log.WriteLog("\t\t uploaded ok");
						}

						// Field values are set on the list item behind the uploaded file and
						// committed together by item.Update at the end.
						ListItem item = uploadedFile.ListItemAllFields;

						XmlNodeList fields = xmld.SelectNodes("//IxvoVan/fieldset/field");
						var ctid = GetContentTypeId(fields, context);

						// The sentinel comes from GetContentTypeId, which has already put the
						// message in lasterror.
						if (ctid == "**ERRORR**")
						{
							localresult = false;
							throw new ArgumentException(lasterror);
						}

						if (Editor == "CurrentWindowsUser")
						{
							String loginName = Environment.UserDomainName + "\\" + Environment.UserName;
							FieldUserValue user = GetUserEmailFromSharePoint(context, loginName);
							item["Editor"] = user;
							Log.WriteLog("\t\t updating Editor: CurrentWindowsUser - " + user);
						}
						else if (!String.IsNullOrEmpty(Editor))
						{
							FieldUserValue user = GetUserByEmail(context, Editor);
							item["Editor"] = user;
							Log.WriteLog("\t\t updating Editor " + user);
						}

						Log.WriteLog("\t\t updating fields");

						int nFieldCount = fields.Count;

						// ContentType is skipped here because GetContentTypeId has already used
						// it. A ContentTypeId field replaces the id found by name. Any other field
						// is written by its internal name; the name attribute is only logged.
						// FieldType defaults to "Text", and only "DateTime" gets parsed.
						foreach (XmlNode field in fields)
						{
							String sNameAttr = "";
							String sInternalNameAttr = "";
							String sValueAttr = "";
							String sFieldTypeAttr = "Text";
							XmlAttribute attr;

							attr = (XmlAttribute)field.Attributes.GetNamedItem("name");
							if (attr != null)
							{
								sNameAttr = attr.Value;
							}

							attr = (XmlAttribute)field.Attributes.GetNamedItem("internalname");
							if (attr != null)
							{
								sInternalNameAttr = attr.Value;
							}

							attr = (XmlAttribute)field.Attributes.GetNamedItem("value");
							if (attr != null)
							{
								sValueAttr = attr.Value;
							}

							attr = (XmlAttribute)field.Attributes.GetNamedItem("FieldType");
							if (attr != null)
							{
								sFieldTypeAttr = attr.Value;
							}

							Log.WriteLog("\t\t Field: " + sNameAttr + " =  " + sValueAttr);

							// only fields to be handled

							switch (sInternalNameAttr)
							{
								// files
								case "ContentType":
									break;
								case "ContentTypeId":
									ctid = sValueAttr;
									break;
								default:
									if (sFieldTypeAttr == "DateTime")
									{
										// DateTime.Parse uses the current culture and throws on
										// unreadable text; that failure keeps localresult true, so
										// the whole upload is retried.
										DateTime dt = DateTime.Parse(sValueAttr);
										item[sInternalNameAttr] = dt;
									}
									else
									{
										item[sInternalNameAttr] = sValueAttr;
									}
									break;
							}
						}

						// Set after the loop so that an explicit ContentTypeId field value takes
						// precedence over the id looked up by name.
						if (ctid != "")
						{
							item["ContentTypeId"] = ctid;
						}

						item.Update();
						// The one round trip that commits the item fields, and for small files
						// also the pending file add.
						context.ExecuteQuery();

						Console.WriteLine("Adding file to SharePoint Completed Successfully...");
						Log.WriteLog("\t\t Adding file to SharePoint Completed Successfully...");
					}


					XmlTextWriter xtw = null;

					// The success response reports in retries the number of failed attempts before
					// success, in info "File exists, do nothing" when the upload was skipped, and
					// in desturl the path finally used.
					xtw = new XmlTextWriter(outfile, null);
					xtw.WriteStartDocument();
					xtw.WriteStartElement("IxvoVan");
					xtw.WriteAttributeString("outcode", "0");
					xtw.WriteAttributeString("retries", retry.ToString());
					xtw.WriteAttributeString("procedure", "uploaddocument");
					xtw.WriteAttributeString("info", info);

					xtw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
					xtw.WriteAttributeString("desturl", desturl);
					xtw.WriteEndElement();
					xtw.WriteEndDocument();
					xtw.Close();
				}
				catch (Exception e)
				{
					Log.WriteLog("\t\t Exception: " + e.ToString());
					// Errors with localresult still true are retried until retrycounter reaches
					// retries; the others go directly to the error response.
					if (localresult)
					{
						Console.Write("Exception: {0}\n", e.ToString());
						retry++;
						retrycounter++;


						if (retrycounter < retries)
						{
							Console.Write("Retry: {0},  Waiting {1} seconds\n", retrycounter, retrysec);
							System.Threading.Thread.Sleep(retrysec * 1000);
							// Logs whatever lasterror holds at this moment, which may come from an
							// earlier step or an earlier run of this method.
							Log.WriteLog("\t\t " + lasterror + " retrying");
							continue;
						}
					}

					XmlTextWriter xtw = null;

					// The writer truncates outfile, so any partial success response from this
					// attempt is replaced by the error response.
					xtw = new XmlTextWriter(outfile, null);
					xtw.WriteStartElement("IxvoVan");
					xtw.WriteAttributeString("outcode", "1");
					xtw.WriteAttributeString("desturl", desturl);
					xtw.WriteAttributeString("retries", retry.ToString());
					if (!stopOnError)
					{
						xtw.WriteAttributeString("stopOnError", "0");
					}
					xtw.WriteElementString("errorinfo", "UploadDocument - " + e.ToString());
					xtw.WriteEndElement();
					xtw.Close();

					Console.WriteLine("");
					Console.WriteLine("");
					Console.BackgroundColor = ConsoleColor.Blue;
					Console.ForegroundColor = ConsoleColor.White;
					// Argument {1} is the exception and {0} the list name, so the exception text
					// prints first and the list name on the next line.
					Console.WriteLine("error: {1}\r\n{0}", list, e.ToString());
					Console.ResetColor();
					// Left in the shared field, so later log lines can show the last upload error.
					lasterror = "Exception Uploading document, Error: " + e.ToString();
					Log.WriteLog("\t\t " + lasterror);
				}

				break;
			} // retry
		}

		/// <summary>
		/// Adds a new item to the list named by param1 and sets its fields from the request. It
		/// then attaches param4 under the name param3, or under the source file's own name,
		/// followed by any additionalfiles/adddoc files. The response gives the item id and a
		/// display-form URL. There is no retry; any exception gives an outcode 1 response.
		/// </summary>
		private static void UploadListItem(XmlDocument xmld)
		{
			String list = procedure_param1;
			String srcfile = procedure_param4;
			String destfilename = procedure_param3;
			// An empty or missing param3 falls back to the source file's own name for the attachment.
			if (String.IsNullOrEmpty(destfilename))
			{
				destfilename = Path.GetFileName(srcfile);
			}

			try
			{
				string errorString;
				ClientContext context = GetContext(out errorString);

				if (context == null)
				{
					throw new ArgumentException("Error connecting to SharePoint: " + errorString, "original");
				}
				Web web = context.Web;
				context.Load(web);
				context.ExecuteQuery();

				context.Load(web.Lists);
				context.ExecuteQuery();
				List list1 = GetSharePointList(web, context, procedure_param1);
				if (list1 == null)
				{
					throw new ArgumentException("The list '" + procedure_param1 + "' was not found.", "original");
				}

				context.Load(list1);
				context.ExecuteQuery();
				FieldCollection fC = list1.Fields;
				context.Load(fC);
				context.ExecuteQuery();

				XmlNodeList fields = xmld.SelectNodes("//IxvoVan/fieldset/field");

				// Default creation information adds the item at the root of the list.
				ListItem item = list1.AddItem(new ListItemCreationInformation());

				// add the fields to the item
				int nFieldCount = 0;

				foreach (XmlNode field in fields)
				{
					String sNameAttr = "";
					String sInternalNameAttr = "";
					String sValueAttr = "";
					String sFieldTypeAttr = "Text";
					XmlAttribute attr;

					attr = (XmlAttribute)field.Attributes.GetNamedItem("name");
					if (attr != null)
					{
						sNameAttr = attr.Value;
					}

					attr = (XmlAttribute)field.Attributes.GetNamedItem("internalname");
					if (attr != null)
					{
						sInternalNameAttr = attr.Value;
					}

					attr = (XmlAttribute)field.Attributes.GetNamedItem("value");
					if (attr != null)
					{
						sValueAttr = attr.Value;
					}

					attr = (XmlAttribute)field.Attributes.GetNamedItem("FieldType");
					if (attr != null)
					{
						sFieldTypeAttr = attr.Value;
					}

					// only fields to be handled

					switch (sInternalNameAttr)
					{
						// files
						case "ContentType":
							// ContentType and ContentTypeId fields are ignored here, so the new
							// item keeps the list's default content type.
							break;
						case "ContentTypeId":
							break;
						default:
							if (sFieldTypeAttr == "DateTime")
							{
								DateTime dt = DateTime.Parse(sValueAttr);
								item[sInternalNameAttr] = dt;
							}
							else
							{
								item[sInternalNameAttr] = sValueAttr;
							}

							nFieldCount = nFieldCount + 1;
							break;
					}
				}

				// The item is saved with its field values first, so it exists on the server before
				// attachments are added to it. If a later attachment fails, the saved item stays
				// in the list while the response reports outcode 1.
				item.Update();
				context.ExecuteQuery();

				// upload file
				MemoryStream stream = new MemoryStream(System.IO.File.ReadAllBytes(srcfile));
				AttachmentCreationInformation attCI = new AttachmentCreationInformation();
				attCI.ContentStream = stream;
				attCI.FileName = destfilename;
				// Each attachment costs one round trip; the whole source file is read into memory
				// first.
				Attachment att = item.AttachmentFiles.Add(attCI);
				context.Load(att);
				context.ExecuteQuery();

				// additional documents
				XmlNodeList additionalfiles = xmld.SelectNodes("//IxvoVan/additionalfiles/adddoc");

				if (additionalfiles.Count > 0) // add additional documents to this item
				{
					String sNameAttr = "";
					String sFileAttr = "";

					foreach (XmlNode adddoc in additionalfiles)
					{
						sNameAttr = "";
						sFileAttr = "";

						XmlAttribute attr;

						attr = (XmlAttribute)adddoc.Attributes.GetNamedItem("name");
						if (attr != null)
						{
							sNameAttr = attr.Value;
						}

						attr = (XmlAttribute)adddoc.Attributes.GetNamedItem("file");
						if (attr != null)
						{
							sFileAttr = attr.Value;
						}

						if (sNameAttr == "")
						{
							// With no name attribute, the attachment takes the file name of its
							// path, so "C:\in\a.pdf" is attached as "a.pdf".
							sNameAttr = Path.GetFileName(sFileAttr);
						}

						MemoryStream stream2 = new MemoryStream(System.IO.File.ReadAllBytes(sFileAttr));

						AttachmentCreationInformation attCI1 = new AttachmentCreationInformation();
						attCI1.ContentStream = stream2;
						attCI1.FileName = sNameAttr;

						Attachment att1 = item.AttachmentFiles.Add(attCI1);
						context.Load(att1);
						context.ExecuteQuery();
					}
				}

				////////////////////////////////////////////////////////////
				// determine URL of document

				String rooturl = new Uri(context.Url).GetLeftPart(UriPartial.Authority);
				context.Load(list1.RootFolder);
				context.ExecuteQuery();
				// For example, a root folder of "/sites/team/Lists/Tasks" and item id 7 give the
				// scheme and host, then "/sites/team/Lists/Tasks/DispForm.aspx?ID=7"; TrimStart
				// keeps the slash after the host single.
				string documentUrl = rooturl + "/" + list1.RootFolder.ServerRelativeUrl.TrimStart('/') + "/DispForm.aspx?ID=" + item.Id.ToString();

				XmlTextWriter xtw = null;

				xtw = new XmlTextWriter(outfile, null);
				xtw.WriteStartDocument();
				xtw.WriteStartElement("IxvoVan");
				xtw.WriteAttributeString("outcode", "0");
				xtw.WriteAttributeString("procedure", "UploadListItem");

				xtw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
				xtw.WriteAttributeString("ID", item.Id.ToString());
				xtw.WriteAttributeString("desturl", documentUrl);
				xtw.WriteEndElement();
				xtw.WriteEndDocument();
				xtw.Close();

			}
			catch (Exception e)
			{
				// WriteOutXml deletes any partial response before writing this error.
				WriteOutXml(1, outfile, "UploadListItem - Error 3:" + e.ToString());
				Console.WriteLine("");
				Console.BackgroundColor = ConsoleColor.Blue;
				Console.ForegroundColor = ConsoleColor.White;
				Console.WriteLine("error: {1}\r\n{0}", list, e.ToString());
				Console.ResetColor();
			}
		}
		/// <summary>
		/// Shared message slot: GetContentTypeId fills it when a content type name is not found,
		/// and UploadDocument reads it for its exception and log text and overwrites it on a final
		/// failure.
		/// </summary>
		private static String lasterror = "";
	}
}
