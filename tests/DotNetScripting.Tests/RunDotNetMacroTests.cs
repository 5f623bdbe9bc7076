/*
 * These tests drive RunDotNetMacro the way a host program does: init() with a language, this class
 * as host object, a timeout, the install folder and a compiler folder; then run() with a start
 * point and script text; then getErrors(). The run helper captures what a script prints and
 * swallows the gateway exception, so a test can check output and recorded errors separately. One
 * runner can run several scripts, but its recorded errors persist across runs until cleanUp() and
 * a new init().
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Zenmero.Tests
{
	/// <summary>
	/// Calls RunDotNetMacro as a host program does. The tests share Console.Out, so they stay in
	/// this one class, which xunit runs one test at a time.
	/// </summary>
	public class RunDotNetMacroTests : SWDotNet.ISWDotNet
	{
		// The test host's base folder has no trailing separator, and init() needs one.
		static private string s_installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

		/// <summary>
		/// Passing this as the host object is why scripts that print their host's type name print
		/// RunDotNetMacroTests.
		/// </summary>
		private RunDotNetMacro init(string lang, int timeout = -1, string compTempDir = "")
		{
			RunDotNetMacro macro = new RunDotNetMacro();
			macro.init(lang, this, timeout, s_installDir, compTempDir);
			return macro;
		}

		/// <summary>
		/// Runs the script and returns what it printed; a DynamicGatewayException leaves the
		/// errors in the runner.
		/// </summary>
		private string run(RunDotNetMacro macro, string start, string text)
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			// Console.Out is swapped so that Console.WriteLine inside the compiled script writes
			// into the StringWriter.
			Console.SetOut(output);
			try
			{
				macro.run(start, text);
			}
			catch(DynamicGatewayException)
			{
			}
			// Restoring the real writer lets the next capture start from the console again.
			Console.SetOut(console);
			return output.ToString();
		}

		/// <summary>
		/// This is a known-good script with one instance start (Go) and one static start (Stat),
		/// each printing one word.
		/// </summary>
		private const string s_printer = "namespace N { public class C { public void Go() { Console.WriteLine(\"go\"); } public static void Stat() { Console.WriteLine(\"stat\"); } } }";

		[Fact]
		public void cSharpScriptRunsInstanceAndStaticStart()
		{
			RunDotNetMacro macro = init("csharp.net");
			Assert.Equal("go\n", run(macro, "N.C.Go", s_printer));
			Assert.Equal("stat\n", run(macro, "N.C.Stat", s_printer));
			// Two successful runs on one runner leave no errors at all.
			Assert.Null(macro.getErrors());
		}

		[Fact]
		public void vbScriptWithItsOwnImportsOrClassFirstRuns()
		{
			// Before the header's separator, either first line failed with BC30205 at line 1.
			string script = "Public Class C\n Public Sub Go()\n  Console.WriteLine(\"vb\")\n End Sub\nEnd Class\n";
			// The same class body runs with an Imports line in front and without one, and under
			// two spellings of the language name.
			Assert.Equal("vb\n", run(init("VB.Net"), "C.Go", "Imports System.Text\n" + script));
			Assert.Equal("vb\n", run(init("vb.net"), "C.Go", script));
		}

		[Fact]
		public void hostObjectReachesStatitInitAndStatitWorkspace()
		{
			string script = "namespace N { public class A { ISWDotNet m_s; public void StatitInit(ISWDotNet s) { m_s = s; } public void Go() { Console.WriteLine(m_s.GetType().Name); } }"
				+ " public class B : StatitWorkspace { public void Go() { Console.WriteLine(Statit.GetType().Name); } } }";
			RunDotNetMacro macro = init("csharp.net");
			// Both routes reach the same host object: StatitInit receives it, and the
			// StatitWorkspace base exposes it as Statit.
			Assert.Equal("RunDotNetMacroTests\n", run(macro, "N.A.Go", script));
			Assert.Equal("RunDotNetMacroTests\n", run(macro, "N.B.Go", script));
		}

		[Fact]
		public void compileErrorsRecordSummaryThenEachDiagnosticAndThrow()
		{
			RunDotNetMacro macro = init("csharp.net");
			// The script has both faults on its second line: a string assigned to an int and a
			// call to an undefined foo.
			DynamicGatewayException e = Assert.Throws<DynamicGatewayException>(() => macro.run("N.C.Go", "namespace N { public class C {\n public void Go() { int x = \"a\"; foo(); } } }"));
			Assert.Equal(unchecked((int)0x80024AA7), e.HResult);
			DynamicGatewayErrors errors = macro.getErrors();
			// Three entries are one summary followed by one entry per compiler diagnostic.
			Assert.Equal(3, errors.errorCount);
			Assert.Equal("Error compiling csharp.net script.", errors.errorType(0));
			Assert.Equal("CS0029", errors.errorType(1));
			Assert.Contains("foo", errors.description(2));
			// Location 2 counts lines of the script text as given.
			Assert.Equal(2, errors.location(2));
		}

		[Fact]
		public void runtimeErrorRecordsMessageSourceAndStack()
		{
			RunDotNetMacro macro = init("csharp.net");
			run(macro, "N.C.Go", "namespace N { public class C { public void Go() { throw new InvalidOperationException(\"boom\"); } } }");
			// The exception message follows the fixed prefix after a CR LF pair, and the
			// description carries a stack trace naming the method.
			Assert.Equal("Runtime error in csharp.net script: \r\nboom", macro.getErrors().errorType(0));
			Assert.Contains("N.C.Go", macro.getErrors().description(0));
		}

		[Fact]
		public void missingStartRecordsStartPointOrInternalError()
		{
			// A missing class keeps the name in the message, a name without dots leaves namespace
			// and class empty, and a missing method on an existing class is reported as an
			// internal error.
			string[,] cases = {
				{ "N.D.Go", "User script does not contain the start point:  N.D.Go()" },
				{ "Go", "User script does not contain the start point:  .()" },
				{ "N.C.Nope", "Internal Error while attempting to execute csharp.net script." } };
			for(int i = 0; i < cases.GetLength(0); i++)
			{
				// Each case uses a fresh runner because errors from an earlier case would
				// otherwise remain.
				RunDotNetMacro macro = init("csharp.net");
				Assert.Equal("", run(macro, cases[i, 0], s_printer));
				Assert.Equal(cases[i, 1], macro.getErrors().errorType(0));
			}
		}

		[Fact]
		public void timeoutAbortsALongScriptButNotAShortOne()
		{
			// The timeout aborts the calling thread, which still ends with the gateway exception;
			// a thread of its own keeps an abort that escapes run from reaching the test runner.
			RunDotNetMacro macro = init("csharp.net", 1500);
			DateTime start = DateTime.Now;
			Exception caught = null;
			Thread runner = new Thread(delegate()
			{
				try
				{
					macro.run("N.C.Go", "namespace N { public class C { public void Go() { while(true) {} } } }");
				}
				catch(Exception e)
				{
					caught = e;
				}
			});
			runner.Start();
			runner.Join();
			Assert.IsType<DynamicGatewayException>(caught);
			// With a 1.5 s timeout, the lower bound shows the run really waited and the upper
			// bound is a loose cap.
			Assert.InRange((DateTime.Now - start).TotalSeconds, 1, 30);
			Assert.Equal("User script timed out", macro.getErrors().errorType(0));

			// A script that ends in time leaves no timer behind to abort the caller later.
			macro = init("csharp.net", 300);
			Assert.Equal("go\n", run(macro, "N.C.Go", s_printer));
			// Sleeping for twice the 300 ms timeout gives a leftover timer time to fire.
			Thread.Sleep(600);
			Assert.Null(macro.getErrors());
		}

		[Fact]
		public void unsupportedLanguageIsRecorded()
		{
			RunDotNetMacro macro = init("python");
			// init() itself records the error, so no run is needed.
			Assert.Equal("Unsupported .NET language.", macro.getErrors().errorType(0));
			Assert.Equal("Language = python", macro.getErrors().description(0));
		}

		[Fact]
		public void extraReferenceServesScriptsAfterInitOnly()
		{
			RunDotNetMacro macro = init("csharp.net");
			macro.addAssemblyRef("System.Xml.dll");
			Assert.Equal("x\n", run(macro, "N.C.Go", "namespace N { public class C { public void Go() { var d = new System.Xml.XmlDocument(); d.LoadXml(\"<a>x</a>\"); Console.WriteLine(d.DocumentElement.InnerText); } } }"));

			// This runner never had init() called.
			macro = new RunDotNetMacro();
			Assert.Throws<DynamicGatewayException>(() => macro.addAssemblyRef("System.Xml.dll"));
			Assert.Equal("Error trying to add assembly reference before initialization.", macro.getErrors().errorType(0));
		}

		[Fact]
		public void errorsListGivesNullOrMinusOneOutOfRange()
		{
			DynamicGatewayErrors errors = init("python").getErrors();
			Assert.Equal(1, errors.errorCount);
			// The single entry has no location, so its location is -1, while indexes 1 and -1 are
			// out of range.
			Assert.Equal(-1, errors.location(0));
			Assert.Null(errors.errorType(1));
			Assert.Null(errors.description(-1));
			Assert.Equal(-1, errors.location(1));
		}

		[Fact]
		public void errorsStayUntilCleanUpAndInitAgain()
		{
			RunDotNetMacro macro = init("csharp.net");
			run(macro, "N.D.Go", s_printer);
			// A valid script now fails too, because the start-point error from the run before is
			// still recorded.
			Assert.Throws<DynamicGatewayException>(() => macro.run("N.C.Go", s_printer));

			macro.cleanUp();
			Assert.Null(macro.getErrors());
			macro.init("csharp.net", this, -1, s_installDir, "");
			Assert.Equal("go\n", run(macro, "N.C.Go", s_printer));
			Assert.Null(macro.getErrors());
		}

		[Fact]
		public void debugFolderGetsTheCompilersFilesAndNullIsAnInitError()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			string seen = "";
			// Watching for created .cs files shows that the compiler writes its source into the
			// given folder.
			FileSystemWatcher watcher = new FileSystemWatcher(dir, "*.cs");
			watcher.Created += delegate(object o, FileSystemEventArgs e) { seen += e.Name; };
			watcher.EnableRaisingEvents = true;
			Assert.Equal("go\n", run(init("csharp.net", -1, dir), "N.C.Go", s_printer));
			// Watcher events arrive asynchronously, so this polls for up to 50 × 100 ms = 5 s.
			for(int i = 0; i < 50 && seen == ""; i++)
				Thread.Sleep(100);
			watcher.Dispose();
			Directory.Delete(dir, true);
			Assert.EndsWith(".cs", seen);

			// Unlike an empty string, a null compiler folder is an init error.
			Assert.Equal(1, init("csharp.net", -1, null).getErrors().errorCount);
		}
	}
}
