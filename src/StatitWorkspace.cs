namespace Zenmero
{
	/// <summary>
	/// NOTE!!!
	/// THIS CLASS IS NOW OBSOLETE!!!! 
	/// NO SUPPORT FUNCTIONS RELATING TO COLLECTING DATA FROM STATIT
	/// ARE INTENDED TO BE DESIGNED FOR THIS GATEWAY.
	/// 
	/// StatitWorkspace is an object that encapsulates a Statit instance.
	/// This instance is created by the Gateway component that uses this
	/// assembly.  
	/// 
	/// </summary>
	public class StatitWorkspace
	{
		/// <summary>
		/// Set only through StatitInit; stays null until that is called, so script code reading it
		/// earlier sees null.
		/// </summary>
		public SWDotNet.ISWDotNet Statit;

		public void StatitInit(SWDotNet.ISWDotNet s)
		{
			Statit = s;
		}
		public StatitWorkspace()
		{
		}
	}
}
