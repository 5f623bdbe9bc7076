// Stand-in for SWDotNet.dll, the host program's own interface assembly, which is not here.
// The library only hands an ISWDotNet on to scripts and calls none of its members, so it has none;
// the host program implements it.
namespace SWDotNet
{
	/// <summary>
	/// The host program's object, given to RunDotNetMacro.init() and on to a script's StatitInit().
	/// </summary>
	public interface ISWDotNet
	{
	}
}
