/*
 * Holds a transaction's invoice number, auth code, RRN and receipt text; only Receipt can be set
 * outside the assembly.
 */
using System;
using NLog;

namespace Dalmera.Терминал
{
	public class TransactionInfo
	{
		public uint InvoiceNumber { get; internal set; }
		public string AuthCode    { get; internal set; }
		public string RRN         { get; internal set; }
		public string Receipt     { get; set; }

		public override string ToString()
		{
			return "Invoice #{0}, AuthCode:{1}, RRN:{2}".FormatWith(InvoiceNumber, AuthCode, RRN);
		}
	}
}
