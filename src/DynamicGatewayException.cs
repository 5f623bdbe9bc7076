using System;

namespace Zenmero
{
	/// <summary>
	/// DynamicGatewayException is an exception class subclassed from 
	/// the standard System exception class. If, during the running of 
	/// a user script, errors are encountered, a Dynamic Gateway 
	/// Exception will be thrown; the errors collected up to that point
	/// are available from the macro runner.
	/// </summary>
	public class DynamicGatewayException : Exception 
	{
		/// <summary>
		/// Above int.MaxValue, so assigning it to the signed HResult needs the unchecked cast,
		/// which yields a negative int.
		/// </summary>
		public const uint E_DYNAMIC_GATEWAY_ERROR = 0x80024AA7;

		/// <summary>
		/// Carries no message; the details live in the error list that the macro runner holds, not
		/// in this exception.
		/// </summary>
		public DynamicGatewayException()
		{
			// set exception HResult to an error code that
			// is used by Statit to declare an error with .NET code
			// in the Dynamic Gateway.
			HResult = unchecked((int)DynamicGatewayException.E_DYNAMIC_GATEWAY_ERROR);
		}
	}
}
