using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Diagnostics;
using System.Xml;
using System.Text.RegularExpressions;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;
using System.Windows.Forms;
using System.DirectoryServices;
using IRWINCertificateUtility;

using System.Collections.Generic;
using Microsoft.Web.Administration;
using System.Linq;

namespace InstallUtility
{
	public class CustomActions
	{
		/// <summary>
		/// The key used in the web.config file for the database connection
		/// </summary>
		private const string DATABASE_CONNECTION_KEY = "IQSWebDBConnection";

		/// <summary>
		/// Looks at the current Web.config and gets the WebServiceAddress from it.  
		/// This is to set the default for that parameter during installs.
		/// </summary>
		[CustomAction]
		public static ActionResult GetWebServiceLocation(Session session)
		{
			// Both values are cleared first so SetCurrentWebSiteAndPool starts from empty whenever
			// no existing application matches.
			session["WEB_SITE"] = "";
			session["APP_POOL"] = "";

			// Get the web.config file location
			string configLocation = setWebConfigLocation(session["APPDIR"]);	

			// Load the XML Document
			XmlDocument configDoc = new XmlDocument();
			if( File.Exists(configLocation) )
			{
				// load the file
				configDoc.Load(configLocation);

				// Get the configuration Node
				// We get the next sibling instead of the first child because the first child is the
				// 'xml declaration' which is not a child node
				if( configDoc != null )
				{
					// The root element is taken to be the second top-level node, directly after
					// the XML declaration; a file without a declaration, or with a comment before
					// the root, makes this select the wrong node.
					XmlNode configNode = configDoc.FirstChild.NextSibling;	//first child

					// GetChildNode appends an empty appSettings element when it is missing; the
					// change stays in memory because this document is never saved.
					XmlNode appSettingsNode = GetChildNode(configDoc,configNode,"appSettings");

					// read the data
					session["WEBSERVICEADDRESS"] = getAppSettingValue(appSettingsNode,"IQSWSAddress");
					// The site and pool are looked up in both outcomes, so the dialog defaults are
					// filled whether or not the config exists.
					SetCurrentWebSiteAndPool(session["APPDIR"], session);
					// success - return that everything went ok
					return ActionResult.Success;
				}
			}
			else
			{
				// With no config file, the address is set empty so the dialog does not show a
				// stale value.
				session["WEBSERVICEADDRESS"] = "";
			}
			// After a missing config this returns NotExecutedOrSuspended rather than Failure, so a
			// fresh install can continue.
			SetCurrentWebSiteAndPool(session["APPDIR"], session);
			// return that the config wasn't found
			return ActionResult.NotExecutedOrSuspended;
		}

		/// <summary>
		/// Looks at the current Web.config and gets the database connection settings from it.  
		/// This is to set the default for those parameters during installs.
		/// </summary>
		[CustomAction]
		public static ActionResult GetExistingConnectionString(Session session)
		{
			session["WEB_SITE"] = "";
			session["APP_POOL"] = "";

			// Get the web.config file location
			string configLocation = setWebConfigLocation(session["APPDIR"]);

			// Load the XML Document
			XmlDocument configDoc = new XmlDocument();
			if( File.Exists(configLocation) )
			{
				// load the file
				configDoc.Load(configLocation);

				// Get the configuration Node
				// We get the next sibling instead of the first child because the first child is the
				// 'xml declaration' which is not a child node
				if( configDoc != null )
				{
					XmlNode configNode = configDoc.FirstChild.NextSibling;	//first child

					XmlNode connNode = GetChildNode(configDoc,configNode,"connectionStrings");

					// Create a connectionstring builder using the connection string retrieved from the node (if it exists)
					SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(getConnectionStringFromNode(connNode, DATABASE_CONNECTION_KEY));
					if (csb != null)
					{
						session["SQLSERVER"] = csb.DataSource;
						session["SQLDATABASE"] = csb.InitialCatalog;
						session["SQLUSERNAME"] = csb.UserID;
						// The stored password is copied into a session property so that it
						// reappears in the dialog.
						session["SQLPASSWORD"] = csb.Password;
					}
					else
					{
						//this should never happen, but we have to populate these to empty strings if there is no value from web.config
						session["SQLSERVER"] = "";
						session["SQLDATABASE"] = "";
						session["SQLUSERNAME"] = "";
						session["SQLPASSWORD"] = "";
					}

					// GetChildNode appends an appSettings element to the in-memory document when
					// one is missing.
					GetChildNode(configDoc,configNode,"appSettings");
					SetCurrentWebSiteAndPool(session["APPDIR"], session);
					// success - return that everything went ok
					return ActionResult.Success;
				}
			}
			else
			{
				session["SQLSERVER"] = "";
				session["SQLDATABASE"] = "";
				session["SQLUSERNAME"] = "";
				session["SQLPASSWORD"] = "";
			}
			SetCurrentWebSiteAndPool(session["APPDIR"], session);
			// return that the config wasn't found
			return ActionResult.NotExecutedOrSuspended;
		}

		/// <summary>
		/// Updates the Web.config file with the user inputs
		/// </summary>
		[CustomAction]
		public static ActionResult ConfigureAppWebConfig(Session session)
		{
			try	
			{
				string webServiceLocation = session["WEBSERVICEADDRESS"];
				string installLocation = session["APPDIR"];

                if(webServiceLocation != null){
                    webServiceLocation = webServiceLocation.Trim();
                }
				// A null address throws inside checkWebServiceAddress and the action returns
				// Failure.
				webServiceLocation = checkWebServiceAddress(webServiceLocation);

				installLocation = setWebConfigLocation(installLocation);

				ConfigureWSLocation(webServiceLocation, installLocation);

				//work to update to version 3
				ModifyConfigFileToV3(installLocation);
				ModifyConfigFileToV13(installLocation);
				// This needs the IQS_SITE session value set earlier by
				// SetCurrentWebSiteAndPoolIIS7.
				UpdateIISForHangfire(session);
			}
			catch(Exception)
			{
				// Every exception, including those from the config and server changes, is turned
				// into Failure with no message passed to the installer.
				return ActionResult.Failure;
			}
			return ActionResult.Success;
		}

		/// <summary>
		/// Updates the Web.config file with the user inputs
		/// </summary>
		[CustomAction]
		public static ActionResult ConfigureWebServiceWebConfig(Session session)
		{
			try	
			{
				// Get the values from the session
				string dbServer = session["SQLSERVER"];
				string dbName = session["SQLDATABASE"];
				string dbUser = session["SQLUSERNAME"];
				string dbPassword = session["SQLPASSWORD"];

				// Make sure the database connection is a valid connection before proceeding
				string dbConnString = createConnectionString(dbServer,dbName,dbUser,dbPassword);
				// isDatabaseValid throws on a failed connection, so this throw covers only a false
				// return.
				if (!isDatabaseValid(dbConnString))
				{
					// throw an error so that the process stops
					throw new InstallerException("Invalid database connection!");
				}

				// Get the address to the web.config file
				string installLocation = session["APPDIR"];
				installLocation = setWebConfigLocation(installLocation);

				// update the web.config file
				UpdateDatabaseConfig(installLocation, dbConnString);
			}
			catch (Exception)
			{
				return ActionResult.Failure;
			}
			return ActionResult.Success;
		}

