/*
 * Exception that carries a numeric error code with its message; the message-only constructor sets
 * the code to -1.
 */
using System;

namespace CBFS_Storage
{
	public class ESolFSError : Exception
	{
		protected int m_ErrorCode;
		public int ErrorCode { get { return m_ErrorCode; } }
	
		public ESolFSError(string Message, int ErrorCode) : base(Message)
		{
			m_ErrorCode = ErrorCode;
		}
	
		public ESolFSError(String Message) : base(Message)
		{
			m_ErrorCode = -1;
		}
	}
}
