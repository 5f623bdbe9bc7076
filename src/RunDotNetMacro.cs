using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.CSharp;

namespace Zenmero
{
	/// <summary>
	/// RunDotNetMacro() is the central class within this component. It contains
	/// all the methods necessary to take a user's script and compile and run it.
	/// It is utilized in the following order:
	/// 
	///  1. init() - will create the compilers, instances, and error structures 
	///              needed for accepting code at runtime.
	///  2. run(text) - given a user's source code, will create/run the script and
	///              populate the error structure if errors are encountered.
	///  3. clean() - cleans up the data structures and garbage collects.
	///  
	/// </summary>
	public class RunDotNetMacro
	{
		// language we are using
		private string m_language = null;

		// compiler instance
		private ICodeCompiler       m_compiler = null;

		// errors
		private DynamicGatewayErrors m_errors = null;
		
		// compilation parameters
		private CompilerParameters   m_compileParams = null;

		// timeout interval - default is forever
		private int m_timeoutInterval = Timeout.Infinite;
		// current thread executing script 
		private Thread         m_currentThread = null;

		// Statit interface reference
		private SWDotNet.ISWDotNet m_Statit = null;

		/// <summary> 
		/// If a user doesn't supply their own headers, we will use these
		/// default ones. Note that only headers for SWDotNet and Zenmero
		/// are supplied.
		/// </summary>
		static private string s_cSharpHeader = " using System;  using SWDotNet;  using Zenmero; ";
		/// <summary>
		/// Prepended with no newline and ended by the statement separator ':', so a user script's
		/// own Imports or Class lines come after these on line 1 and still compile.
		/// </summary>
		static private string s_vbNetHeader  = " Imports System , SWDotNet , Zenmero : "; 
		
		/// <summary>
		/// Code header that is used when compiling within this class.  This is the header
		/// that will be used for the appropriate code type, unless a user-defined header exists.
		/// </summary>
		private string m_codeHeader  = null;

		/// <summary>
		/// RunDotNetMacro() constructor - must call init before use.
		/// </summary>
		public RunDotNetMacro()
		{
		}

		/// <summary>
		/// init() initializes class for use. 
		/// </summary>
		/// <param name="lang">language type - either vb.net, or csharp.net.</param>
		/// <param name="statitRef">Passed in reference to the Statit instance.</param>
		/// <param name="timeoutInterval">Timeout interval - determines the length of time a user script will run.</param>
		/// <param name="statitInstallDir">Path description where statit was installed on the local machine.</param>
		/// <param name="compTempDir">Path description of a temporary directory for debugging.</param>
		public void init(string lang, SWDotNet.ISWDotNet statitRef, int timeoutInterval, string statitInstallDir, string compTempDir)
		{
			m_language = lang;
			m_timeoutInterval = timeoutInterval;

			try
			{
				m_Statit = statitRef;

				// The match ignores case but not spaces; any other string records an error and
				// leaves m_compiler null.
				if(lang.ToLower().CompareTo("vb.net") == 0)
				{
					// VB
					Microsoft.VisualBasic.VBCodeProvider vbProvider = new Microsoft.VisualBasic.VBCodeProvider();
					m_compiler = vbProvider.CreateCompiler();
					m_codeHeader = s_vbNetHeader;
				}
				else if(lang.ToLower().CompareTo("csharp.net") == 0)
				{
					// CSharp
					Microsoft.CSharp.CSharpCodeProvider cSharpProvider = new Microsoft.CSharp.CSharpCodeProvider();
					m_compiler = cSharpProvider.CreateCompiler();
					m_codeHeader = s_cSharpHeader;
				}
				else
				{
					if (m_errors == null)
						m_errors = new DynamicGatewayErrors();

					m_errors.addError("Unsupported .NET language.", "Language = " + lang,-1);
					// Returns before m_compileParams is set, so a later addAssemblyRef records an
					// error and throws.
					return;
				}

				// instantiate compilation parameters
				m_compileParams = new CompilerParameters();

				// only want to execute in memory and not create an exe
				m_compileParams.GenerateInMemory = true;
				m_compileParams.GenerateExecutable = false;

				// A null compTempDir throws here, and the catch below records it as an init error.
				if(compTempDir.Length > 0)
				{
					// useful for debugging - set by a TestConfig file in Statit's install dir.
					m_compileParams.TempFiles = new TempFileCollection(compTempDir, false);
				}
				
				// statitInstallDir is joined directly, so it must end in a path separator.
				m_compileParams.ReferencedAssemblies.Add(statitInstallDir + "SWDotNet.dll");
				m_compileParams.ReferencedAssemblies.Add(statitInstallDir + "DotNetScripting.dll");
				m_compileParams.ReferencedAssemblies.Add("System.dll");
				m_compileParams.ReferencedAssemblies.Add("System.Windows.Forms.dll");
				m_compileParams.ReferencedAssemblies.Add("mscorlib.dll");

			}
			catch (Exception e)
			{
				if (m_errors == null)
					m_errors = new DynamicGatewayErrors();

				// Stores the message as the error type and the source as the description, the
				// reverse of the usual field use.
				m_errors.addError(e.Message, e.Source,-1);
			}
			catch 
			{
				if (m_errors == null)
					m_errors = new DynamicGatewayErrors();

				m_errors.addError("Unknown Gateway Initialization Error", null,-1);
			}
		}
		