		/// <summary>
		/// Verifies that the inputted database settings do connect to a database.
		/// </summary>
		/// <param name="session">An active Msi session passed to the function.</param>
		/// <returns>ActionResult.Success indicating verification or ActionResult.Failure on a fail.</returns>
		[CustomAction]
		public static ActionResult VerifyDatabase(Session session)
		{
			try
			{
				// initialize the invalid database flag
				session["INVALIDDATABASE"] = "0";

				// Get the values from the session
				string dbServer = session["SQLSERVER"];
				string dbName = session["SQLDATABASE"];
				string dbUser = session["SQLUSERNAME"];
				string dbPassword = session["SQLPASSWORD"];

				// Make sure the database connection is a valid connection before proceeding
				string dbConnString = createConnectionString(dbServer,dbName,dbUser,dbPassword);
				try
				{
					// Both the false return and the thrown error show the same message, because
					// isDatabaseValid reports failure by throwing.
					if (!isDatabaseValid(dbConnString))
					{
						// flag the database as not being valid
						session["INVALIDDATABASE"] = "1";

						// Popup a messagebox informing the user
						MessageBox.Show("The database connection is not valid. You must enter a valid connection before proceeding.");
					}
				}
				catch(Exception)
				{
					// flag the database as not being valid
					session["INVALIDDATABASE"] = "1";

					// Popup a messagebox informing the user
					MessageBox.Show("The database connection is not valid. You must enter a valid connection before proceeding.");
				}
				// The version lookup swallows its own errors, so an invalid connection still
				// reaches here and gives "0".
				string currentVersion = GetDatabaseVersion(dbConnString);

				session["IQSVERSION"] = currentVersion;
			}
			catch(System.Exception exc)
			{
				writeLog(exc.Message);
				// return that there was a failure
				return ActionResult.Failure;
			}
			return ActionResult.Success;
		}

		/// <summary>
		/// Verifies that the inputted web service address does connect to a Web Service.
		/// </summary>
		/// <param name="session">An active Msi session passed to the function.</param>
		/// <returns>ActionResult.Success indicating verification or ActionResult.Failure on a fail.</returns>
		[CustomAction]
		public static ActionResult VerifyWebService(Session session)
		{
			// Default to a valid web service
			session["INVALIDWEBSERVICE"] = "0";
			try
			{
				// Get the value from the session
				string webServiceLocation = session["WEBSERVICEADDRESS"];

				try
				{
                    // Trimming first keeps spaces the user pasted from ending up in the URL.
                    if(webServiceLocation != null){
                        webServiceLocation = webServiceLocation.Trim();
                    }
					webServiceLocation = checkWebServiceAddress(webServiceLocation);
					// attempt to access the url
					using (WebClient wc = new WebClient())
					{
						// Any response body counts as valid; only an exception from the request marks
						// the address invalid.
						wc.DownloadString(webServiceLocation);
					}
				}
				catch(System.Exception exc)
				{
					// flag that the web service is not valid
					session["INVALIDWEBSERVICE"] = "1";
					// log the exception message
					writeLog(exc.Message);

					// Popup a messagebox informing the user
					MessageBox.Show("The web service address is not valid. You must enter a valid address before proceeding.");
				}
			}
			catch(System.Exception exc)
			{
				writeLog(exc.Message);
				// return that there was a failure
				return ActionResult.Failure;
			}
			return ActionResult.Success;
		}

		/// <summary>
		/// Retrieves the application pools on the machine
		/// </summary>
		/// <param name="session">The Session object.</param>
		/// <returns>ActionResult.Success</returns>
		[CustomAction]
		public static ActionResult GetApplicationPools(Session session)
		{
			Version iisVersion = GetIISVersion();
			List<string> poolList = new List<string>();
			if (isIIS7OrGreater(iisVersion))
			{
				poolList = GetApplicationPoolsIIS7();
			}
			else
			{
				poolList = GetApplicationPoolsPreIIS7();
			}

			// Combo box data takes the form "PROPERTY#n#n|value#text|..."; the numbers are passed
			// through as they stand.
			string comboBoxText = "APP_POOL#10#5";
			session["IIS_MAJOR_VERSION"] = iisVersion.Major.ToString();
			foreach (string pool in poolList)
			{
				// Only the IQSWebPool pool is listed, matched without regard to case, so other
				// pools never appear as choices.
				if (pool.ToLower() == "IQSWebPool".ToLower())
				{
					comboBoxText = comboBoxText + "|" + pool + "#" + pool;
				}
			}
			// This check is case-sensitive, so a pool found as "iqswebpool" is listed and a
			// "Create a new IQS Pool" entry is also added.
			if (!comboBoxText.Contains("IQSWebPool"))
			{
				comboBoxText = comboBoxText + "|IQSWebPool#Create a new IQS Pool";
			}
			session["AI_COMBOBOX_DATA"] = comboBoxText;
			// The pool is always preset to IQSWebPool, replacing any value found by
			// SetCurrentWebSiteAndPool.
			session["APP_POOL"] = "IQSWebPool";
			return ActionResult.Success;
		}

		/// <summary>
		/// Retrieves the web sites on the machine
		/// </summary>
		/// <param name="session">The Session object.</param>
		/// <returns>ActionResult.Success</returns>
		[CustomAction]
		public static ActionResult GetWebSites(Session session)
		{
			Version iisVersion = GetIISVersion();
			List<string> siteList = new List<string>();
			if (isIIS7OrGreater(iisVersion))
			{
				siteList = GetWebSitesIIS7();
			}
			else
			{
				siteList = GetWebSitesPreIIS7();
			}

			string comboBoxText = "WEB_SITE#10#5";

			foreach (string site in siteList)
			{
				comboBoxText = comboBoxText + "|" + site;
			}
			session["AI_COMBOBOX_DATA"] = comboBoxText;
			// The first site becomes the default only when no existing install was found, so a
			// detected site is kept.
			if (session["WEB_SITE"] == "" && siteList.Count > 0)
			{
				session["WEB_SITE"] = siteList[0];
			}

			return ActionResult.Success;
		}

		/// <summary>
		/// Creates the certificate and the private key file for use in CGAC authentication. Also checks to see if the IRWIN certificate is already present. If it is not, then the new certificate and key are created.
		/// </summary>
		/// <param name="session">The Session object.</param>
		/// <returns>ActionResult.Success</returns>
		[CustomAction]
		public static ActionResult CreateCertificate(Session session)
		{
			try
			{
				// Get the values from the session
				string installLocation = session["APPDIR"];
				string appDataLocation = setAppDataLocation(installLocation);
				// This throws when IRWINPASSWORD is unset, and the action then returns Failure.
				string irwinPassword = session["IRWINPASSWORD"].ToString();

				// Check here to see if the certificate file is already there
				if (!System.IO.File.Exists(appDataLocation + "IRWINCertificate.pfx"))
				{
					CertificateGenerator cg = new CertificateGenerator();
					
					cg.Create(appDataLocation, irwinPassword);

					KeyGenerator kg = new KeyGenerator();
					kg.GetKeyFilePath(appDataLocation);
				}
				else
				{
					session["IRWIN_CERT_EXISTS"] = "1";
				}
			}
			catch (System.Exception)
			{
				return ActionResult.Failure;
			}
			return ActionResult.Success;
		}

