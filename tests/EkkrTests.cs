/*
 * Tests the EKKR connection two ways. RegisterStandIn links two pseudo-terminals with socat and
 * runs the EkkrRegister program on one end; xUnit builds it once for the EKKR collection, so
 * EkkrConnectionTests share that register and its stored values. EkkrFrameTests build and parse
 * frames in memory and check message lists, error texts and the CP866 encoder with no device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Helpers.Resonance;
using Resonance.EKKR;
using Xunit;

/// <summary>
/// socat makes a pseudo-terminal pair; the register stand-in serves one end, Connection opens the
/// other (the modem-line shim must be preloaded into the test process).
/// </summary>
public sealed class RegisterStandIn : IDisposable
{
	/// <summary>
	/// A unique folder per fixture instance keeps its pty links apart from any other; Dispose
	/// deletes it.
	/// </summary>
	readonly string dir = Path.Combine(Path.GetTempPath(), "ekkr-" + Guid.NewGuid().ToString("N"));
	readonly Process socat, register;
	public string Port { get { return Path.Combine(dir, "B"); } }

	public RegisterStandIn()
	{
		Directory.CreateDirectory(dir);
		var a = Path.Combine(dir, "A");
		// Raw mode with echo off passes frame bytes unchanged and keeps a request from coming back
		// as a response; link= makes socat create a symlink at A and at Port.
		socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", a, Port)) { UseShellExecute = false });
		// Polls up to 200 times 25 ms, about 5 seconds; if the links never appear, the ready check
		// below fails.
		for (int i = 0; i < 200 && !(File.Exists(a) && File.Exists(Port)); i++)
			Thread.Sleep(25);
		var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EkkrRegister.exe");
		register = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", exe, a)) { UseShellExecute = false, RedirectStandardOutput = true });
		// EkkrRegister prints ready only after opening both its streams, so no test writes before
		// it can read.
		Assert.Equal("ready", register.StandardOutput.ReadLine());
	}

	public void Signal(string name)
	{
		// STOP freezes the register process and CONT resumes it, letting a test make the register
		// fall silent.
		Process.Start("kill", "-" + name + " " + register.Id).WaitForExit();
	}

	public Connection Connect(bool crc)
	{
		var c = new Connection { Port = Port, CRC = crc, FastOpen = true };
		c.Open();
		return c;
	}

	public void Dispose()
	{
		// Kill throws once a process has exited; the empty catch lets cleanup go on to the next
		// process and the folder.
		foreach (var p in new[] { register, socat })
			try { p.Kill(); p.WaitForExit(); } catch { }
		Directory.Delete(dir, true);
	}
}

/// <summary>
/// One RegisterStandIn serves every class in this collection, and those classes run one at a time,
/// so values stored by one test (OPEN, SUMM, TIME) stay for the others.
/// </summary>
[CollectionDefinition("EKKR")]
public class EkkrCollection : ICollectionFixture<RegisterStandIn> { }

[Collection("EKKR")]
public class EkkrConnectionTests
{
	readonly RegisterStandIn register;
	public EkkrConnectionTests(RegisterStandIn register) { this.register = register; }

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void Open_close_and_reconnect(bool crc)
	{
		var events = new List<string>();
		var c = new Connection { Port = register.Port, CRC = crc, FastOpen = true };
		c.Connecting += () => events.Add("connecting");
		c.IsConnectedChanged += () => events.Add("connected=" + c.IsConnected);
		c.Open();
		Assert.True(c.IsConnected);
		Assert.Equal(new[] { "connecting", "connected=True" }, events);
		// OPEN ok stores ' ok' under OPEN, the first four characters, and the register answers
		// WAIT, OPEN ok, DONE, READY; GetValue is expected to return the text after the name.
		Assert.Equal(" ok", c.GetValue("OPEN ok"));

		c.Reconnect();
		Assert.True(c.IsConnected);
		Assert.Equal(new[] { "connecting", "connected=True", "connected=False", "connecting", "connected=True" }, events);
		// A bare OPEN only reads, and the register kept the value across the reconnect.
		Assert.Equal(" ok", c.GetValue("OPEN"));

		c.Close();
		Assert.False(c.IsConnected);
		var e = Assert.Throws<EkkrDisconnectedException>(() => c.Command("OPEN"));
		Assert.Equal("OPEN", e.EkkrCommand);
	}

	[Fact]
	public void CRC_switched_off_and_on_while_open()
	{
		var c = register.Connect(true);
		c.Command("SUMM{0}", 7);
		// The register handles CSIN0 and CSIN1 before any CRC check and answers them without CRC,
		// so the mode can be switched from either mode.
		c.CRC = false;
		Assert.False(c.CRC);
		Assert.Equal("7", c.GetValue("SUMM"));
		c.CRC = true;
		Assert.Equal("7", c.GetValue("SUMM"));
		c.Close();
	}

	[Fact]
	public void Commands_values_refusals_events_log_and_stats()
	{
		var c = register.Connect(true);
		var log = new StringWriter();
		var seen = new List<string>();
		c.Log = log;
		c.SendRequest += r => seen.Add("send " + r.Text);
		c.ReceiveResponse += (r, m) => seen.Add(r.Text + " > " + m.Text);
		c.CommandExecuted += (r, l) => seen.Add("executed " + r.Text + " " + l);
		var before = c.Stats;

		var done = c.Command("SUMM{0}", 123);
		Assert.True(done.IsSuccessful);
		// SUMM123 is 7 text bytes plus start, length, stop and two CRC bytes: 12.
		Assert.Equal(new RequestMessage { Text = "SUMM123" }.GetBytes(true).Length, c.Stats.Sent - before.Sent);
		// WAIT, SUMM123, DONE and READY, each framed with CRC
		Assert.Equal(9 + 12 + 9 + 10, c.Stats.Received - before.Received);
		Assert.Equal("123", c.GetValue("SUMM"));
		// SU{0} with MM formats to SUMM, a bare read, and the value comes without its name.
		Assert.Equal("123", c.GenericCommand("SU{0}", "MM"));

		// NONE was never stored, so the register answers only WAIT and READY, with no DONE.
		var e = Assert.Throws<EkkrOperationErrorException>(() => c.Command("NONE"));
		Assert.Equal("NONE", e.Request.Text);
		Assert.Equal(new[] { "WAIT", "READY" }, e.Response.Select(m => m.Text));
		// Neither WAIT nor READY is an error in the well-known table, so nothing follows the
		// colon.
		Assert.Equal("Ошибка при обработке команды 'NONE': ", e.Message);

		// WAIT shows in the executed list but raises no ReceiveResponse.
		Assert.Equal(new[] { "send SUMM123", "SUMM123 > SUMM123", "SUMM123 > DONE", "SUMM123 > READY", "executed SUMM123 {WAIT}{SUMM123}{DONE}{READY}" }, seen.Take(5));
		// Sent text is logged with < and received with >, WAIT left out; the NewLine replacement
		// makes the check platform-independent.
		Assert.StartsWith("< SUMM123\r\n> SUMM123\r\n> DONE\r\n> READY\r\n< SUMM\r\n", log.ToString().Replace(Environment.NewLine, "\r\n"));
		c.Close();
	}

	[Fact]
	public void A_silent_register_times_out_then_the_link_check_passes()
	{
		var c = register.Connect(true);
		var sent = new List<string>();
		var changes = 0;
		c.SendRequest += r => sent.Add(r.Text);
		c.IsConnectedChanged += () => changes++;
		c.Command("TIME 1");
		// The frozen register leaves the next command unanswered until it times out; finally
		// resumes it even if the assertion fails, so later tests don't meet a frozen register.
		register.Signal("STOP");
		try
		{
			Assert.Throws<EkkrOperationTimeoutException>(() => c.Command("TIME"));
		}
		finally { register.Signal("CONT"); }
		// Gives the resumed register time to work through the frames sent while it was stopped.
		Thread.Sleep(500);

		Assert.Equal(" 1", c.GetValue("TIME"));
		Assert.Equal(0, changes);
		// Four requests: TIME 1, the timed-out TIME, a SYNC link check after the timeout, and the
		// TIME read above; no reconnect, so no IsConnectedChanged.
		Assert.Equal(4, sent.Count);
		Assert.StartsWith("SYNC ", sent[2]);
		c.Close();
	}
}

public class EkkrFrameTests
{
	static byte[] frame(string text, bool crc)
	{
		var b = new List<byte> { 0xFD };
		b.AddRange(Encoding.ASCII.GetBytes(text));
		// The length byte is text bytes plus one, as EkkrRegister writes it.
		b.Add((byte)(text.Length + 1));
		b.Add(0xFE);
		if (crc)
			b.AddRange(BitConverter.GetBytes(CRC.Get(b.ToArray())));
		return b.ToArray();
	}

	static ResponseMessage parse(byte[] data, bool crc)
	{
		// Two leading bytes put the frame at offset 2, so the parser must honour the segment
		// offset.
		var padded = new byte[] { 0, 0 }.Concat(data).ToArray();
		return new ResponseMessage(new ArraySegment<byte>(padded, 2, data.Length), crc);
	}

	[Fact]
	public void Request_bytes_with_and_without_crc()
	{
		Assert.Equal(new byte[] { 0xFD, 0x41, 0x42, 0x43, 0x44, 5, 0xFE }, new RequestMessage { Text = "ABCD" }.GetBytes(false));
		Assert.Equal(frame("ABCD", true), new RequestMessage { Text = "ABCD" }.GetBytes(true));
		Assert.Equal(new byte[] { 0xFD, 0x41, 0x42, 0x20, 0x20, 5, 0xFE }, new RequestMessage { Text = "AB\u25a0\u00a0" }.GetBytes(false));

		// 252 text bytes plus start, length and stop make 255, the longest frame accepted; 253
		// characters or fewer than four are refused.
		Assert.Equal(255, new RequestMessage { Text = new string('x', 252) }.GetBytes(false).Length);
		Assert.Throws<EkkrConnectionException>(() => new RequestMessage { Text = "ABC" }.GetBytes(false));
		Assert.Throws<EkkrConnectionException>(() => new RequestMessage { Text = new string('x', 253) }.GetBytes(false));
	}

	[Fact]
	public void Response_frames_good_and_bad()
	{
		Assert.Equal("READY", parse(frame("READY", true), true).Text);
		Assert.Equal("READY", parse(frame("READY", false), false).Text);

		var noStart = frame("DONE", false);
		noStart[0] = 0x20;
		Assert.Contains("начальный байт", Assert.Throws<EkkrConnectionException>(() => parse(noStart, false)).Message);

		var noStop = frame("DONE", true);
		// DONE with CRC is start, four text bytes, length, stop at index 6, then two CRC bytes;
		// RawData is expected without the padding.
		noStop[6] = 0x20;
		Assert.Equal(noStop, Assert.Throws<EkkrConnectionException>(() => parse(noStop, true)).RawData);

		var badLength = frame("DONE", false);
		badLength[5] = 9;
		Assert.Contains("длина", Assert.Throws<EkkrConnectionException>(() => parse(badLength, false)).Message);

		var badCrc = frame("DONE", true);
		// Flipping the low bit of the CRC's first byte leaves the frame well formed but the
		// checksum wrong, hence the specific CRC exception.
		badCrc[7] ^= 1;
		Assert.Equal(badCrc, Assert.Throws<EkkrCrcException>(() => parse(badCrc, true)).RawData);
	}

	[Fact]
	public void Response_lists_and_operation_error_messages()
	{
		var list = new ResponseMessageList();
		foreach (var t in new[] { "WAIT", "SOFTBLOCK", "SUMM5", "READY" })
			list.Add(new ResponseMessage(t));
		Assert.False(list.IsSuccessful);
		Assert.Equal(new[] { "SOFTBLOCK" }, list.Errors.Select(m => m.Text));
		Assert.Equal(new[] { "WAIT", "READY" }, list.Info.Select(m => m.Text));
		Assert.Equal("SUMM5", list.GetMessageStartsWith("SUM").Text);
		Assert.Throws<EkkrConnectionException>(() => list.GetMessageStartsWith("DONE"));
		list.Add(new ResponseMessage("DONE"));
		// Adding DONE makes the list successful with SOFTBLOCK still in it, so success is expected
		// to follow DONE, not the absence of errors.
		Assert.True(list.IsSuccessful);

		var request = new RequestMessage { Text = "ABCD1" };
		// ABCD1 shows as ABCD: the message names the command by its first four characters.
		Assert.Equal("Ошибка при обработке команды 'ABCD': " + list.Errors[0].ToString(false, true), new EkkrOperationErrorException(request, list).Message);
		Assert.Equal("Ошибка при обработке команды 'ABCD'", new EkkrOperationErrorException(request, null).Message);
		Assert.Equal("Ошибка при обработке команды", new EkkrOperationErrorException((RequestMessage)null, null).Message);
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
		// The default form is the text plus the description in brackets, given for the error only,
		// since DONE prints bare.
		Assert.Equal(soft.ToString(), "SOFTBLOCK (" + soft.ToString(false, true) + ")");
		Assert.NotEmpty(soft.ToString(false, true));
	}

	[Fact]
	public void CP866_sends_ukrainian_I_as_latin()
	{
		var enc = new Resonance_CP866Encoding();
		Assert.Equal(new byte[] { 0x49, 0xAD, 0xE8, 0x69 }, enc.GetBytes("Інші"));
		Assert.Equal(Encoding.GetEncoding(866).GetBytes("Привет"), enc.GetBytes("Привет"));
		Assert.Equal("Привет", enc.GetString(enc.GetBytes("Привет")));
	}
}
