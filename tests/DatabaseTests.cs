using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace InstallUtility.Tests
{
	/// <summary>
	/// Jobs that open a SqlConnection, against the SQL Server stand-in with login iqs and database IQS.
	/// </summary>
	public class DatabaseTests : TestMachine
	{
		/// <summary>
		/// Holds a semicolon, so a connection string must quote it, as Execute does.
		/// </summary>
		private const string Password = "S3cret;pw";
		private readonly string dataFolder;
		private readonly string server;
		private readonly Process standIn;

		public DatabaseTests()
		{
			dataFolder = Path.Combine(Root, "data");
			Directory.CreateDirectory(dataFolder);
			File.WriteAllBytes(Path.Combine(dataFolder, "IQS.db"), new byte[0]);
			DirectoryInfo bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
			string dll = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "stubs", "SqlServer", "bin", bin.Parent.Name, "net10.0", "SqlServer.dll");
			standIn = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" 0 \"" + dataFolder + "\" iqs \"" + Password + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			server = standIn.StandardOutput.ReadLine().Replace("listening on ", "");
		}

		public override void Dispose()
		{
			standIn.Kill();
			standIn.WaitForExit();
			base.Dispose();
		}

		private Session DatabaseSession(string database, string password)
		{
			return NewSession("SQLSERVER", server, "SQLDATABASE", database, "SQLUSERNAME", "iqs", "SQLPASSWORD", password, "APPDIR", AppDir);
		}

		private void Execute(string sql, params string[] namesAndValues)
		{
			using (SqlConnection connection = new SqlConnection("Data Source=" + server + ";Initial Catalog=IQS;User ID=iqs;Password=\"" + Password + "\""))
			using (SqlCommand command = new SqlCommand(sql, connection))
			{
				for (int i = 0; i < namesAndValues.Length; i += 2)
				{
					command.Parameters.AddWithValue(namesAndValues[i], namesAndValues[i + 1]);
				}
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void VerifyDatabaseGivesTheStepOfTheStoredVersion()
		{
			Execute("CREATE TABLE IqsProperties (PropertyName NVARCHAR(50), PropertyValue NVARCHAR(50))");
			Execute("INSERT INTO IqsProperties (PropertyName, PropertyValue) VALUES (@name, @value)", "@name", "Database Version", "@value", "7.1.3|V7.1.3");
			Session session = DatabaseSession("IQS", Password);
			// The stored version "7.1.3|V7.1.3" must give step 16. Below, a database without
			// IqsProperties is still valid and gives step 0.
			Assert.Equal(0, ClosingMessageBoxes(() => Assert.Equal(ActionResult.Success, CustomActions.VerifyDatabase(session))));
			Assert.Equal("0", session["INVALIDDATABASE"]);
			Assert.Equal("16", session["IQSVERSION"]);

			File.WriteAllBytes(Path.Combine(dataFolder, "EMPTY.db"), new byte[0]);
			session = DatabaseSession("EMPTY", Password);
			Assert.Equal(ActionResult.Success, CustomActions.VerifyDatabase(session));
			Assert.Equal("0", session["INVALIDDATABASE"]);
			Assert.Equal("0", session["IQSVERSION"]);
		}

		[Fact]
		public void VerifyDatabaseRejectsAWrongPassword()
		{
			Session session = DatabaseSession("IQS", "wrong");
			Assert.Equal(1, ClosingMessageBoxes(() => Assert.Equal(ActionResult.Success, CustomActions.VerifyDatabase(session))));
			Assert.Equal("1", session["INVALIDDATABASE"]);
		}

		[Fact]
		public void ConfigureWebServiceWebConfigWritesAConnectionThatConnects()
		{
			Assert.Equal(ActionResult.Success, CustomActions.ConfigureWebServiceWebConfig(DatabaseSession("IQS", Password)));
			XmlDocument web = new XmlDocument();
			web.Load(WebConfigPath);
			using (SqlConnection connection = new SqlConnection(web.SelectSingleNode("//connectionStrings/add[@name='IQSWebDBConnection']/@connectionString").Value))
			{
				connection.Open();
			}

			Session session = NewSession("APPDIR", AppDir);
			Assert.Equal(ActionResult.Success, CustomActions.GetExistingConnectionString(session));
			Assert.Equal(server, session["SQLSERVER"]);
			Assert.Equal("IQS", session["SQLDATABASE"]);
			Assert.Equal("iqs", session["SQLUSERNAME"]);
			Assert.Equal(Password, session["SQLPASSWORD"]);
		}

		[Fact]
		public void ConfigureWebServiceWebConfigLeavesTheWebConfigOnAWrongPassword()
		{
			Assert.Equal(ActionResult.Failure, CustomActions.ConfigureWebServiceWebConfig(DatabaseSession("IQS", "wrong")));
			// A failed login must leave the web.config exactly as WebConfig holds it.
			Assert.Equal(WebConfig, File.ReadAllText(WebConfigPath));
		}
	}
}
