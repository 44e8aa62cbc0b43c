using System;
using System.Diagnostics;
using System.IO;
using System.Speech.Synthesis;
using System.Threading;
using System.Windows.Forms;
using Produire;
using qualetro_scr;
using Xunit;

// The readers' stand-ins lie beside the test assembly, where the readers other than NVDA are
// looked for in the current folder.
public class ScreenReaderTests : IDisposable
{
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
	readonly string log;
	readonly string current = Directory.GetCurrentDirectory();

	public ScreenReaderTests()
	{
		log = Path.Combine(dir, "reader.log");
		Environment.SetEnvironmentVariable("SCREEN_READER_LOG", log);
		Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("SCREEN_READER_LOG", null);
		Directory.SetCurrentDirectory(current);
	}

	[Fact]
	public void 自動選択はPCTalkerを先にNVDAを次に選ぶ()
	{
		Assert.Equal("PC-Talker", new 読み上げソフト().初期化(1));
		// An empty temp folder hides PC-Talker, so automatic choice falls back to NVDA.
		Directory.SetCurrentDirectory(dir);
		Assert.Equal("NVDA", new 読み上げソフト().初期化(1));
	}

	[Fact]
	public void クリップボードに置いて停止で消す()
	{
		var reader = new 読み上げソフト();
		Assert.Equal("クリップボード", reader.初期化(2));
		reader.しゃべる("貼り付け", 0);
		Assert.Equal("貼り付け", Clipboard.GetText());
		reader.停止();
		Assert.False(Clipboard.ContainsText());
	}

	[Fact]
	public void NVDAは点字を出してからしゃべる()
	{
		var reader = new 読み上げソフト();
		reader.初期化(4);
		reader.点字表示 = true;
		reader.しゃべる("点字と声", 1);
		reader.停止();
		// The order matters: braille is logged before speech, and 停止 adds cancelSpeech last.
		Assert.Equal(new[] { "NVDA brailleMessage: 点字と声", "NVDA speakText: 点字と声", "NVDA cancelSpeech" }, File.ReadAllLines(log));
	}

	[Fact]
	public void SAPIは選んだ声でしゃべり停止で止まる()
	{
		var reader = new 読み上げソフト();
		Assert.Equal("SAPI", reader.初期化(8));
		// Index 1 needs at least two installed voices, and the asynchronous speech leaves the
		// state Speaking right after the call.
		reader.Sapi音声 = reader.Sapi音声一覧[1];
		reader.しゃべる("長めの文を非同期でしゃべる", 0);
		Assert.Equal(SynthesizerState.Speaking, reader.Sapiステータス);
		reader.停止();
		// Polls up to 100 times at 10 ms, about one second, for the stop to reach Ready.
		for (int i = 0; i < 100 && reader.Sapiステータス != SynthesizerState.Ready; i++)
			Thread.Sleep(10);
		Assert.Equal(SynthesizerState.Ready, reader.Sapiステータス);
		Assert.Contains("SAPI SpeakAsync (" + reader.Sapi音声一覧[1] + "): 長めの文を非同期でしゃべる", File.ReadAllLines(log));
	}

	[Fact]
	public void 一から九以外の番号は断る()
	{
		var e = Assert.Throws<ProduireException>(() => new 読み上げソフト().初期化(10));
		Assert.StartsWith("読み上げソフトの番号が不正です。", e.Message);
	}

	[Fact]
	public void ファイルかプロセスがなければ起動していない()
	{
		Assert.False(new FocusTalk().起動している());
		string program = Path.Combine(dir, "FocusTalk");
		// A copy of sleep named FocusTalk runs for 30 seconds as the process to be found.
		File.Copy("/bin/sleep", program);
		using (Process focusTalk = Process.Start(new ProcessStartInfo(program, "30") { UseShellExecute = false }))
		{
			try
			{
				Assert.True(new FocusTalk().起動している());
				// In the temp folder the check reports false even while that process runs.
				Directory.SetCurrentDirectory(dir);
				Assert.False(new FocusTalk().起動している());
				Assert.False(new PCTalker().起動している());
			}
			finally
			{
				// Killed in finally so the process does not outlive a failing assertion.
				Process.GetProcessById(focusTalk.Id).Kill();
			}
		}
	}
}