		/// <summary>
		/// Generates the passphrase for the IRWIN certificate if the certificate is not already present.
		/// </summary>
		/// <param name="session">The Session object.</param>
		/// <returns>ActionResult.Success</returns>
		[CustomAction]
		public static ActionResult CreateCertificatePassPhrase(Session session)
		{
			try
			{
				// Get the values from the session
				string installLocation = session["APPDIR"];
				string appDataLocation = setAppDataLocation(installLocation);

				// Check here to see if the certificate file is already there
				if (!System.IO.File.Exists(appDataLocation + "IRWINCertificate.pfx"))
				{
					RandomStringGenerator rsg = new RandomStringGenerator();
					// The passphrase is made only when no certificate exists, and
					// CreateCertificate reads it from IRWINPASSWORD, so this action must run
					// first.
					session["IRWINPASSWORD"] = rsg.GetRandomString(15);
				}
				else
				{
					session["IRWIN_CERT_EXISTS"] = "1";
				}
			}
			catch (System.Exception)
			{
				return ActionResult.Failure;
			}
			return ActionResult.Success;
		}

		/// <summary>
		/// Sets the app data folder location based on the install location.
		/// </summary>
		/// <param name="installLocation"></param>
		/// <returns></returns>
		private static string setAppDataLocation(string installLocation)
        {
			// A null install location is returned unchanged, and no folder is created.
			if (installLocation != null) {
                installLocation = installLocation.Trim();
                if (!installLocation.EndsWith("\\"))
                {
                    installLocation += "\\";
                }

                installLocation += "App_Data\\";
                // The folder is created here so the certificate files have somewhere to be
                // written.
                if(!System.IO.Directory.Exists(installLocation))
                {
                    System.IO.Directory.CreateDirectory(installLocation);
                }
            }
			
			return installLocation;
        }

