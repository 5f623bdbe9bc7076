using System;
using System.IO;

namespace Zenmero.Examples
{
	/// <summary>
	/// Host plays the host program's part: it runs a script file through RunDotNetMacro and prints
	/// the errors recorded, one to a line. It is also the host object that scripts are given.
	/// </summary>
	public class Host : SWDotNet.ISWDotNet
	{
		/// <summary>
		/// Host.exe language Namespace.Class.Method scriptFile [timeoutMs] [assemblyFile ...]
		/// </summary>
		static int Main(string[] args)
		{
			if(args.Length < 3)
			{
				Console.Error.WriteLine("usage: Host.exe <language> <Namespace.Class.Method> <script file> [timeout ms] [assembly file ...]");
				return 2;
			}

			// The install folder is this program's own, where DotNetScripting.dll and SWDotNet.dll lie.
			string installDir = Path.GetDirectoryName(typeof(Host).Assembly.Location) + Path.DirectorySeparatorChar;
			int timeout = args.Length > 3 ? int.Parse(args[3]) : -1;

			RunDotNetMacro macro = new RunDotNetMacro();
			macro.init(args[0], new Host(), timeout, installDir, "");
			if(macro.getErrors() == null)
			{
				try
				{
					for(int i = 4; i < args.Length; i++)
						macro.addAssemblyRef(args[i]);

					macro.run(args[1], File.ReadAllText(args[2]));
				}
				catch(DynamicGatewayException)
				{
				}
			}

			DynamicGatewayErrors errors = macro.getErrors();
			int count = errors == null ? 0 : errors.errorCount;
			for(int i = 0; i < count; i++)
				Console.WriteLine(errors.errorType(i) + " | " + errors.description(i) + " | " + errors.location(i));
			macro.cleanUp();
			return count > 0 ? 1 : 0;
		}
	}
}