		/// <summary>
		/// timeoutCallback() is a method that is generated when a timeout occurs.  This method
		/// will be called in the case that a user script attempts to execute past the 
		/// timeout interval. If so, the thread running the user script is aborted.
		/// </summary>
		public void timeoutCallback(Object state)
		{
			// m_currentThread is set only while a script method runs, and run clears it under this
			// lock, so a timer firing after that does nothing.
			lock(this)
			{
				if(m_currentThread != null)
				{
					if (m_errors == null)
					m_errors = new DynamicGatewayErrors();

					m_errors.addError("User script timed out", null,-1);
					// Abort raises ThreadAbortException on the script thread, the caller's own; run's
					// catches record it and reset the abort, so the caller gets the gateway exception.
					m_currentThread.Abort();
				}
			}
		}

		/// <summary>
		/// run() - compiles the passed in code, given it as a compiler, and
		/// instance information. The user script is then executed and errors
		/// are populated.  The start location is passed in so any UDM library
		/// containing multiple functions can be called.
		/// </summary>
		/// <param name="runFunc">User script start location.</param>
		/// <param name="text">User script code</param>
		public void run(string runFunc, string text)
		{
			try
			{
				// A header with no separator is prepended, so error lines count from the joined
				// text.
				string codeText = m_codeHeader + text;

				// compile the user's source
				CompilerResults results = m_compiler.CompileAssemblyFromSource
					(m_compileParams, codeText);

				// if no errors, run it
				if(results.Errors.HasErrors == false)
				{
					// create an instance of the macro object from the assembly
					// generated from compilation

					Assembly scriptAssembly =  results.CompiledAssembly;

					string runType    = null; // the fully qualified name of the macro object
					string runMethod  = null; // the name of the method
					object runInstance = null; // instance of the object

					// get the run function - must end in .[method name]
					int     index;
					// Splits on the last dot, e.g. "MyNs.Macro.Go" gives type "MyNs.Macro" and
					// method "Go"; a leading dot or no dot leaves runInstance null.
					index = runFunc.LastIndexOf('.');
					if(index > 0)
					{
						runType = new string(runFunc.ToCharArray(), 0, index);
						runMethod = new string(runFunc.ToCharArray(), index + 1, runFunc.Length - index - 1);

						// create instance only if the run type and method are non-zero in length.
						if(runType.Length > 0 && runMethod.Length > 0)
							runInstance = scriptAssembly.CreateInstance(runType);
					}
					
					// make sure they supplied the method that needs to run.
					if(runInstance != null)
					{
						// block to set up for this script
						m_currentThread = Thread.CurrentThread;
						Timer t = null;

						// Zero or a negative value means no timer, so the script may run with no
						// limit.
						if(m_timeoutInterval > 0)
						{
							TimerCallback tc = new TimerCallback(timeoutCallback);
							// Fires once after m_timeoutInterval ms; the period Timeout.Infinite
							// turns off repeating.
							t = new Timer(tc,m_Statit, m_timeoutInterval, Timeout.Infinite);
						}

						try 
						{
							MethodInfo runMethodReflectionInfo;

							// see if the method 'StatitInit' exists - passing in the SWDotNet
							// interface - so any class that wants it can get it.
							runMethodReflectionInfo = runInstance.GetType().GetMethod("StatitInit");
							// StatitInit is optional; a script class that defines it gets the
							// Statit reference before its start method runs.
							if(runMethodReflectionInfo != null)
							{
								object[] parameters = new object[1];
								parameters[0] = m_Statit;
								runMethodReflectionInfo.Invoke(runInstance, parameters);
							}

							// Including Static lets a static start method run; Invoke then ignores
							// runInstance.
							BindingFlags bFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static;

							// get the run method and invoke run on it!
							runMethodReflectionInfo = runInstance.GetType().GetMethod(runMethod, bFlags);
							// A missing method gives null here, and the call throws
							// NullReferenceException, which lands in the general catch.
							runMethodReflectionInfo.Invoke(runInstance, null);
						}
						catch
						{
							// Clearing the thread and disposing the timer before rethrowing keeps
							// a late timeout from aborting the caller's thread after the script
							// has ended.
							lock(this)
								m_currentThread = null;
							if(t != null)
								t.Dispose();
							throw;
						}

						// get rid of timeout on return.
						lock(this)
							m_currentThread = null;
						if (t != null)
							t.Dispose();
					}
					else
					{
						// silly user didn't supply the start...!!!
						if (m_errors == null)
							m_errors = new DynamicGatewayErrors();
						// runType and runMethod are null when runFunc has no usable dot, so the
						// message shows just "." there.
						m_errors.addError("User script does not contain the start point:  " + runType + "." + runMethod + "()", null, -1);
					}
				}
				else
				{
					// if compile time errors occurred  form an err info list to pass to statit
					if (m_errors == null)
						m_errors = new DynamicGatewayErrors();

					// A summary record goes first, followed by one record per compiler diagnostic,
					// warnings included.
					m_errors.addError("Error compiling " + m_language + " script.", null,-1);
					int max = results.Errors.Count;
					for (int i=0; i < max;i++)
					{
						CompilerError err = results.Errors[i];
						m_errors.addError(err.ErrorNumber, err.ErrorText, err.Line);
					}
				}
				
			}
			catch (TargetInvocationException e)
			{
				// exception thrown by the call of a method that was aborted prematurely.
				if (m_errors == null)
					m_errors = new DynamicGatewayErrors();
				// Exceptions thrown by the script arrive wrapped by Invoke; the inner exception
				// has the user's message and stack.
				m_errors.addError("Runtime error in " + m_language + " script: \r\n" + e.InnerException.Message, e.InnerException.Source + "\r\n" + e.InnerException.StackTrace, -1);
				if(e.InnerException is ThreadAbortException)
					Thread.ResetAbort();
			}
			catch (Exception e)
			{
				if (m_errors == null)
					m_errors = new DynamicGatewayErrors();

				m_errors.addError("Internal Error while attempting to execute " + m_language + " script.", e.Message, -1);
				// a timeout's abort stops here, so the caller's thread goes on.
				if(e is ThreadAbortException)
					Thread.ResetAbort();
			}
			catch 
			{
				if (m_errors == null)
					m_errors = new DynamicGatewayErrors();

				m_errors.addError("Unknown Internal Error while attempting to execute " + m_language + " script.", null ,-1);
			}
			
			// Errors are never cleared between runs, so once any error is recorded every later run
			// throws until cleanUp.
			if(m_errors != null)
				throw new DynamicGatewayException();
		}

