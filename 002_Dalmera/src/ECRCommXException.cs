/*
 * Exception that carries a numeric error code and an ISO 8583 response code, both set only within
 * the assembly.
 */
using System;

namespace Dalmera.Терминал
{
	public class ECRCommXException : Exception
	{
		public ECRCommXException(string error_message) : base(error_message) {}

		public int ErrorCode { get; internal set; }
		public ISO8583_ResponseCode ResponseCode { get; internal set; }
	}
}
