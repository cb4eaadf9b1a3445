/*
 * Checks that Log drops entries below its verbosity, reads its first verbosity from LOG_LEVEL when
 * the singleton is new, and writes a header line followed by "time (Level): message" lines to the
 * console. Console output is captured for the test and restored afterwards, along with the
 * environment and the verbosity.
 */
using System;
using System.IO;
using System.Reflection;
using MelbeTix.Util;
using Xunit;

public class LoggingTests
{
	[Fact]
	public void OnlyLevelsAtOrAboveTheVerbosityAreWrittenAsTimeLevelMessage()
	{
		// A new singleton reads LOG_LEVEL.
		typeof(Log).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		Environment.SetEnvironmentVariable("LOG_LEVEL", "Error");
		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(output);
		try
		{
			// A fresh singleton takes its verbosity from LOG_LEVEL.
			Assert.Equal(Log.Level.Error, Log.Verbosity);
			Log.Warn("hidden");
			Log.Error("shown {0}", 1);
			Log.Verbosity = Log.Level.Debug;
			// A message with no arguments is written as it is, so its braces are not read as
			// format placeholders.
			Log.Debug("{braces} kept");
			Log.Append("appended", Log.Level.Important);
		}
		finally
		{
			Console.SetOut(console);
			Environment.SetEnvironmentVariable("LOG_LEVEL", null);
			// Warning is set again so that later tests log as they did before.
			Log.Verbosity = Log.Level.Warning;
		}
		// The server stand-in in this process writes to the console too.
		string[] lines = Array.FindAll(output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries), line => !line.StartsWith("[server]"));
		// The first line is the header, and exactly three entries follow it; the Warn entry is
		// missing.
		Assert.StartsWith("* Entries for ", lines[0]);
		Assert.Matches(@"^\S.* \(Error\): shown 1$", lines[1]);
		Assert.Matches(@"^\S.* \(Debug\): \{braces\} kept$", lines[2]);
		Assert.Matches(@"^\S.* \(Important\): appended$", lines[3]);
		Assert.Equal(4, lines.Length);
	}
}
