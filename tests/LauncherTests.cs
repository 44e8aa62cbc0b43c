using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Tests that change the current folder, the clipboard or the log can't run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
	[Theory]
	[InlineData("WeldaLin.exe", 9)]
	[InlineData("SimpleClock.exe", 10)]
	public void 起動するとランタイムへ全ライブラリと引数を渡す(string exe, int libraries)
	{
		var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" one two")
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
		};
		using (Process launcher = Process.Start(start))
		{
			string[] output = launcher.StandardOutput.ReadToEnd().Split('\n');
			launcher.WaitForExit();
			Assert.Equal(0, launcher.ExitCode);
			// Each library is registered under its own file name, loaded from the launcher's resources.
			string[] registered = output.Where(line => line.StartsWith("library: ")).ToArray();
			Assert.Equal(libraries, registered.Length);
			Assert.All(registered, line => Assert.Matches(@"^library: (\S+)\.dll = \1, Version=", line));
			Assert.Contains("arguments: one two", output);
		}
	}
}