		/// <summary>
		/// addAssemblyRef() is called by a caller which wants an additional assembly 
		/// reference to its own class.
		/// </summary>
		/// <param name="assyRef">assembly filename.</param>
		public void addAssemblyRef(string assyRef)
		{
			try 
			{
				if(m_compileParams != null)
				{
					m_compileParams.ReferencedAssemblies.Add(assyRef);
				}
				else
				{
					if (m_errors == null)
						m_errors = new DynamicGatewayErrors();

					m_errors.addError("Error trying to add assembly reference before initialization.", null,-1);
				}
			}
			catch (TargetInvocationException e)
			{
				// exception thrown by the call of a method that was aborted prematurely.
				if (m_errors == null)
					m_errors = new DynamicGatewayErrors();
				m_errors.addError("Runtime error in " + m_language + " script.", e.InnerException.StackTrace, -1);
			}
			catch (Exception e)
			{
				if (m_errors == null)
					m_errors = new DynamicGatewayErrors();

				m_errors.addError("Internal Error while attempting to execute " + m_language + " script.", e.Message, -1);
			}
			catch 
			{
				if (m_errors == null)
					m_errors = new DynamicGatewayErrors();

				m_errors.addError("Unknown Internal Error while attempting to execute " + m_language + " script.", null ,-1);
			}			
			// Like run, this also throws when errors are left over from an earlier call.
			if(m_errors != null)
				throw new DynamicGatewayException();
		}

		/// <summary>
		/// clean() cleans up the class if the user wishes.
		/// </summary>
		public void cleanUp()
		{
			// clean up
			m_language = null;
			// Afterwards init must be called again; run would otherwise fail on the null compiler.
			m_compiler = null;
			m_Statit   = null;
			m_errors   = null;
			m_compileParams = null; 

			System.GC.Collect();
		}

		/// <summary>
		/// getErrors() returns the errors structure to the caller.
		/// </summary>
		public DynamicGatewayErrors getErrors()
		{
			return m_errors;
		}


	}
}
