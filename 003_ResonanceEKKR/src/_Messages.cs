/*
 * Defines the exceptions raised when talking to the ЭККР and the framing of its request and
 * response packets. A RequestMessage turns its Text into a packet made of StartByte, the encoded
 * text, a length byte, StopByte and an optional two-byte CRC. A ResponseMessage checks the same
 * layout, read backwards from the end of a received segment, and decodes the text. When a check
 * fails it raises EkkrConnectionException or EkkrCrcException with the raw bytes attached.
 * Received messages are gathered into a ResponseMessageList, which reports success when a DONE
 * message is present and sorts errors and status lines through WellKnownResponses.
 * EkkrOperationErrorException carries a request and such a list, and builds its message from the
 * list's errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using NLog;

namespace Resonance.EKKR
{
	/// <summary>
	/// Исключение ЭККР
	/// </summary>
	[Serializable]
	public class EkkrException : Exception
	{
		public EkkrException()
		{
		}

		public EkkrException(string message)
			: base(message)
		{
		}

		public EkkrException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected EkkrException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Данные пакета, при обработке которого произошла ошибка
		/// </summary>
		public byte[] RawData { get; internal set; }
	}

	/// <summary>
	/// Исключение связи с ЭККР
	/// </summary>
	[Serializable]
	public class EkkrConnectionException : EkkrException
	{
		public EkkrConnectionException()
			: base("Ошибка связи с ЭККР")
		{
		}

		public EkkrConnectionException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// A null message falls back to the default connection-error text, while the single-string
		/// constructor passes the message through unchanged.
		/// </summary>
		public EkkrConnectionException(string message, Exception inner)
			: base(message ?? "Ошибка связи с ЭККР", inner)
		{
		}

		protected EkkrConnectionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Команда которая была передана ККМу в момент возникновения ошибки, если она известна
		/// </summary>
		public string EkkrCommand { get; set; }
	}

	/// <summary>
	/// Исключение CRC
	/// </summary>
	[Serializable]
	public class EkkrCrcException : EkkrConnectionException
	{
		/// <summary>
		/// Chains to the string constructor, so the default CRC text still passes through
		/// EkkrConnectionException.
		/// </summary>
		public EkkrCrcException()
			: this("Получен некорректный пакет, ошибка CRC")
		{
		}

		public EkkrCrcException(string message)
			: base(message)
		{
		}

		public EkkrCrcException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected EkkrCrcException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Исключение таймаутов операций
	/// </summary>
	[Serializable]
	public class EkkrOperationTimeoutException : EkkrConnectionException
	{
		public EkkrOperationTimeoutException()
			: base("Время ожидания завершения операции истекло")
		{
		}

		public EkkrOperationTimeoutException(string message)
			: base(message)
		{
		}

		public EkkrOperationTimeoutException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected EkkrOperationTimeoutException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Исключение отсутствия коммуникации с ЭККР
	/// </summary>
	[Serializable]
	public class EkkrDisconnectedException : EkkrConnectionException
	{
		public EkkrDisconnectedException()
			: base("Нет связи с ЭККР")
		{
		}

		public EkkrDisconnectedException(string message)
			: base(message)
		{
		}

		public EkkrDisconnectedException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected EkkrDisconnectedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Исключение отсутствия коммуникации с ЭККР
	/// </summary>
	[Serializable]
	public class EkkrConnectionLostException : EkkrConnectionException
	{
		/// <summary>
		/// Uses the same default text as EkkrDisconnectedException, so the two can be told apart
		/// only by their type.
		/// </summary>
		public EkkrConnectionLostException()
			: base("Нет связи с ЭККР")
		{
		}

		public EkkrConnectionLostException(string message)
			: base(message)
		{
		}

		public EkkrConnectionLostException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected EkkrConnectionLostException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Исключение при невыполнении операции
	/// </summary>
	[Serializable]
	public class EkkrOperationErrorException : EkkrException
	{
		public EkkrOperationErrorException()
		{
		}

		public EkkrOperationErrorException(string message)
			: base(message)
		{
		}

		public EkkrOperationErrorException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// The message is built by fmt from the request and the response, and both are kept so that
		/// ToString can print them.
		/// </summary>
		public EkkrOperationErrorException(RequestMessage request, ResponseMessageList response)
			: base(fmt(request, response))
		{
			Request = request;
			Response = response;
		}

		public EkkrOperationErrorException(string message, RequestMessage request, ResponseMessageList response)
			: base(message)
		{
			Request = request;
			Response = response;
		}

		protected EkkrOperationErrorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Атрибуты блока запроса
		/// </summary>
		public RequestMessage Request { get; private set; }

		/// <summary>
		/// Атрибуты блока ответа
		/// </summary>
		public ResponseMessageList Response { get; private set; }

		/// <summary>
		/// Only the first four characters of the request text are quoted, and a null text or one
		/// shorter than four gives the generic wording. For example, request "OPEN 1234" with one
		/// error response gives "Ошибка при обработке команды 'OPEN': " followed by that error's
		/// description. Errors are rendered with ToString(false, true), which gives the description
		/// without the raw response text, and several errors are joined with ", ".
		/// </summary>
		private static string fmt(RequestMessage request, ResponseMessageList response)
		{
			if (response != null)
			{
				var msg = response.Where(r => r.IsError).Select(r => r.ToString(false, true)).Join(", ");
				if (request != null && request.Text != null && request.Text.Length >= 4)
					return "Ошибка при обработке команды '" + request.Text.Substring(0, 4) + "': " + msg;
				else
					return "Ошибка при обработке команды: " + msg;
			}
			else
			{
				if (request != null && request.Text != null && request.Text.Length >= 4)
					return "Ошибка при обработке команды '" + request.Text.Substring(0, 4) + "'";
				else
					return "Ошибка при обработке команды";
			}
		}

		/// <summary>
		/// Prints the request text and the list in its braced form before the base text, which
		/// holds the message and the stack trace.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Запрос: {0}\r\nОтвет: {1}\r\n\r\n{2}", Request, Response, base.ToString());
		}
	}

	/// <summary>
	/// Исключение при неверном пароле
	/// </summary>
	[Serializable]
	public class EkkrOperationBadPasswordException : Exception
	{
		/// <summary>
		/// Derives from Exception rather than EkkrException, so a handler that catches
		/// EkkrException does not catch this one.
		/// </summary>
		public EkkrOperationBadPasswordException()
		{
		}

		public EkkrOperationBadPasswordException(string message)
			: base(message)
		{
		}

		public EkkrOperationBadPasswordException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected EkkrOperationBadPasswordException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Исключение при повреждении данных ЭККР
	/// </summary>
	[Serializable]
	public class EkkrDataException : EkkrException
	{
		public EkkrDataException()
			: base("Данные ЭККР повреждены")
		{
		}

		public EkkrDataException(string message)
			: base(message)
		{
		}

		public EkkrDataException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected EkkrDataException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Исключение возникающее в процессе тестирования
	/// </summary>
	[Serializable]
	public class DebugException : Exception
	{
		public DebugException() {}
		public DebugException(string message) : base(message) { }
		public DebugException(string message, Exception inner) : base(message, inner) { }
		protected DebugException(
		  System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// Набор ответных сообщений ЭККР - `группа`.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Diagnostics.DebuggerNonUserCode]
	public class ResponseMessageList : IEnumerable<ResponseMessage>
	{
		/// <summary>
		/// Messages are kept in the order they were added, and enumeration, Errors and Info all
		/// keep that order.
		/// </summary>
		private readonly List<ResponseMessage> messages = new List<ResponseMessage>();

		/// <summary>
		/// Each message is wrapped in braces and they are concatenated, for example "{DONE}" or
		/// "{A}{B}". Error messages appear with their description, through
		/// ResponseMessage.ToString.
		/// </summary>
		public override string ToString()
		{
			if (Count == 0)
				return "(нет данных)";

			var message = "";
			foreach (var msg in this)
				message += string.Format("{{{0}}}", msg);
			return message;
		}

		/// <summary>
		/// Needs an exact text match; ContainsMessageStartsWith below matches on a prefix only.
		/// </summary>
		public bool ContainsMessage(string msg)
		{
			return this.Any(m => m.Text == msg);
		}

		public bool ContainsMessageStartsWith(string msg)
		{
			return this.Any(m => m.Text.StartsWith(msg));
		}

		/// <summary>
		/// Ошибки
		/// </summary>
		public IList<ResponseMessage> Errors
		{
			get
			{
				// Builds a new list on each call, so changing the returned list does not change
				// this set.
				var errors = from msg in messages where msg.IsError select msg;
				return errors.ToList();
			}
		}

		/// <summary>
		/// Состояние
		/// </summary>
		public IList<ResponseMessage> Info
		{
			get
			{
				var info = from msg in messages where WellKnownResponses.IsInfo(msg.Text) select msg;
				return info.ToList();
			}
		}

		/// <summary>
		/// Получить первое сообщение, начинающееся с подстроки
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		public ResponseMessage GetMessageStartsWith(string msg)
		{
		    // Returns the first match in arrival order. A missing message is raised as
		    // EkkrConnectionException rather than returned as null.
		    var res = this.FirstOrDefault(m => m.Text.StartsWith(msg));
		    if (res != null)
		        return res;
		    else
		        throw new EkkrConnectionException("Ответ ЭККР не содержит сообщения " + msg);
		}

		public void Add(ResponseMessage msg)
		{
			messages.Add(msg);
		}

		public int Count { get { return messages.Count; } }

		/// <summary>
		/// Если список содержит сообщение DONE - операция прошла успешно
		/// </summary>
		public bool IsSuccessful { get { return messages.Exists(m => m.Text == "DONE"); } }

		#region IEnumerable<ResponseMessage> Members

		public IEnumerator<ResponseMessage> GetEnumerator()
		{
			return messages.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return messages.GetEnumerator();
		}

		#endregion
	}

	/// <summary>
	/// Сообщение ЭККР
	/// </summary>
	public abstract class Message
	{
		/// <summary>
		/// These two values frame every packet. StopByte is also the threshold from which request
		/// text bytes are replaced.
		/// </summary>
		internal const byte StartByte = 253;
		internal const byte StopByte = 254;

		/// <summary>
		/// Starts from 0, applies no final inversion and folds each byte in from ofs through
		/// ofs+len-1 using shifts rather than a table. An empty range (len 0) returns 0. Both
		/// GetBytes and process_packet rely on this routine, so changing it breaks framing in both
		/// directions.
		/// </summary>
		protected static UInt16 ComputeCRC(byte[] data, int ofs, int len)
		{
			unchecked
			{
				ushort crc = 0;
				for (int i = ofs; i < ofs + len; i++) {
					crc ^= data[i];
					var tmp = (ushort)((crc ^ (crc << 4)) & 0xFF);
					crc = (ushort)((crc >> 8) ^ (tmp << 8) ^ (tmp << 3) ^ (tmp >> 4));
				}
				return crc;
			}
		}

		protected Message() { }

		/// <summary>
		/// Two StartBytes followed by four StopBytes, built from the constants above.
		/// </summary>
		public static readonly byte[] EmptyPacket = new byte[] { StartByte, StartByte, StopByte, StopByte, StopByte, StopByte };
	}

	/// <summary>
	/// Сообщение ЭККР запроса
	/// </summary>
	public class RequestMessage : Message
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Текст запроса
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Layout: StartByte, the encoded text, a length byte, StopByte, then two CRC bytes if crc
		/// is true. For "ABCD" this gives 7 bytes, or 9 with the CRC, and the length byte is 5.
		/// Text must be set, since a null Text fails at the length check.
		/// </summary>
		public byte[] GetBytes(bool crc)
		{
			var text = Text;

			// The 4 to 252 range is checked on characters, before encoding.
			if (text.Length < 4 || text.Length > 252)
				throw new EkkrConnectionException("Значение Text должно быть от 4 до 252 символов");

			var textBin = Connection.Encoding.GetBytes(text);
			// Bytes from StopByte up are replaced; a text byte equal to it could be taken for the
			// end of the packet.
			for (int i = 0; i < textBin.Length; i++)
				if (textBin[i] >= StopByte)
					textBin[i] = 0x20; //	служебные байты заменяются пробелом

			// One byte each for StartByte, the length byte and StopByte, plus two for the CRC.
			var data = new byte[1 + textBin.Length + 1 + 1 + (crc ? 2 : 0)];

			var ofs = 0;
			data[ofs++] = StartByte;

			textBin.CopyTo(data, ofs);
			ofs += textBin.Length;

			// Text byte count plus one, which equals the offset of the length byte itself;
			// process_packet checks the same relation.
			data[ofs++] = (byte)(textBin.Length + 1);
			data[ofs++] = StopByte;

			// The CRC covers StartByte through StopByte. BitConverter writes it in machine byte
			// order, which matches the BitConverter.ToUInt16 read in process_packet.
			if (crc)
				BitConverter.GetBytes(ComputeCRC(data, 0, ofs)).CopyTo(data, ofs);
			return data;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Сообщение ЭККР ответа
	/// </summary>
	public class ResponseMessage : Message
	{
		/// <summary>
		/// Chosen at construction and decides whether the last two bytes of a packet are read as a
		/// checksum.
		/// </summary>
		private bool crc;

		public ResponseMessage()
		{
		}

		/// <summary>
		/// Parsing happens in the constructor, so a packet that fails any check throws and produces
		/// no message.
		/// </summary>
		public ResponseMessage(ArraySegment<byte> pkt, bool crc)
		{
			this.crc = crc;
			process_packet(pkt);
		}

		/// <summary>
		/// Sets the text without any packet checks.
		/// </summary>
		public ResponseMessage(string text)
		{
			Text = text;
		}

		/// <summary>
		/// A separate copy, so later writes to the receive buffer do not change the exception's
		/// RawData.
		/// </summary>
		private byte[] copyData(ArraySegment<byte> pkt)
		{
			var rawData = new byte[pkt.Count];
			Buffer.BlockCopy(pkt.Array, pkt.Offset, rawData, 0, pkt.Count);
			return rawData;
		}

		private void process_packet(ArraySegment<byte> pkt)
		{
			var data = pkt.Array;

			//	первый байт должен быть equal StartByte или ошибка
			if (data[pkt.Offset] != StartByte)
			{
				// Only this failure puts a hex dump in the message text; the later checks attach
				// the bytes as RawData instead.
				throw new EkkrConnectionException(string.Format("Некорректный пакет, отсутствует начальный байт (пакет: {0})", raw_packet_dump(pkt)));
			}

			// Offsets are counted from the end of the segment. For a 9-byte packet with crc at
			// offset 0, StopByte is at 6, the length byte at 5 and the last text byte at 4. The
			// length byte must then be 5, the CRC is computed over bytes 0 to 6 and compared with
			// bytes 7 and 8, and the text is decoded from bytes 1 to 4.
			int stop_ofs = crc ? pkt.Offset + pkt.Count - 3 : pkt.Offset + pkt.Count - 1;
			int len_ofs = crc ? pkt.Offset + pkt.Count - 4 : pkt.Offset + pkt.Count - 2;
			int text_ofs = crc ? pkt.Offset + pkt.Count - 5 : pkt.Offset + pkt.Count - 3;

			//	последний байт должен быть равен StopByte
			if (data[stop_ofs] != StopByte)
			{
				throw new EkkrConnectionException("Некорректный пакет, отсутствует конечный байт") { RawData = copyData(pkt) };
			}

			//	проверка пакета по длине пакета
			if (data[len_ofs] != text_ofs + 1 - pkt.Offset)
			{
				throw new EkkrConnectionException("Некорректный пакет, некорректная длина пакета") { RawData = copyData(pkt) };
			}

			//	проверка по контрольной сумме
			if (crc)
				if (ComputeCRC(data, pkt.Offset, pkt.Count - 2) != BitConverter.ToUInt16(data, pkt.Offset + pkt.Count - 2))
				{
					// A wrong checksum raises EkkrCrcException, a subtype of
					// EkkrConnectionException, so handlers for connection errors catch it as well.
					throw new EkkrCrcException() { RawData = copyData(pkt) };
				}

			//	получаем текст
			Text = Connection.Encoding.GetString(data, pkt.Offset + 1, text_ofs - pkt.Offset);
		}

		//	возвращает все байты пакета в шестнадцетиричном представлении
		private string raw_packet_dump(ArraySegment<byte> pkt)
		{
			// Produces hyphen-separated hex pairs, for example "FD-..-FE".
			return BitConverter.ToString(pkt.Array, pkt.Offset, pkt.Count);
		}

		/// <summary>
		/// Текст сообщения
		/// </summary>
		public string Text { get; private set; }

		/// <summary>
		/// An error text gets its WellKnownResponses description appended in parentheses; other
		/// texts are returned as they are.
		/// </summary>
		public override string ToString()
		{
			if (IsError)
				return string.Format("{0} ({1})", Text, WellKnownResponses.GetDescription(Text));
			else
				return Text;
		}

		/// <summary>
		/// The flags only affect error messages; any other message returns its Text. For an error,
		/// (false, true) gives the description alone, as fmt uses, and (false, false) gives an
		/// empty string.
		/// </summary>
		public string ToString(bool showErrorResponse, bool ShowErrorDescription)
		{
			if (IsError)
			{
				var error = showErrorResponse ? Text : null;
				var errorDescription = ShowErrorDescription ? WellKnownResponses.GetDescription(Text) : null;
				if (showErrorResponse)
					if (ShowErrorDescription)
						return string.Format("{0} ({1})", error, errorDescription);
					else
						return error;
				else
					if (ShowErrorDescription)
						return errorDescription;
					else
						return string.Empty;
			}
			else
				return Text;
		}

		/// <summary>
		/// Является ли текст сообщения ошибкой
		/// </summary>
		public bool IsError { get { return WellKnownResponses.IsError(Text); } }

		/// <summary>
		/// A message is equal to another ResponseMessage or to a string that has the same Text; any
		/// other object is unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is ResponseMessage)
				return Text == obj.toType<ResponseMessage>().Text;
			else if (obj is string)
				return Text == (string)obj;
			else
				return false;
		}

		/// <summary>
		/// Hashes the Text to stay consistent with Equals, so Text must not be null here.
		/// </summary>
		public override int GetHashCode()
		{
			return Text.GetHashCode();
		}
	}
}
