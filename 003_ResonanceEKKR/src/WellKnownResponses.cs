/*
 * Sorts register response texts by lookup in a fixed table: each known text is either an error or
 * an info state and has a description, while unknown texts and null count as neither and have
 * none.
 */
using System.Collections.Generic;

namespace Resonance.EKKR
{
	/// <summary>
	/// Известные ответы ЭККР: состояния и ошибки
	/// </summary>
	internal static class WellKnownResponses
	{
		class Response
		{
			public bool IsError;
			public string Description;
		}

		static readonly Dictionary<string, Response> responses = new Dictionary<string, Response>
		{
			{ "WAIT", new Response { Description = "Команда принята, выполняется" } },
			{ "READY", new Response { Description = "ЭККР готов к приёму команды" } },
			{ "DONE", new Response { Description = "Команда выполнена успешно" } },
			{ "SOFTBLOCK", new Response { IsError = true, Description = "Ошибка связи, ЭККР заблокирован" } },
		};

		static Response find(string text)
		{
			Response r;
			// Dictionary.TryGetValue throws on a null key, so null is checked first.
			return text != null && responses.TryGetValue(text, out r) ? r : null;
		}

		public static bool IsError(string text)
		{
			var r = find(text);
			// A text not in the table, such as SUMM5, gives false here and from IsInfo too.
			return r != null && r.IsError;
		}

		public static bool IsInfo(string text)
		{
			var r = find(text);
			return r != null && !r.IsError;
		}

		public static string GetDescription(string text)
		{
			var r = find(text);
			return r == null ? null : r.Description;
		}
	}
}
