using System;
using Resonance.EKKR;

namespace EkkrExample
{
	/// <summary>
	/// Opens the fiscal register on the given port with CRC on, stores a value, reads it back,
	/// shows the message of a refused command and closes.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: mono EkkrExample.exe <port>");
				return 2;
			}
			using (var ekkr = new Connection { Port = args[0], CRC = true, Log = Console.Out })
			{
				ekkr.Open(TimeSpan.FromSeconds(5));
				ekkr.Command("NAME Касса №1");
				Console.WriteLine("NAME = " + ekkr.GetValue("NAME").Trim());
				try
				{
					ekkr.Command("ZZZZ");
				}
				catch (EkkrOperationErrorException e)
				{
					Console.WriteLine(e.Message);
				}
				ekkr.Close();
			}
			return 0;
		}
	}
}
