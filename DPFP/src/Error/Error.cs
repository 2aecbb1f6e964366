using System;

namespace DPFP.Error
{
	/// <summary>
	/// Error codes carried by the exceptions of the library. Codes that a native RC_ code names
	/// take its value, so native results can be cast to this type.
	/// </summary>
	public enum ErrorCodes : int
	{
		/// <summary>Unspecified failure (E_FAIL).</summary>
		DPFPOBJ_E_GENERIC = unchecked( ( int )0x80004005 ),
		/// <summary>An argument is not valid (E_INVALIDARG).</summary>
		DPFPOBJ_E_INVALIDARG = unchecked( ( int )0x80070057 ),
		/// <summary>The library could not be initialized (RC_NO_INIT).</summary>
		DP_INITIALIZATION_FAILURE = -1,
		/// <summary>A parameter is not valid (RC_INVALIDPARAM).</summary>
		INVALID_PARAMETER = -2,
		/// <summary>Memory or a context could not be allocated (RC_NOMEMORY).</summary>
		DP_ALLOCATE_FAILURE = -7,
		/// <summary>Internal failure of the reader library (RC_INTERNAL).</summary>
		INTERNAL_ERROR = -8,
		/// <summary>The feature set is not of the expected length (RC_FEATLENTOOSHORT).</summary>
		DP_FTR_LEN_TOO_SHORT = -16,
		/// <summary>The feature set purpose is not valid (RC_INVALIDFTRSTYPE).</summary>
		DP_BAD_FTR_TYPE = -29,
		/// <summary>The reader is not available.</summary>
		DEVICE_ABORT = -101,
		/// <summary>A parameter of a processing call is not valid.</summary>
		DP_INVALID_PARAMETER = -102,
		/// <summary>No feature set or template could be made from the data.</summary>
		DP_NO_FEATURE = -103
	}

	/// <summary>
	/// The exception thrown by the library. It carries the error code and a message.
	/// </summary>
	public class DPFPObjectException : Exception
	{
		private ErrorCodes _ErrorCode;

		/// <summary>
		/// Creates the exception with its code, its message and the exception that caused it.
		/// </summary>
		public DPFPObjectException( ErrorCodes ErrorCode, string Message, Exception InnerException )
			: base( Message, InnerException )
		{
			_ErrorCode = ErrorCode;
		}

		/// <summary>
		/// Gets the error code.
		/// </summary>
		public ErrorCodes ErrorCode
		{
			get { return _ErrorCode; }
		}
	}

	/// <summary>
	/// Raises the library's exceptions. Each method always throws.
	/// </summary>
	public static class ExceptionFactory
	{
		/// <summary>
		/// Throws a DPFPObjectException with the code and message.
		/// </summary>
		public static void Throw( ErrorCodes ErrorCode, string Message )
		{
			throw new DPFPObjectException( ErrorCode, Message, null );
		}

		/// <summary>
		/// Throws a DPFPObjectException with the code and message, caused by InnerException.
		/// </summary>
		public static void Throw( Exception InnerException, ErrorCodes ErrorCode, string Message )
		{
			throw new DPFPObjectException( ErrorCode, Message, InnerException );
		}
	}
}
