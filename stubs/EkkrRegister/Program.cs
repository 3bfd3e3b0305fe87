// Stand-in for the fiscal register (a device that can't be had here), for the tests and the
// example: serves one end of a pseudo-terminal pair in the register's framing. A frame is 0xFD,
// the text in code page 866, one length byte (text bytes + 1), 0xFE and, in CRC mode, two CRC
// bytes, little-endian. A wake-up 'U' is answered with READY; CSIN1/CSIN0 switch the CRC mode;
// every other command reads or stores a named value (the first four characters name it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Helpers.Resonance;

namespace EkkrRegister
{
	static class Program
	{
		const byte StartByte = 0xFD, StopByte = 0xFE;
		static readonly Encoding cp866 = Encoding.GetEncoding(866);
		static readonly Dictionary<string, string> values = new Dictionary<string, string>();
		static Stream input, output;
		static bool crc;

		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: mono EkkrRegister.exe <pty>");
				return 2;
			}
			input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
			Console.WriteLine("ready");
			for (int b; (b = input.ReadByte()) >= 0; )
			{
				if (b == 'U')
					send(false, "READY");
				else if (b == StartByte)
					serve_frame();
			}
			return 0;
		}

		static void serve_frame()
		{
			var frame = new List<byte> { StartByte };
			int b;
			do
			{
				if ((b = input.ReadByte()) < 0)
					return;
				frame.Add((byte)b);
			} while (b != StopByte && frame.Count < 256);

			var text = text_of(frame);
			if (text == "CSIN1" || text == "CSIN0")
			{
				send(false, "WAIT", "DONE", "READY");
				crc = text == "CSIN1";
				return;
			}
			if (crc)
			{
				int lo = input.ReadByte(), hi = input.ReadByte();
				if (CRC.Get(frame.ToArray()) != (lo | hi << 8))
					text = null;
			}
			if (text == null || text.Length < 4)
			{
				send(crc, "READY");
				return;
			}

			var name = text.Substring(0, 4);
			if (text.Length > 4)
				values[name] = text.Substring(4);
			string value;
			if (values.TryGetValue(name, out value))
				send(crc, "WAIT", name + value, "DONE", "READY");
			else
				send(crc, "WAIT", "READY");
		}

		/// <summary>
		/// The text of a frame that ends in its stop byte with the right length byte; null otherwise.
		/// </summary>
		static string text_of(List<byte> frame)
		{
			int n = frame.Count;
			if (n < 3 || frame[n - 1] != StopByte || frame[n - 2] != n - 2)
				return null;
			return cp866.GetString(frame.ToArray(), 1, n - 3);
		}

		static void send(bool with_crc, params string[] texts)
		{
			var all = new MemoryStream();
			foreach (var text in texts)
			{
				var bytes = new List<byte> { StartByte };
				bytes.AddRange(cp866.GetBytes(text));
				bytes.Add((byte)(bytes.Count));
				bytes.Add(StopByte);
				if (with_crc)
					bytes.AddRange(BitConverter.GetBytes(CRC.Get(bytes.ToArray())));
				all.Write(bytes.ToArray(), 0, bytes.Count);
			}
			output.Write(all.ToArray(), 0, (int)all.Length);
			output.Flush();
		}
	}
}
