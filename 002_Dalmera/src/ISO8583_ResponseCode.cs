/*
 * Wraps an ISO 8583 response code in a value type that converts implicitly from int and explicitly
 * back to int, and builds its text by looking the value up in a small table of known codes.
 */
using System.Collections.Generic;

namespace Dalmera.Терминал
{
	// http://www.orbcomm.com/web_services/Service_BankMessagingWebService-ResponseCodes-RESTful.aspx

	public struct ISO8583_ResponseCode
	{
		public readonly int Value;

		private ISO8583_ResponseCode(int code)
		{
			Value = code;
		}

		public static implicit operator ISO8583_ResponseCode(int code)
		{
			return new ISO8583_ResponseCode(code);
		}

		public static explicit operator int(ISO8583_ResponseCode code)
		{
			return code.Value;
		}

		public string Description
		{
			get
			{	string description;
				if (well_known_error_codes.TryGetValue(Value, out description))
					return description;
				// Codes missing from the table fall back to the number padded to two digits, so 5
				// yields "Код ответа: 05".
				return string.Format("Код ответа: {0:D2}", Value);
			}
		}

		public override string ToString()
		{
			string description;
			if (well_known_error_codes.TryGetValue(Value, out description))
				return string.Format("Код ответа: {0:D2} ({1})", Value, description);
			return string.Format("Код ответа: {0:D2}", Value);
		}

		private static readonly Dictionary<int, string> well_known_error_codes = new Dictionary<int, string>() {
			{ 0, "Операция завершена успешно" },
			{ 12, "Недопустимая транзакция" },
		};
	}
}
