using System;
using System.Collections;

namespace Zenmero
{
	/// <summary>
	/// DynamicGatewayErrors object contains all the current error 
	/// information that has been collected up to the point of its call.
	/// Each error record within is in the form of:
	/// 
	///    type - type of error (compile, system, runtime, etc........)
	///    description - description of the error.
	///    location - where the error occurred
	/// </summary>
	public class DynamicGatewayErrors
	{
		/// <summary>
		/// Always equals m_errorArray.Count, since addError is the only writer of both; the index
		/// checks below rely on it.
		/// </summary>
		private int m_errorCount;
		private ArrayList m_errorArray;

		/// <summary>
		/// ErrorRecord is a public structure defined inside the errors class.
		/// The layout of the struct closely resembles the layout of other 
		/// ErrorRecord structs used throughout Statit.
		/// </summary>
		public struct ErrorRecord
		{
			/// <summary>
			/// The field is named type, but the runner also stores compiler error numbers or
			/// exception messages here.
			/// </summary>
			public string m_errorType;
			public string m_desc;
			/// <summary>
			/// -1 when no line applies; compile errors store the compiler's reported line, which
			/// counts the prepended header text too.
			/// </summary>
			public int    m_location;

			public ErrorRecord(string errorType, string desc, int loc)
			{
				m_errorType = errorType;
				m_desc      = desc;
				m_location  = loc;
			}
		}

		/// <summary>
		/// DynamicGatewayErrors() constructor - initializes class with base information
		/// </summary>
		public DynamicGatewayErrors()
		{
			m_errorCount = 0;
			m_errorArray = new ArrayList();
		}

		/// <summary>
		/// Number of errors collected so far.
		/// </summary>
		public int errorCount
		{
			get {
				return m_errorCount;
			}
		}

		/// <summary>
		/// addError() - adds an error record to the structure.
		/// </summary>
		/// <param name="errorType">Type of error - Compile, System, Runtime, General</param>
		/// <param name="description">Description of the error, or null.</param>
		/// <param name="location">Location of error - If applicable, the line number within the .NET code
		///	that generated the error. -1 if not used.</param>
		public void addError(string errorType, string description, int location)
		{
			// Records are never removed, so the list only grows until the owning runner drops this
			// object.
			ErrorRecord record = new ErrorRecord(errorType, description, location);
			m_errorArray.Add(record);
			m_errorCount++;
		}

		/// <summary>
		/// Error Type for the passed in index.
		/// </summary>
		/// <param name="index">index for the error you wish to know the type for.</param>
		public string errorType(int index)
		{
			// An out-of-range index, negative or too large, returns null instead of throwing, so
			// callers can't tell it apart from a stored null type.
			if(index < m_errorCount && index >= 0)
			{
				return ((ErrorRecord)m_errorArray[index]).m_errorType;
			}
			else
			{
				return null;
			}
		}
		
		/// <summary>
		/// Error  description for the passed in index. 
		/// </summary>
		/// <param name="index">Index of the error you wish the description for.</param>
		public string description(int index)
		{
			if(index < m_errorCount && index >= 0)
			{
				return ((ErrorRecord)m_errorArray[index]).m_desc;
			}
			else
			{
				// A record may also hold a null description, so null here doesn't prove the index
				// was bad.
				return null;
			}
		}

		/// <summary>
		/// Location for the error at the passed in index.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public int location(int index)
		{
			if(index < m_errorCount && index >= 0)
			{
				return ((ErrorRecord)m_errorArray[index]).m_location;
			}
			else
			{
				// Same sentinel as an unused location, so -1 doesn't show whether the index was
				// valid.
				return -1;
			}
		}
	}
}
