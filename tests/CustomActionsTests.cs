/*
 * Tests the installer's custom actions in CustomActions directly, with no installer running. Each
 * test builds a Session from name/value pairs with NewSession, calls one or two actions, and
 * checks the ActionResult and the properties left in the session. Tests that change files then
 * load web.config and applicationHost.config with XmlDocument and query them with XPath. The paths
 * AppDir, Root, WebConfigPath and HostConfigPath, and the ClosingMessageBoxes wrapper, come from
 * the TestMachine base class.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace InstallUtility.Tests
{
	public class CustomActionsTests : TestMachine
	{
		/// <summary>
		/// Only APPDIR goes in, so every asserted property is one that GetWebServiceLocation sets
		/// itself from the configuration it finds there.
		/// </summary>
		[Fact]
		public void GetWebServiceLocationReadsTheAddressAndTheApplication()
		{
			Session session = NewSession("APPDIR", AppDir);
			Assert.Equal(ActionResult.Success, CustomActions.GetWebServiceLocation(session));
			Assert.Equal("http://iqshost/IQSWS/IQSWebService.asmx", session["WEBSERVICEADDRESS"]);
			Assert.Equal("Default Web Site", session["WEB_SITE"]);
			Assert.Equal("IQSWebPool", session["APP_POOL"]);
			Assert.Equal("IQS", session["IQS_SITE"]);
		}

		[Fact]
		public void GetExistingConnectionStringReadsTheConnectionAndTheApplication()
		{
			Session session = NewSession("APPDIR", AppDir);
			Assert.Equal(ActionResult.Success, CustomActions.GetExistingConnectionString(session));
			Assert.Equal("dbhost", session["SQLSERVER"]);
			Assert.Equal("IQS", session["SQLDATABASE"]);
			Assert.Equal("iqs", session["SQLUSERNAME"]);
			Assert.Equal("secret", session["SQLPASSWORD"]);
			Assert.Equal("IQSWebPool", session["APP_POOL"]);
		}

		/// <summary>
		/// With the web.config deleted, both readers return NotExecutedOrSuspended and set their
		/// properties to empty strings rather than leaving them unset. WEB_SITE still gets a value,
		/// so the site name is found without the web.config.
		/// </summary>
		[Fact]
		public void WithoutAWebConfigTheReadersGiveEmptyValuesAndNotExecuted()
		{
			File.Delete(WebConfigPath);
			Session session = NewSession("APPDIR", AppDir);
			Assert.Equal(ActionResult.NotExecutedOrSuspended, CustomActions.GetWebServiceLocation(session));
			Assert.Equal(ActionResult.NotExecutedOrSuspended, CustomActions.GetExistingConnectionString(session));
			Assert.Equal("", session["WEBSERVICEADDRESS"]);
			Assert.Equal("", session["SQLSERVER"]);
			Assert.Equal("Default Web Site", session["WEB_SITE"]);
		}

		[Fact]
		public void ConfigureAppWebConfigUpdatesTheWebConfigAndTheServer()
		{
			Session session = NewSession("APPDIR", AppDir, "WEBSERVICEADDRESS", "myserver/IQSWS", "IQS_SITE", "IQS");
			Assert.Equal(ActionResult.Success, CustomActions.ConfigureAppWebConfig(session));

			XmlDocument web = new XmlDocument();
			web.Load(WebConfigPath);
			Assert.Equal("1000000", web.SelectSingleNode("//jsonSerialization/@maxJsonLength").Value);
			Assert.Equal(2, web.SelectNodes("//pages/controls/add[@tagName='popupHeader' or @tagName='IRWINResourceDataViewer']").Count);
			Assert.Equal("300", web.SelectSingleNode("/configuration/location[@path='wft/wfImportPersons.aspx']/system.web/httpRuntime/@executionTimeout").Value);
			// The count(add)=1 test requires the customHeaders element that holds X-UA-Compatible
			// to have no other add child.
			Assert.Equal("IE=Edge", web.SelectSingleNode("//customHeaders[count(add)=1]/add[@name='X-UA-Compatible']/@value").Value);

			XmlDocument host = new XmlDocument();
			host.Load(HostConfigPath);
			// On the IIS side, a preload provider is registered, the /IQS application is set to
			// start with it, and its pool IQSWebPool is set to AlwaysRunning with autoStart.
			Assert.NotNull(host.SelectSingleNode("//serviceAutoStartProviders/add[@name='IQSApplicationPreload' and @type='IQSWeb.ApplicationPreload, IQSWeb']"));
			Assert.NotNull(host.SelectSingleNode("//application[@path='/IQS' and @serviceAutoStartEnabled='true' and @serviceAutoStartProvider='IQSApplicationPreload']"));
			Assert.NotNull(host.SelectSingleNode("//applicationPools/add[@name='IQSWebPool' and @startMode='AlwaysRunning' and @autoStart='true']"));
			// The site's root application must stay untouched, so the action must change only the
			// application that IQS_SITE names.
			Assert.Null(host.SelectSingleNode("//application[@path='/']/@serviceAutoStartEnabled"));

			Assert.Equal("http://myserver/IQSWS/IQSWebService.asmx", web.SelectSingleNode("//appSettings/add[@key='IQSWSAddress']/@value").Value);
			// A fresh session checks that the stored address reads back unchanged through
			// GetWebServiceLocation.
			Session reader = NewSession("APPDIR", AppDir);
			CustomActions.GetWebServiceLocation(reader);
			Assert.Equal("http://myserver/IQSWS/IQSWebService.asmx", reader["WEBSERVICEADDRESS"]);

			session["WEBSERVICEADDRESS"] = "http://localhost:4128/IQSwebService.asmx";
			Assert.Equal(ActionResult.Success, CustomActions.ConfigureAppWebConfig(session));
			CustomActions.GetWebServiceLocation(reader);
			Assert.Equal("http://localhost/IQSWS/IQSwebService.asmx", reader["WEBSERVICEADDRESS"]);
		}

		/// <summary>
		/// This web.config holds only a compilation element and one custom header, so every checked
		/// setting must be created, and the existing X-Frame-Options header must survive.
		/// </summary>
		[Fact]
		public void ConfigureAppWebConfigAddsTheSettingsThatTheWebConfigLacks()
		{
			File.WriteAllText(WebConfigPath, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <system.web><compilation /></system.web>
  <system.webServer><httpProtocol><customHeaders><add name=""X-Frame-Options"" value=""SAMEORIGIN"" /></customHeaders></httpProtocol></system.webServer>
</configuration>");
			Assert.Equal(ActionResult.Success, CustomActions.ConfigureAppWebConfig(NewSession("APPDIR", AppDir, "WEBSERVICEADDRESS", "myserver", "IQS_SITE", "IQS")));

			XmlDocument web = new XmlDocument();
			web.Load(WebConfigPath);
			Assert.Equal("false", web.SelectSingleNode("//compilation/@debug").Value);
			Assert.Equal("SAMEORIGIN", web.SelectSingleNode("//customHeaders/add[@name='X-Frame-Options']/@value").Value);
			Assert.Equal("IE=Edge", web.SelectSingleNode("//customHeaders/add[@name='X-UA-Compatible']/@value").Value);
			Assert.Equal("false", web.SelectSingleNode("/configuration/runtime/enforceFIPSPolicy/@enabled").Value);
		}

		/// <summary>
		/// Two runs on the same files must find what the first run wrote instead of adding it
		/// again: 8 location elements, one popupHeader control and one auto-start provider.
		/// </summary>
		[Fact]
		public void ConfigureAppWebConfigTwiceAddsNoDuplicates()
		{
			for (int run = 0; run < 2; run++)
			{
				Assert.Equal(ActionResult.Success, CustomActions.ConfigureAppWebConfig(NewSession("APPDIR", AppDir, "WEBSERVICEADDRESS", "myserver", "IQS_SITE", "IQS")));
			}
			XmlDocument web = new XmlDocument();
			web.Load(WebConfigPath);
			Assert.Equal(8, web.SelectNodes("/configuration/location").Count);
			Assert.Equal(1, web.SelectNodes("//pages/controls/add[@tagName='popupHeader']").Count);
			XmlDocument host = new XmlDocument();
			host.Load(HostConfigPath);
			Assert.Equal(1, host.SelectNodes("//serviceAutoStartProviders/add").Count);
		}

		[Fact]
		public void VerifyWebServiceAcceptsAnAddressThatAnswers()
		{
			// Listening on port 0 takes a free port; the listener is stopped at once so that
			// HttpListener can bind the same number.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			using (HttpListener listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				string requested = null;
				// Answers a single request and records its path.
				listener.BeginGetContext(result =>
				{
					HttpListenerContext context = listener.EndGetContext(result);
					requested = context.Request.Url.AbsolutePath;
					context.Response.Close(new byte[] { (byte)'o', (byte)'k' }, false);
				}, null);

				// The address has spaces around it, no scheme and a trailing slash, yet the action
				// is expected to reach the listener at /IQSWS/IQSWebService.asmx.
				Session session = NewSession("WEBSERVICEADDRESS", " 127.0.0.1:" + port + "/IQSWS/ ");
				// VerifyWebService returns Success whatever it finds; the outcome is in
				// INVALIDWEBSERVICE, "0" here, and ClosingMessageBoxes must give 0.
				Assert.Equal(0, ClosingMessageBoxes(() => Assert.Equal(ActionResult.Success, CustomActions.VerifyWebService(session))));
				Assert.Equal("0", session["INVALIDWEBSERVICE"]);
				Assert.Equal("/IQSWS/IQSWebService.asmx", requested);
			}
		}

		[Fact]
		public void VerifyWebServiceRejectsAnAddressWithNoAnswer()
		{
			// Nothing is expected to listen on loopback port 1, so the request fails. The action
			// still returns Success, but it sets INVALIDWEBSERVICE to "1" and ClosingMessageBoxes
			// gives 1.
			Session session = NewSession("WEBSERVICEADDRESS", "127.0.0.1:1/IQSWS");
			Assert.Equal(1, ClosingMessageBoxes(() => Assert.Equal(ActionResult.Success, CustomActions.VerifyWebService(session))));
			Assert.Equal("1", session["INVALIDWEBSERVICE"]);
		}

		[Fact]
		public void GetApplicationPoolsOffersTheIQSPool()
		{
			Session session = NewSession();
			Assert.Equal(ActionResult.Success, CustomActions.GetApplicationPools(session));
			Assert.Equal("10", session["IIS_MAJOR_VERSION"]);
			// The expected layout is the target property, then 10 and 5, then one value#text entry
			// per pool, with entries joined by |.
			Assert.Equal("APP_POOL#10#5|IQSWebPool#IQSWebPool", session["AI_COMBOBOX_DATA"]);
			Assert.Equal("IQSWebPool", session["APP_POOL"]);
		}

		[Fact]
		public void GetWebSitesListsTheSitesAndDefaultsToTheFirst()
		{
			Session session = NewSession("WEB_SITE", "");
			Assert.Equal(ActionResult.Success, CustomActions.GetWebSites(session));
			// Sites are listed by name alone after the same header. An empty WEB_SITE is replaced
			// with the first one listed, Default Web Site.
			Assert.Equal("WEB_SITE#10#5|Default Web Site|Intranet", session["AI_COMBOBOX_DATA"]);
			Assert.Equal("Default Web Site", session["WEB_SITE"]);
		}

		[Fact]
		public void CreateCertificatePassPhraseMakesAPassPhrase()
		{
			Session session = NewSession("APPDIR", AppDir);
			// The pass phrase is 15 letters or digits. IRWIN_CERT_EXISTS stays unset when no
			// certificate file exists.
			Assert.Equal(ActionResult.Success, CustomActions.CreateCertificatePassPhrase(session));
			Assert.Matches(new Regex("^[A-Za-z0-9]{15}$"), session["IRWINPASSWORD"]);
			Assert.Null(session["IRWIN_CERT_EXISTS"]);
		}

		[Fact]
		public void CreateCertificateWritesACertificateThatOpensOnlyWithThePassPhrase()
		{
			// Without IRWINPASSWORD the action fails.
			Assert.Equal(ActionResult.Failure, CustomActions.CreateCertificate(NewSession("APPDIR", AppDir)));

			Session session = NewSession("APPDIR", AppDir, "IRWINPASSWORD", "Pass1phrase2IQS");
			Assert.Equal(ActionResult.Success, CustomActions.CreateCertificate(session));
			string pfx = Path.Combine(Root, "IQS", "App_Data", "IRWINCertificate.pfx");
			// X509Certificate2 opens the PKCS#12 file with the right password and throws
			// CryptographicException with any other.
			Assert.True(new X509Certificate2(pfx, "Pass1phrase2IQS").HasPrivateKey);
			Assert.Throws<CryptographicException>(() => new X509Certificate2(pfx, "another"));
			// KeyGenerator writes its PEM key into the same folder as the .pfx, and exactly one
			// such file is expected there.
			Assert.Single(Directory.GetFiles(Path.GetDirectoryName(pfx), "*.pem"));
		}

		[Fact]
		public void AnExistingCertificateIsKept()
		{
			// The placeholder .pfx is not a real certificate. Both actions must keep it and the
			// given pass phrase, and set IRWIN_CERT_EXISTS to "1".
			Directory.CreateDirectory(Path.Combine(Root, "IQS", "App_Data"));
			File.WriteAllText(Path.Combine(Root, "IQS", "App_Data", "IRWINCertificate.pfx"), "kept");
			Session session = NewSession("APPDIR", AppDir, "IRWINPASSWORD", "unused");
			Assert.Equal(ActionResult.Success, CustomActions.CreateCertificatePassPhrase(session));
			Assert.Equal(ActionResult.Success, CustomActions.CreateCertificate(session));
			Assert.Equal("unused", session["IRWINPASSWORD"]);
			Assert.Equal("1", session["IRWIN_CERT_EXISTS"]);
			Assert.Equal("kept", File.ReadAllText(Path.Combine(Root, "IQS", "App_Data", "IRWINCertificate.pfx")));
		}
	}
}
