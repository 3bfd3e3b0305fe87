using System;
using System.Diagnostics;
using System.IO;
using Helpers;
using Resonance.EKKR;
using Xunit;

public class BuildTests
{
	static string capture(Func<TextWriter> get, Action<TextWriter> set, Action a)
	{
		var old = get();
		var w = new StringWriter();
		set(w);
		try { a(); } finally { set(old); }
		return w.ToString();
	}

	[Fact]
	public void Ignore_swallows_and_writes_to_the_chosen_output()
	{
		Action boom = () => { throw new InvalidOperationException("boom"); };
		var listener = new StringWriter();
		var tl = new TextWriterTraceListener(listener);
		Trace.Listeners.Add(tl);
		try
		{
			var outText = capture(() => Console.Out, Console.SetOut, () => Exceptions.Ignore(boom, IgnoreFlags.ConsoleWriteLine));
			Assert.Equal("InvalidOperationException: boom", outText.Trim());

			var errText = capture(() => Console.Error, Console.SetError, () => Exceptions.Ignore(boom, IgnoreFlags.ConsoleErrWriteLine | IgnoreFlags.Verbose));
			Assert.Contains("InvalidOperationException: boom", errText);

			var silent = capture(() => Console.Out, Console.SetOut, () => Exceptions.Ignore(boom, false));
			Assert.Equal("", silent);

			Exceptions.Ignore(boom);
			tl.Flush();
			// Debug.Print is compiled only into DEBUG builds of Helpers.
#if DEBUG
			Assert.Contains("InvalidOperationException: boom", listener.ToString());
#endif
		}
		finally { Trace.Listeners.Remove(tl); }
	}

	[Fact]
	public void Well_known_responses_seen_through_ResponseMessage()
	{
		var soft = new ResponseMessage("SOFTBLOCK");
		var done = new ResponseMessage("DONE");
		var value = new ResponseMessage("SUMM123");

		Assert.True(soft.IsError);
		Assert.False(done.IsError);
		Assert.False(value.IsError);

		Assert.StartsWith("SOFTBLOCK (", soft.ToString());
		Assert.Equal("DONE", done.ToString());
		Assert.Equal("SUMM123", value.ToString(false, false));
		Assert.Equal("SOFTBLOCK", soft.ToString(true, false));
		Assert.Equal("", soft.ToString(false, false));
		Assert.Equal(soft.ToString(), "SOFTBLOCK (" + soft.ToString(false, true) + ")");
		Assert.NotEmpty(soft.ToString(false, true));
	}
}