		/// <summary>
		/// Sets the install location to include the web.config file at the end of it.
		/// Necessary because the Web.Config is not part of the AppDir variable.
		/// </summary>
		/// <param name="installLocation"></param>
		/// <returns></returns>
		private static string setWebConfigLocation(string installLocation)
		{
            // A null location is returned as null, and the File.Exists checks in the callers then
            // return false.
            if(installLocation != null){
                installLocation = installLocation.Trim();
                if( !installLocation.EndsWith(@"\") )
                {
                    installLocation += @"\";
                }
                installLocation += @"web.config";
            }

			return installLocation;
		}

		/// <summary>
		/// Gets the value of the specified key in the appSettingsNode provided.
		/// </summary>
		/// <param name="appSettingsNode"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		private static string getAppSettingValue(XmlNode appSettingsNode, string key)
		{
			// For each child - preferrably an add node
			foreach( XmlNode n in appSettingsNode.ChildNodes )
			{
				// make sure the child node isn't null, the node has an attribute called key, the attribute 'key' isn't null and it has a value
				// and that value is equal to the key - no case comparison
				if (n != null && 
					n.Attributes != null && 
					n.Attributes["key"] != null && 
					n.Attributes["key"].Value != null && 
					n.Attributes["key"].Value.Equals(key,StringComparison.CurrentCultureIgnoreCase)
					)
				{
					// A matching add without a value attribute is skipped and the search goes on,
					// ending with an empty string if nothing else matches.
					if (n.Attributes["value"] != null)
					{
						// get the value
						return n.Attributes["value"].Value;
					}
				}
			}
			// return that the key wasn't found
			return "";
		}

		/// <summary>
		/// Gets the connection string from the specified connection string node in the config.
		/// </summary>
		/// <param name="connStringNode"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		private static string getConnectionStringFromNode(XmlNode connStringNode, string name)
		{
			// For each child - preferrably an add node
			foreach( XmlNode n in connStringNode.ChildNodes )
			{
				// make sure the child node isn't null, the node has an attribute called name, the attribute 'name' isn't null and it has a value
				// and that value is equal to the name - no case comparison
				if (n != null && 
					n.Attributes != null && 
					n.Attributes["name"] != null && 
					n.Attributes["name"].Value != null && 
					n.Attributes["name"].Value.Equals(name,StringComparison.CurrentCultureIgnoreCase)
					)
				{
					// Matching on name ignores case under the current culture.
					if (n.Attributes["connectionString"] != null)
					{
						// get the connection string
						return n.Attributes["connectionString"].Value;
					}
				}
			}
			// return that the database connection wasn't found
			return "";
		}

		/// <summary>
		/// Updates the specified key in the configNode
		/// </summary>
		private static void UpdateAppSetting(XmlDocument configDoc, XmlNode appSettingsNode, string key, string value)
		{
			// flag whether the key was found
			bool blnFound = false;

			// For each child - preferrably an add node
			foreach( XmlNode n in appSettingsNode.ChildNodes )
			{
				// make sure the child node isn't null, the node has an attribute called key, the attribute 'key' isn't null and it has a value
				// and that value is equal to the key - no case comparison
				if (n != null && 
					n.Attributes != null && 
					n.Attributes["key"] != null && 
					n.Attributes["key"].Value != null && 
					n.Attributes["key"].Value.Equals(key,StringComparison.CurrentCultureIgnoreCase))
				{
					// set the flag that we found the node
					blnFound = true;

					// update the value
					n.Attributes["value"].Value = value;

					// go out of the for each
					break;
				}
			}

			// if we didn't find the node then create it and add it to the app settings
			if (!blnFound)
			{
				// create the add element
				XmlElement addEl = configDoc.CreateElement("add");

				// set the key, value
				addEl.SetAttribute("key",key);
				addEl.SetAttribute("value",value);

				// add the node to the config file
				appSettingsNode.AppendChild(addEl);
			}

		}

		public static void UpdateDatabaseConfig(string installLocation, string connectionString)
		{
			try
			{
				// load the file
				XmlDocument configDoc = new XmlDocument();
				configDoc.Load(installLocation);

				// Get the configuration Node
				// We get the next sibling instead of the first child because the first child is the
				// 'xml declaration' which is not a child node
				XmlNode configNode = configDoc.FirstChild.NextSibling;	//first child

				// get the connectionstringsnode
				XmlNode connNode = GetChildNode(configDoc, configNode, "connectionStrings");
				GetChildNode(configDoc,configNode,"appSettings");

				// find the child node matching for the connstring we've asked for
				bool blnFound = false;
				foreach (XmlNode n in connNode.ChildNodes)
				{
					if (n != null &&
						n.Attributes != null &&
						n.Attributes["name"] != null &&
						n.Attributes["name"].Value != null &&
						n.Attributes["name"].Value.Equals(DATABASE_CONNECTION_KEY, StringComparison.CurrentCultureIgnoreCase))
					{
						// set the flag
						blnFound = true;
						// set the connection string
						n.Attributes["connectionString"].Value = connectionString;
						// get out of the for each
						break;
					}
				}
				// if the connstring wasn't found then create it
				if (!blnFound)
				{
					// create the add element
					XmlElement addEl = configDoc.CreateElement("add");

					// set the name, connection string and provider
					addEl.SetAttribute("name", DATABASE_CONNECTION_KEY);
					addEl.SetAttribute("connectionString", connectionString);
					// A new entry gets the SqlClient provider name, which matches the builder used
					// to make the string.
					addEl.SetAttribute("providerName", "System.Data.SqlClient");

					// add the node to the config file
					connNode.AppendChild(addEl);
				}

				// save back to the file
				configDoc.Save(installLocation);
			}
			catch(Exception exc)
			{
				// Only the message is kept; the stack trace is dropped.
				throw new InstallerException(exc.Message);
			}
		}

		/// <summary>
		/// Tests to see if an attribute exists and creates it if it doesn't.
		/// </summary>
		private static void CreateAttribute(XmlDocument configDoc, XmlNode node, string attributeName, string attributeValue)
		{
			// make sure the node passed in is not null
			if (node != null)
			{
				// if the attribute doesn't exist then create it
				if (node.Attributes[attributeName] == null)
				{
					// create the attribute
					XmlAttribute newAtt = configDoc.CreateAttribute(attributeName);
					// append it to the node
					node.Attributes.Append(newAtt);
				}
				// set the value
				node.Attributes[attributeName].Value = attributeValue;
			}
		}

		/// <summary>
		/// Only the first matching child is returned; when none exists an empty one is appended, so
		/// callers never get null back unless the parent itself is null.
		/// </summary>
		private static XmlNode GetChildNode(XmlDocument configDoc, XmlNode parentNode, string childNodeName)
		{
			// find the child node in the config file
			XmlNode childNode = parentNode.SelectSingleNode(childNodeName);

			// if the section wasn't found then create it and find it
			if (childNode == null)
			{
				// create the elements
				XmlElement childEl = configDoc.CreateElement(childNodeName);

				// add it to the parent
				parentNode.AppendChild(childEl);

				// get it
				childNode = parentNode.SelectSingleNode(childNodeName);
			}

			// return the section
			return childNode;
		}

		private static void ConfigureWSLocation( string webServiceLocation, string installLocation)
		{
			try
			{
				// load the file
				XmlDocument configDoc = new XmlDocument();
				configDoc.Load(installLocation);

				// Get the configuration Node
				// We get the next sibling instead of the first child because the first child is the
				// 'xml declaration' which is not a child node
				XmlNode configNode = configDoc.FirstChild.NextSibling;	//first child

				XmlNode appSettingsNode = GetChildNode(configDoc,configNode,"appSettings");

				// The default development address, or an empty one, is replaced by the local
				// server path.
				if (string.IsNullOrEmpty(webServiceLocation) || webServiceLocation.Equals("http://localhost:4128/IQSwebService.asmx", StringComparison.CurrentCultureIgnoreCase))
				{
					webServiceLocation = "http://localhost/IQSWS/IQSwebService.asmx";
				}

				UpdateAppSetting(configDoc, appSettingsNode, "IQSWSAddress", webServiceLocation);

				// save back to the file
				configDoc.Save(installLocation);
			}
			catch(Exception exc)
			{
				writeLog(exc.Message);
				writeLog(exc.StackTrace);
				throw new Exception("Install Error: " + exc.Message);
			}
		}

		private static void ModifyConfigFileToV3(string installLocation)
		{
			try
			{
				// load the file
				XmlDocument configDoc = new XmlDocument();
				configDoc.Load(installLocation);

				// Get the configuration Node
				// We get the next sibling instead of the first child because the first child is the
				// 'xml declaration' which is not a child node
				XmlNode configNode = configDoc.FirstChild.NextSibling;	//first child

				XmlNode appSettingsNode = GetChildNode(configDoc,configNode,"appSettings");

				//add <add key="aspnet:MaxHttpCollectionKeys" value="25000" />
				UpdateAppSetting(configDoc, appSettingsNode, "aspnet:MaxHttpCollectionKeys", "25000");

				// add <jsonSerialization maxJsonLength="1000000" />
				XmlNode extensionsNode = GetChildNode(configDoc, configNode, "system.web.extensions");
				XmlNode scriptingNode = GetChildNode(configDoc, extensionsNode, "scripting");
				XmlNode webServicesNode = GetChildNode(configDoc, scriptingNode, "webServices");
				XmlNode jsonSerializationNode = GetChildNode(configDoc, webServicesNode, "jsonSerialization");
				// CreateAttribute overwrites any existing maxJsonLength with 1000000.
				CreateAttribute(configDoc, jsonSerializationNode, "maxJsonLength", "1000000");


				// update system.web
				XmlNode systemWebNode = GetChildNode(configDoc, configNode, "system.web");
				XmlNode compilationNode = GetChildNode(configDoc, systemWebNode, "compilation");
				// set the debug attribute to false
				CreateAttribute(configDoc, compilationNode, "debug", "false");

				// add line <add tagPrefix="uc" tagName="popupHeader" src="~/CommonObj/PopupHeader.ascx" />
				XmlNode pages = GetChildNode(configDoc, systemWebNode, "pages");
				XmlNode controls = GetChildNode(configDoc, pages, "controls");

				if(controls != null){
					bool blnFound =  false;

					//look for the node we need to add
					foreach( XmlNode n in controls.ChildNodes )
					{
                        // Child nodes without a tagName, such as comments or other elements, are
                        // skipped; the search keeps going after a match, so duplicates are still
                        // detected.
                        if(n.Attributes["tagName"] != null){
                            if(n.Attributes["tagName"].Value.Equals("popupHeader", StringComparison.CurrentCultureIgnoreCase))
                            {
                                blnFound = true;
                            }
                        }
					}

					// If the node wasn't found then add it
					if (!blnFound)
					{
						// create the popup header control
						XmlElement popupEl = configDoc.CreateElement("add");
						popupEl.SetAttribute("tagPrefix", "uc");
						popupEl.SetAttribute("tagName", "popupHeader");
						popupEl.SetAttribute("src", "~/CommonObj/PopupHeader.ascx");

						// add it to the controls node
						controls.AppendChild(popupEl);
					}
				}


				// update system.webserver
				XmlNode webServerNode = GetChildNode(configDoc, configNode, "system.webServer");
				XmlNode httpProtocolNode = GetChildNode(configDoc, webServerNode, "httpProtocol");
				XmlNode customHeadersNode = GetChildNode(configDoc, httpProtocolNode, "customHeaders");
				// The X-UA-Compatible header is changed, or added when there is none; other headers
				// are left as they are.
				XmlNode addNode = customHeadersNode.SelectSingleNode("add[@name='X-UA-Compatible']");
				if (addNode == null)
				{
					XmlElement headerEl = configDoc.CreateElement("add");
					headerEl.SetAttribute("name", "X-UA-Compatible");
					addNode = customHeadersNode.AppendChild(headerEl);
				}

				//<add name="X-UA-Compatible" value="IE=Edge" />
				CreateAttribute(configDoc, addNode, "value", "IE=Edge");


				// update the new runtime element for V3
				XmlNode runtimeNode = GetChildNode(configDoc, configNode, "runtime");
				XmlNode enforceFIPSNode = GetChildNode(configDoc, runtimeNode, "enforceFIPSPolicy");
				// set it to the specified value
				CreateAttribute(configDoc, enforceFIPSNode, "enabled", "false");

				// save back to the file
				configDoc.Save(installLocation);

				// These calls reuse the document that was saved just above, and each one saves it
				// again; the values are the execution timeout in seconds, the maximum request
				// length in KB and the disk buffering threshold, so 51200 is a 50 MB request
				// limit.
				CreateLocationRuntimeElement(configDoc, installLocation, configNode, "wft/wfImportPersons.aspx", "300", "51200", "655360");
				CreateLocationRuntimeElement(configDoc, installLocation, configNode, "wfr/wfReportsMain.aspx", "300", "51200", "655360");
				// Export pages get ten times the timeout and request size of the import pages:
				// 3000 seconds and 512000 KB.
				CreateLocationRuntimeElement(configDoc, installLocation, configNode, "wft/wfExportData.aspx", "3000", "512000", "6553600");
				CreateLocationRuntimeElement(configDoc, installLocation, configNode, "wft/wf61RossManagement.aspx", "3000", "512000", "6553600");
				CreateLocationRuntimeElement(configDoc, installLocation, configNode, "wft/wf63ImportExperience.aspx", "300", "51200", "655360");
				CreateLocationRuntimeElement(configDoc, installLocation, configNode, "wfn/wfPersonOrg.aspx", "3000", "20480", "6553600");
				CreateLocationRuntimeElement(configDoc, installLocation, configNode, "wfn/wfPersonOrgAttachment.aspx", "3000", "20480", "6553600");
				CreateLocationRuntimeElement(configDoc, installLocation, configNode, "EmailControl/EmailAttachments.aspx", "3000", "20480", "6553600");
			}
			catch(Exception exc)
			{
				writeLog(exc.Message);
				writeLog(exc.StackTrace);
				throw new InstallerException("Install Error: " + exc.Message);
			}
		}

        /// <summary>
		/// Adds the IRWIN resource data viewer control to the web.config file.
		/// </summary>
		private static void ModifyConfigFileToV13(string installLocation)
		{
			try
			{
				// load the file
				XmlDocument configDoc = new XmlDocument();
				configDoc.Load(installLocation);

				// Get the configuration Node
				// We get the next sibling instead of the first child because the first child is the
				// 'xml declaration' which is not a child node
				XmlNode configNode = configDoc.FirstChild.NextSibling;	//first child

				// update system.web
				XmlNode systemWebNode = GetChildNode(configDoc, configNode, "system.web");

				// add line <add tagPrefix="rdv" tagName="IRWINResourceDataViewer" src="~/Controls/IRWINResourceDataViewer.ascx" />
				XmlNode pages = GetChildNode(configDoc, systemWebNode, "pages");
				XmlNode controls = GetChildNode(configDoc, pages, "controls");

				if (controls != null)
				{
					bool blnFound = false;

					//look for the node we need to add
					foreach (XmlNode n in controls.ChildNodes)
					{
                        if(n.Attributes["tagName"] != null){
                            if(n.Attributes["tagName"].Value.Equals("IRWINResourceDataViewer", StringComparison.CurrentCultureIgnoreCase))
                            {
                                blnFound = true;
                            }
                        }
					}

					// If the node wasn't found then add it
					if (!blnFound)
					{
						// create the resource data viewer control
						XmlElement dataViewerEl = configDoc.CreateElement("add");
						dataViewerEl.SetAttribute("tagPrefix", "rdv");
						dataViewerEl.SetAttribute("tagName", "IRWINResourceDataViewer");
						dataViewerEl.SetAttribute("src", "~/Controls/IRWINResourceDataViewer.ascx");

						// add it to the controls node
						controls.AppendChild(dataViewerEl);
					}
				}

				// save back to the file
				configDoc.Save(installLocation);
			}
			catch (Exception exc)
			{
				writeLog(exc.Message);
				writeLog(exc.StackTrace);
				throw new InstallerException("Install Error: " + exc.Message);
			}
		}


		private static void ModifyWebServiceConfigFileToV3(string installLocation)
		{
			
			// load the file
			XmlDocument configDoc = new XmlDocument();
			configDoc.Load(installLocation);

			// Get the configuration Node
			// We get the next sibling instead of the first child because the first child is the
			// 'xml declaration' which is not a child node
			XmlNode configNode = configDoc.FirstChild.NextSibling;	//first child

			// update system.web
			XmlNode systemWebNode = GetChildNode(configDoc, configNode, "system.web");
			XmlNode webServicesNode = GetChildNode(configDoc, systemWebNode, "webServices");
			XmlNode wsdlHelpGenNode = GetChildNode(configDoc, webServicesNode, "wsdlHelpGenerator");
			// CreateAttribute sets these values whether or not the attribute already exists.
			CreateAttribute(configDoc, wsdlHelpGenNode, "href", "Service.aspx");


			XmlNode httpRuntimeNode = GetChildNode(configDoc, systemWebNode, "httpRuntime");
			// 20480 KB here matches the 20971520 bytes below, both 20 MB, so the two request
			// limits agree.
			CreateAttribute(configDoc, httpRuntimeNode, "maxRequestLength", "20480");


			// update system.webserver
			XmlNode webServerNode = GetChildNode(configDoc, configNode, "system.webServer");
			XmlNode securityNode = GetChildNode(configDoc, webServerNode, "security");
			XmlNode requestFilteringNode = GetChildNode(configDoc, securityNode, "requestFiltering");
			XmlNode requestLimitsNode = GetChildNode(configDoc, requestFilteringNode, "requestLimits");
			CreateAttribute(configDoc, requestLimitsNode, "maxAllowedContentLength", "20971520");

			// save back to the file
			configDoc.Save(installLocation);
		}

		/// <summary>
		/// Adds the http protocol provided to the webAddress provided if the address doesn't already contain the protocol in addition to
		/// adding the IQSwebService.asmx to the end if it doesn't already exist.
		/// </summary>
		/// <param name="wsAddress"></param>
		/// <returns></returns>
		private static string checkWebServiceAddress(string wsAddress) {
			// make sure the webservice address starts with http://
			if (!Regex.IsMatch(wsAddress, @"^http://", RegexOptions.IgnoreCase)
				&& !Regex.IsMatch(wsAddress, @"^https://", RegexOptions.IgnoreCase))
			{
				wsAddress = "http://" + wsAddress;
			}

			// make sure the webserive address ends with IQSwebService.asmx
			// also makes sure that there is a / before the filename
			if (Regex.IsMatch(wsAddress, "/IQSWebService.asmx$", RegexOptions.IgnoreCase))
			{
				return wsAddress;
			}
			else if (Regex.IsMatch(wsAddress, "/IQSWebService.asmx/$", RegexOptions.IgnoreCase))
			{
				// A trailing slash after the file name is removed: ".../IQSWebService.asmx/" gives
				// ".../IQSWebService.asmx".
				return Regex.Replace(wsAddress, "/$", "");
			}
			else if (Regex.IsMatch(wsAddress, "/$"))
			{
				// A path that ends in a slash gets only the file name, so no double slash appears.
				return wsAddress + "IQSWebService.asmx";
			}
			else
			{
				return wsAddress + "/IQSWebService.asmx";
			}
		}


		/// <summary>
		/// Adds a location element with the runtime settings for the path if it doesn't already exist.
		/// </summary>
		private static void CreateLocationRuntimeElement(XmlDocument configDoc, string configPath, XmlNode configurationNode, string locationPath, string executionTimeout, string maxRequestLength, string requestLengthDiskThreshold)
		{
			// The path is placed between single quotes inside the XPath, so a path that contains
			// an apostrophe would break the query; descendant:: finds a matching location at any
			// depth.
			XmlNode existingLocation = configurationNode.SelectSingleNode("descendant::location[@path='" + locationPath + "']");
			if (existingLocation != null)
			{
				// An existing location for this path is left untouched, so its timeouts and limits
				// are not overwritten.
				return;
			}

			XmlElement locationEl = configDoc.CreateElement("location");
			locationEl.SetAttribute("path", locationPath);
			XmlElement systemWebEl = configDoc.CreateElement("system.web");
			XmlElement httpRuntimeEl = configDoc.CreateElement("httpRuntime");
			httpRuntimeEl.SetAttribute("executionTimeout", executionTimeout);
			httpRuntimeEl.SetAttribute("maxRequestLength", maxRequestLength);
			httpRuntimeEl.SetAttribute("requestLengthDiskThreshold", requestLengthDiskThreshold);
			systemWebEl.AppendChild(httpRuntimeEl);
			locationEl.AppendChild(systemWebEl);
			configurationNode.AppendChild(locationEl);
			// The file is saved after each location is added, so the locations added before an
			// exception remain on disk.
			configDoc.Save(configPath);
		}


		/// <summary>
		/// Properly formats the connection string for us
		/// </summary>
		/// <param name="dbServer"></param>
		/// <param name="dbName"></param>
		/// <param name="dbUser"></param>
		/// <param name="dbPassword"></param>
		/// <returns></returns>
		private static string createConnectionString(string dbServer, string dbName, string dbUser, string dbPassword)
		{
			// Create a connectionstring builder from the values provided
			SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
			// The application name is set to the connection key so that the sessions opened by the
			// installer can be told apart on the server.
			csb.ApplicationName = DATABASE_CONNECTION_KEY;
			csb.InitialCatalog = dbName;
			csb.Password = dbPassword;
			csb.UserID = dbUser;

			// Check for the regex on the connection string - to make sure the port was set correctly
			if (Regex.IsMatch(dbServer, @":\d+$"))
			{
				// If the regex is set then we need the tcp: added to the beginning of the connection string
				// so it will use the correct port, which SqlClient takes after a comma
				csb.DataSource = "tcp:" + Regex.Replace(dbServer, @":(\d+)$", ",$1");
			}
			else
			{
				// Do not set the port and add the tcp as it will cause it to use the random 1xxx port
				// instead of the normal sql port
				csb.DataSource = dbServer;
			}

			// The builder quotes values that hold separators, so a password containing ";" still
			// survives the round trip.
			return csb.ConnectionString;
		}

		/// <summary>
		/// Tests the connection passed in
		/// </summary>
		/// <param name="dbConnString"></param>
		/// <returns></returns>
		private static bool isDatabaseValid(string dbConnString)
		{
			// default to false
			bool connValid = false;

			// attempt to connect
			SqlConnection conn = new SqlConnection(dbConnString);
			try
			{
				conn.Open();
				connValid = true;
			}
			catch(Exception exc)
			{
				connValid = false;
				writeLog(exc.Message);
				// A failed open throws rather than returning false, so callers see an exception
				// and not a false result; the finally block still closes the connection.
				throw new InstallerException(exc.Message);
			}
			finally
			{
				// close the connection
				conn.Close();
			}

			return connValid;
		}

		private static string GetDatabaseVersion(string dbConnString, bool rawVersion = false)
		{
			// default to version 0
			string currentVersion = "0";

			// attempt to connect
			SqlConnection conn = new SqlConnection(dbConnString);
			try
			{
				conn.Open();
				// Every row is read and the last one wins, so if several rows hold this property
				// name the result depends on row order.
				SqlCommand cmd = new SqlCommand("SELECT PropertyValue FROM IqsProperties WHERE PropertyName = 'Database Version'", conn);
				SqlDataReader myReader = cmd.ExecuteReader();
				while (myReader.Read())
				{
					currentVersion = (string)myReader["PropertyValue"];
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// close the connection
				conn.Close();
			}
			// UpdateDatabase asks for the stored version string itself.
			if (rawVersion)
			{
				return currentVersion.Trim();
			}
			// Raw stored version strings are mapped to a single installer step number, for example
			// "3.1.0|V3.1.0" gives "4" and "7.1.3|V7.1.3" gives "16"; any unknown string gives
			// "0".
			switch (currentVersion.Trim())
			{
				case "1.0":
				case "1.01":
					return "1";
				case "2.0.0|V2":
				case "2.0.1|V2.0.1":
				case "2.0.2|V2.0.2":
					return "2";
				case "3.0.0|V3.0.0":
				case "3.0.1|V3.0.1":
					return "3";
				case "3.1.0|V3.1.0":
					return "4";
				case "3.1.1|V3.1.1":
					return "5";
				case "3.1.2|V3.1.2":
					return "6";
				case "4.0.0|V4.0.0":
					return "7";
				case "5.0.0|V5.0.0":
					return "8";
				case "6.0.0|V6.0.0":
					return "9";
				case "6.0.1|V6.0.1":
					return "10";
				case "6.0.2|V6.0.2":
				case "6.1.0|V6.1.0":
					return "11";
				case "7.0.0|V7.0.0.Beta":
				case "7.0.0|V7.0.0":
					return "12";
				case "7.1.0Beta|V7.1.0Beta":
				case "7.1.0|V7.1.0":
					return "13";
				case "7.1.1|V7.1.1":
					return "14";
				case "7.1.2|V7.1.2":
					return "15";
				case "7.1.3|V7.1.3":
					return "16";
				default:
					return "0";
			}
		}

		private static void UpdateDatabase(string connectionString, string installLocation)
		{
			// The loop keeps upgrading until the raw stored version equals this exact string, so
			// each branch below must leave the database at a later stored version.
			string finalDatabaseVersion = "3.0.1|V3.0.1";
			string currentVersion = GetDatabaseVersion(connectionString, true);

			// The stored version strings themselves are compared here, not the step numbers that
			// GetDatabaseVersion gives the installer.
			while (finalDatabaseVersion != currentVersion)
			{
				switch (currentVersion)
				{
					case "1.0":
					// The scripts run in order: table changes first, then data fixes, then the
					// stored procedures are dropped and recreated, and the version is written last
					// so that a failure part way leaves the old version in place.
					case "1.01":
						// first step is to update the tables
						updateDatabase(getSql("AlterTables.sql"), connectionString);

						// update the data in the tables
						updateDatabase(getSql("UpdateFitnessOverrideComments.sql"), connectionString);
						updateDatabase(getSql("AddPersonsGUIDConstraint.sql"), connectionString);

						// drop and recreate the stored procedures
						updateDatabase(getSql("DeleteStoredProcedures.sql"), connectionString);
						updateDatabase(getSql("ScriptV2StoredProcedures1.sql"), connectionString);
						updateDatabase(getSql("ScriptV2StoredProcedures2.sql"), connectionString);
						updateDatabase(getSql("ScriptV2StoredProcedures3.sql"), connectionString);

						// perform the 310 changes
						updateDatabase(getSql("310Changes.sql"), connectionString);

						// change the database to version 2
						updateDatabase(getSql("UpdateVersion2.sql"), connectionString);
						break;

					case "2.0.0|V2":
					case "2.0.1|V2.0.1":
					case "2.0.2|V2.0.2":
						// first step is to update the tables
						updateDatabase(getSql("V3TableChanges.sql"), connectionString);

						// drop and recreate the stored procedures
						updateDatabase(getSql("DeleteStoredProcedures.sql"), connectionString);
						updateDatabase(getSql("ScriptStoredProcedures1.sql"), connectionString);
						updateDatabase(getSql("ScriptStoredProcedures2.sql"), connectionString);
						updateDatabase(getSql("ScriptStoredProcedures3.sql"), connectionString);
						updateDatabase(getSql("ScriptStoredProcedures4.sql"), connectionString);

						updateDatabase(getSql("UpdatePageAndMenus.sql"), connectionString);

						// perform the 310 changes
						updateDatabase(getSql("V3-310Updates.sql"), connectionString);

						// change the database to version 3
						updateDatabase(getSql("UpdateVersion3.sql"), connectionString);

						// Updated so we can upgrade from 2.0 to 3.0 via this installer
						ModifyWebServiceConfigFileToV3(installLocation);
						break;

					case "3.0.0|V3.0.0":
						// drop and recreate the stored procedures
						updateDatabase(getSql("DeleteStoredProcedures.sql"), connectionString);
						updateDatabase(getSql("ScriptStoredProcedures1.sql"), connectionString);
						updateDatabase(getSql("ScriptStoredProcedures2.sql"), connectionString);
						updateDatabase(getSql("ScriptStoredProcedures3.sql"), connectionString);
						updateDatabase(getSql("ScriptStoredProcedures4.sql"), connectionString);

						// change the database to version 3
						updateDatabase(getSql("UpdateVersion3.sql"), connectionString);
						break;
					// The loop condition stops before this case is reached; it is listed so the
					// version is not sent to the full install in the default branch.
					case "3.0.1|V3.0.1":
						break;

					// Any unrecognised version, including "0" for an empty database, gets the full
					// install scripts.
					default:
						updateDatabase(getSql("Install1.txt"), connectionString);
						updateDatabase(getSql("Install2.txt"), connectionString);
						updateDatabase(getSql("Install3.txt"), connectionString);
						updateDatabase(getSql("Install4.txt"), connectionString);
						updateDatabase(getSql("Install5.txt"), connectionString);

                        break;
				}

				// The version is read again from the database after each step, because the scripts
				// themselves record the new version.
				currentVersion = GetDatabaseVersion(connectionString, true);
			}
		}

		/// <summary>
		/// Gets the specified SQL script
		/// </summary>
		/// <param name="name">The name of the script to retrieve.</param>
		/// <returns></returns>
		private static string getSql(string name)
		{
			try
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				// get the file
				Stream stream = assembly.GetManifestResourceStream(assembly.GetName().Name + "." + name);

				// read it into a string; closing the reader closes the stream
				using (StreamReader sr =  new StreamReader(stream))
				{
					// return it
					return sr.ReadToEnd();
				}
			}
			catch(Exception exc)
			{
				writeLog(exc.Message);
				throw new InstallerException("Error updating database: " + exc.Message);
			}
		}

		private static void updateDatabase(string sqlString, string connectionString)
		{
			SqlConnection conn = new SqlConnection(connectionString);
			SqlCommand cmd = new SqlCommand(sqlString, conn);

			try
			{
				// open the connection
				conn.Open();

				// execute the sqlstring
				cmd.ExecuteNonQuery();
			}
			catch(Exception exc)
			{
				writeLog(exc.Message);
				throw new InstallerException("Error updating database: " + exc.Message);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Provides the capability to write a log file to the desktop for debug purposes
		/// </summary>
		/// <param name="line"></param>
		private static void writeLog(string line)
		{
			// the location of the file
			string logFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "IQSWebSetup.log");

			// declare the stream
			StreamWriter writer;

			// create or parse the file appropriately
			if (System.IO.File.Exists(logFile))
			{
				// Appending keeps the entries of earlier runs, and the file is opened and closed
				// for every line.
				writer = new StreamWriter(logFile, true);
			}
			else
			{
				writer = new StreamWriter(logFile, false);
			}

			// write the log file
			writer.WriteLine(DateTime.Now.ToString() + ": " + line);

			// close the stream
			writer.Close();
		}

		/// <summary>
		/// Gets the IIS version value from the registry.
		/// </summary>
		/// <returns>A <see cref="Version"/> object containing the major and minor IIS version.</returns>
		private static Version GetIISVersion()
		{
			using (Microsoft.Win32.RegistryKey componentsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp", false))
			{
				// A missing registry key means the web server is not installed, reported as
				// version 0.0.
				if (componentsKey == null) return new Version(0, 0);
				// The values are DWORDs, so the casts hold; a stored value of another type would
				// throw here.
				int majorVersion = (int)componentsKey.GetValue("MajorVersion", -1);
				int minorVersion = (int)componentsKey.GetValue("MinorVersion", -1);

				if (majorVersion == -1 || minorVersion == -1)
					return new Version(0, 0);

				return new Version(majorVersion, minorVersion);
			}
		}

		/// <summary>
		/// Tests whether the specified version of IIS is 7.0 or greater.
		/// </summary>
		/// <param name="iisVersion">The IIS version.</param>
		/// <returns>Whether the version is 7.0 or greater.</returns>
		private static bool isIIS7OrGreater(Version iisVersion)
		{
			if (iisVersion.Major >= 7)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Gets the list of application pools in IIS 6 and below.
		/// </summary>
		/// <returns>The list of application pools.</returns>
		public static List<string> GetApplicationPoolsPreIIS7()
		{
			var appPoolCollection = new List<string>();
			Version iisVersion = GetIISVersion();
			// Major version 5 or below returns an empty list, since no application pools are
			// listed there.
			if (iisVersion.Major > 5)
			{
				DirectoryEntry appPools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");
				if (appPools == null) return null;

				var appPoolNames =
				(from entry in appPools.Children.Cast<DirectoryEntry>()
				 select new { entry, entry.Properties })
				.Select(c => c.entry.Name)
				.ToList();

				return appPoolNames;
			}
			else
			{
				return appPoolCollection;
			}
		}

		/// <summary>
		/// Gets the list of application pools in IIS 7 and above.
		/// </summary>
		/// <returns>The list of application pools.</returns>
		public static List<string> GetApplicationPoolsIIS7()
		{
			List<string> appPoolCollection = new List<string>();

			Microsoft.Web.Administration.ServerManager serverMgr = new Microsoft.Web.Administration.ServerManager();
			foreach (Microsoft.Web.Administration.ApplicationPool appPool in serverMgr.ApplicationPools)
			{
				appPoolCollection.Add(appPool.Name);
			}
			return appPoolCollection;
		}

		/// <summary>
		/// Gets the list of web sites in IIS 6 and below.
		/// </summary>
		/// <returns>The list of web sites.</returns>
		public static List<string> GetWebSitesPreIIS7()
		{
			var webSiteCollection = new List<string>();

			DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC");

			foreach (DirectoryEntry entry in w3svc.Children)
			{
				if (entry.SchemaClassName == "IIsWebServer")
				{
					// The ServerComment property holds the display name of a site.
					webSiteCollection.Add(entry.Properties["ServerComment"].Value.ToString());
				}
			}

			return webSiteCollection;
		}

		/// <summary>
		/// Gets the list of web sites in IIS 7 and above.
		/// </summary>
		/// <returns>The list of web sites.</returns>
		public static List<string> GetWebSitesIIS7()
		{
			List<string> webSiteCollection = new List<string>();

			Microsoft.Web.Administration.ServerManager serverMgr = new Microsoft.Web.Administration.ServerManager();
			foreach (Microsoft.Web.Administration.Site site in serverMgr.Sites)
			{
				webSiteCollection.Add(site.Name);
			}
			return webSiteCollection;
		}

		public static void SetCurrentWebSiteAndPool(string applicationPath, Session session)
		{
			Version iisVersion = GetIISVersion();
			if (isIIS7OrGreater(iisVersion))
			{
				// The session APPDIR is passed rather than applicationPath; older servers leave
				// the site and pool as they were.
				SetCurrentWebSiteAndPoolIIS7(session["APPDIR"], session);
			}
		}

		/// <summary>
		/// Set the current web site for the specified application in IIS 7 and above.
		/// </summary>
		/// <param name="applicationPath">The physical path of the application.</param>
		public static void SetCurrentWebSiteAndPoolIIS7(string applicationPath, Session session)
		{
			Microsoft.Web.Administration.ServerManager serverMgr = new Microsoft.Web.Administration.ServerManager();
			foreach (Microsoft.Web.Administration.Site site in serverMgr.Sites)
			{
				foreach (Microsoft.Web.Administration.Application app in site.Applications)
				{
					foreach (Microsoft.Web.Administration.VirtualDirectory vDir in app.VirtualDirectories)
					{
						// The physical path from the server has no trailing backslash, so one is
						// appended before comparing; the match therefore relies on APPDIR ending
						// in a backslash, and "C:\inetpub\IQS" matches an APPDIR of
						// "C:\inetpub\IQS\" ignoring case.
						if ((vDir.PhysicalPath+"\\").Equals(applicationPath, StringComparison.CurrentCultureIgnoreCase))
						{
							session["APP_POOL"] = app.ApplicationPoolName;
							session["WEB_SITE"] = site.Name;
							// The application path is stored without its leading slash, so "/IQS"
							// becomes "IQS"; UpdateIISForHangfire strips the slash the same way
							// before comparing against this value.
							session["IQS_SITE"] = Regex.Replace(app.Path, @"^/", "");
							// The first virtual directory that matches wins, and the remaining
							// sites and applications are not searched.
							return;
						}
					}
				}
			}
			// Reached only when no virtual directory maps to the install folder, so both values
			// are cleared and none is carried over from an earlier run.
			session["WEB_SITE"] = "";
			session["APP_POOL"] = "";
		}

		private static void UpdateIISForHangfire(Session session)
		{
			Microsoft.Web.Administration.ServerManager serverManager = new Microsoft.Web.Administration.ServerManager();
			Microsoft.Web.Administration.Configuration config = serverManager.GetApplicationHostConfiguration();
			Microsoft.Web.Administration.ConfigurationSection serviceAutoStartProvidersSection = config.GetSection("system.applicationHost/serviceAutoStartProviders");
			Microsoft.Web.Administration.ConfigurationElementCollection collection = serviceAutoStartProvidersSection.GetCollection();
			// The preload provider is added only when no entry with this name exists, so running
			// the action again does not add a duplicate to the server configuration.
			if (collection.Where(c => c.GetAttributeValue("name").ToString() == "IQSApplicationPreload").Count() == 0)
			{
				Microsoft.Web.Administration.ConfigurationElement addElement = collection.CreateElement("add");
				addElement["name"] = "IQSApplicationPreload";
				// The type string names the class and assembly that the web server loads when the
				// pool starts the application.
				addElement["type"] = "IQSWeb.ApplicationPreload, IQSWeb";
				collection.Add(addElement);
			}
			foreach (Microsoft.Web.Administration.Site site in serverManager.Sites)
			{
				foreach (Microsoft.Web.Administration.Application app in site.Applications)
				{
					// An application is chosen only when its path matches the IQS_SITE value set
					// by SetCurrentWebSiteAndPoolIIS7 and its pool is IQSWebPool, compared without
					// regard to case; the session value must not be null here, or ToString throws.
					bool blnSelectThisApplication = Regex.Replace(app.Path, @"^/", "") == session["IQS_SITE"].ToString() && app.ApplicationPoolName.ToLower() == "IQSWebPool".ToLower();
					if (blnSelectThisApplication)
					{
						UpdateSiteAndApplicationPoolForHangfire(app, serverManager);
					}
				}
			}
			// Nothing is written to the server configuration until this commit, so an exception
			// before this point leaves the server unchanged.
			serverManager.CommitChanges();
		}

		private static void UpdateSiteAndApplicationPoolForHangfire(Microsoft.Web.Administration.Application app, ServerManager serverManager)
		{
			// The application points at the provider by name, so this name must equal the one
			// registered in serviceAutoStartProviders above.
			app.SetAttributeValue("serviceAutoStartEnabled", true);
			app.SetAttributeValue("serviceAutoStartProvider", "IQSApplicationPreload");
			// The pool is looked up by exact, case-sensitive name; if none matches, only the
			// application settings change.
			Microsoft.Web.Administration.ApplicationPool thisPool = serverManager.ApplicationPools.Where(p => p.Name == app.ApplicationPoolName).FirstOrDefault();
			if (thisPool != null)
			{
				// AlwaysRunning together with AutoStart keeps the worker process started without
				// waiting for a first request, which the auto-start provider needs in order to
				// run.
				thisPool.SetAttributeValue("startMode", "AlwaysRunning");
				thisPool.AutoStart = true;
			}
		}

		private static string GetPath(DirectoryEntry IIsWebServer)
		{
			foreach (DirectoryEntry entry in IIsWebServer.Children)
			{
				// The first virtual directory found supplies the path, and null means none was
				// found.
				if (entry.SchemaClassName == "IIsWebVirtualDir") return entry.Properties["Path"].Value.ToString();
			}
			return null;
		}
	}
}
