/*
 * Builds a throwaway Windows and IIS setup for tests and cleans it up after each test. The static
 * constructor runs once, before the first instance. It points the registry at a temporary store
 * and records IIS 10 there. Each instance then writes a fresh application folder and an
 * applicationHost.config under its own temporary root, and points the IIS_APPLICATIONHOST_CONFIG
 * environment variable at that config. NewSession and ClosingMessageBoxes help tests build
 * property input and run actions that show dialogs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallUtility.Tests
{
	/// <summary>
	/// The machine that the custom actions read: IIS 10 in the registry, an applicationHost.config with the
	/// application IQS at APPDIR, and the application's web.config.
	/// </summary>
	public abstract class TestMachine : IDisposable
	{
		protected const string WebConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings><add key=""IQSWSAddress"" value=""http://iqshost/IQSWS/IQSWebService.asmx"" /></appSettings>
  <connectionStrings><add name=""IQSWebDBConnection"" connectionString=""Data Source=dbhost;Initial Catalog=IQS;User ID=iqs;Password=secret"" /></connectionStrings>
  <system.web><compilation debug=""true"" /></system.web>
  <system.webServer><httpProtocol><customHeaders><add name=""X-UA-Compatible"" value=""IE=8"" /></customHeaders></httpProtocol></system.webServer>
  <runtime><enforceFIPSPolicy enabled=""true"" /></runtime>
</configuration>";

		/// <summary>
		/// A new GUID in "N" form (32 hex digits, no dashes) gives each instance its own root
		/// folder.
		/// </summary>
		protected readonly string Root = Path.Combine(Path.GetTempPath(), "iqs-" + Guid.NewGuid().ToString("N"));
		protected readonly string AppDir;
		protected readonly string WebConfigPath;
		protected readonly string HostConfigPath;

		static TestMachine()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "iqs-registry"));
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\InetStp"))
			{
				key.SetValue("MajorVersion", 10);
				key.SetValue("MinorVersion", 0);
			}
			Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
		}

		protected TestMachine()
		{
			string appFolder = Path.Combine(Root, "IQS");
			Directory.CreateDirectory(appFolder);
			// The trailing backslash is appended by hand, so AppDir ends with "\" whatever the
			// platform's separator is.
			AppDir = appFolder + "\\";
			WebConfigPath = Path.Combine(appFolder, "web.config");
			HostConfigPath = Path.Combine(Root, "applicationHost.config");
			File.WriteAllText(WebConfigPath, WebConfig);
			File.WriteAllText(HostConfigPath, @"<?xml version=""1.0"" encoding=""UTF-8""?>
<configuration><system.applicationHost>
  <applicationPools><add name=""DefaultAppPool"" /><add name=""IQSWebPool"" /></applicationPools>
  <sites>
    <site name=""Default Web Site"">
      <application path=""/"" applicationPool=""DefaultAppPool""><virtualDirectory path=""/"" physicalPath=""/srv/www"" /></application>
      <application path=""/IQS"" applicationPool=""IQSWebPool""><virtualDirectory path=""/"" physicalPath=""" + appFolder + @""" /></application>
    </site>
    <site name=""Intranet""><application path=""/"" applicationPool=""DefaultAppPool""><virtualDirectory path=""/"" physicalPath=""/srv/intranet"" /></application></site>
  </sites>
</system.applicationHost></configuration>");
			// This is set last, once the file it names exists.
			Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", HostConfigPath);
		}

		public virtual void Dispose()
		{
			// Only the folder is removed; the registry values and the environment variable stay
			// set.
			Directory.Delete(Root, true);
		}

		protected static Session NewSession(params string[] namesAndValues)
		{
			Session session = new Session();
			// Arguments are read in name/value pairs, so ("A","1","B","2") sets A to 1 and B to 2.
			// An odd count throws when it reads the missing value.
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				session[namesAndValues[i]] = namesAndValues[i + 1];
			}
			return session;
		}

		/// <summary>
		/// Runs action, closing each message box that it opens, and gives how many were closed.
		/// </summary>
		protected static int ClosingMessageBoxes(Action action)
		{
			int closed = 0;
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += (sender, e) =>
				{
					// The forms are copied to a list first, because closing a form changes
					// Application.OpenForms while the loop is walking it.
					foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
					{
						form.Close();
						closed++;
					}
				};
				timer.Start();
				// The timer only ticks while a message loop is pumping, such as during a modal
				// dialog. Disposing the timer at the end of the using block stops later ticks.
				action();
			}
			return closed;
		}
	}
}
