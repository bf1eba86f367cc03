// Does the Windows Installer's part for one custom action: Runner.exe ACTION PROPERTY=value ...
// makes a session with those properties, calls that [CustomAction] of CustomActions, and prints
// the result and every session property.
using System;
using System.Reflection;
using InstallUtility;
using Microsoft.Deployment.WindowsInstaller;

class Program
{
	static int Main(string[] args)
	{
		MethodInfo action = args.Length > 0 ? typeof(CustomActions).GetMethod(args[0]) : null;
		if (action == null || !action.IsDefined(typeof(CustomActionAttribute)))
		{
			Console.Error.WriteLine("usage: Runner.exe CUSTOM_ACTION [PROPERTY=value ...]");
			return 2;
		}

		Session session = new Session();
		for (int i = 1; i < args.Length; i++)
		{
			int equals = args[i].IndexOf('=');
			session[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
		}

		ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });
		Console.WriteLine(result);
		foreach (string property in session.PropertyNames)
		{
			Console.WriteLine(property + "=" + session[property]);
		}
		return 0;
	}
}
