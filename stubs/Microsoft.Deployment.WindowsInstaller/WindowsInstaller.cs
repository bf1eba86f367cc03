// Stand-in for the Windows Installer API (Microsoft.Deployment.WindowsInstaller), which no machine here has.
// It holds only what the custom actions call: a session is a plain table of named properties that the
// caller (the example runner, or a test) fills and reads back.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
	public enum ActionResult
	{
		Success,
		Failure,
		NotExecutedOrSuspended
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class CustomActionAttribute : Attribute
	{
	}

	public class InstallerException : Exception
	{
		public InstallerException(string message) : base(message)
		{
		}
	}

	public class Session
	{
		private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

		/// <summary>
		/// A property that was never set reads null.
		/// </summary>
		public string this[string property]
		{
			get { return properties.TryGetValue(property, out string value) ? value : null; }
			set { properties[property] = value; }
		}

		/// <summary>
		/// The names of the properties set so far, for the runner to print.
		/// </summary>
		public IEnumerable<string> PropertyNames
		{
			get { return properties.Keys; }
		}
	}
}
