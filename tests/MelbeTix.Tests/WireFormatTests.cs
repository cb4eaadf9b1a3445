/*
 * Checks MuseEvent's binary encoding by round trip. Every field type and both ends of the flag
 * range must survive Encode then Decode. A copy must encode the same bytes and then change on its
 * own. A changed byte must make Decode refuse the data. VariableLengthInt must read back boundary
 * values, and the lines its Main prints are pinned.
 */
using System;
using System.IO;
using MelbeTix.Multiplayer.Events;
using MelbeTix.Util;
using Xunit;

public class WireFormatTests
{
	[Fact]
	public void EveryFieldTypeAndFlagSurvivesTheRoundTrip()
	{
		MuseEvent sent = new MuseEvent(42, MuseEvent.Update, MuseEvent.Scope.TO_SERVER);
		sent.ValidTime = 123456;
		// The integer is below int's range, so the field must keep 64 bits.
		sent.SetInteger(0, -5000000000L);
		sent.SetFloat(1, 2.5f);
		sent.SetVector(2, new VectorFloat(1, -2, 3.25f));
		sent.SetString(3, "héllo");
		sent.SetFlag(0, true);
		// Flags 0 and 63 are the two ends of the flag range.
		sent.SetFlag(63, true);

		MuseEvent got = MuseEvent.Decode(sent.Encode());

		Assert.Equal(42, got.Subject);
		// The test expects MuseEvent.Update to decode as action 14.
		Assert.Equal(14, got.Action);
		Assert.Equal(123456, got.ValidTime);
		Assert.Equal(-5000000000L, got.GetInteger(0));
		Assert.Equal(2.5f, got.GetFloat(1));
		Assert.True(got.GetVector(2) == new VectorFloat(1, -2, 3.25f));
		Assert.Equal("héllo", got.GetString(3));
		Assert.True(got.GetFlag(0) && got.GetFlag(63) && !got.GetFlag(1));
		// ToString names the scope, here one sending to the server.
		Assert.Contains("Server", got.ToString());
		// Encoding the decoded event again must give the same bytes.
		Assert.Equal(sent.Encode(), got.Encode());
		byte[] data = sent.Encode();
		// Bytes 2 and 3 hold the whole encoding's length, high byte first.
		Assert.Equal(data.Length, data[2] << 8 | data[3]);
	}

	[Fact]
	public void ACloneEncodesAlikeAndTakesItsOwnNewFields()
	{
		MuseEvent original = new MuseEvent(1, 100);
		original.ValidTime = 9;
		original.SetInteger(16, 7);
		original.SetFlag(5, true);
		// The copy constructor must give an event that encodes exactly like the original.
		MuseEvent clone = new MuseEvent(original);
		Assert.Equal(original.Encode(), clone.Encode());

		clone.SetString(17, "x");
		clone.SetInteger(16, 8);
		MuseEvent got = MuseEvent.Decode(clone.Encode());

		Assert.Equal("x", got.GetString(17));
		Assert.Equal(8, got.GetInteger(16));
		// Slot 16 holds an integer, so reading it as a float gives 0.
		Assert.Equal(0, got.GetFloat(16));
		Assert.True(got.GetFlag(5));
		// The original never got slot 17, so reading it back gives an empty string.
		Assert.Equal(string.Empty, MuseEvent.Decode(original.Encode()).GetString(17));
		// Changes to the clone leave the original's integer at 7.
		Assert.Equal(7, original.GetInteger(16));
	}

	[Fact]
	public void AnotherProtocolVersionIsRefused()
	{
		byte[] data = new MuseEvent(1, 2).Encode();
		// Overwriting byte 1 with 2 must make Decode throw rather than read the data.
		data[1] = 2;
		Assert.Throws<Exception>(() => MuseEvent.Decode(data));
	}

	[Fact]
	public void VariableLengthIntsRoundTripAndMainPrintsThem()
	{
		// The values sit around small boundaries and the ends of the int, short and long ranges,
		// with both signs.
		long[] values = { 0, 63, 64, -1, -64, 8191, int.MaxValue, short.MinValue, long.MinValue + 1, long.MaxValue };
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		foreach (long v in values)
			VariableLengthInt.Write(writer, v);
		stream.Position = 0;
		BinaryReader reader = new BinaryReader(stream);
		foreach (long v in values)
			Assert.Equal(v, VariableLengthInt.Read(reader));

		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(output);
		try
		{
			VariableLengthInt.Main();
		}
		finally
		{
			Console.SetOut(console);
		}
		// These are the exact lines Main prints, in order.
		Assert.Equal(new[] { "4095", "5", "-1", "-9223372036854775807", "1125899906842624", "0", "2147483647", "-32768" },
			output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
	}
}
