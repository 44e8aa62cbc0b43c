/*
 * Exercises the pack-file plug-in through its public members: each test builds a pack in its own
 * random temp folder, saves it, reads it back into a new パックファイル and checks names, contents, dates
 * and the errors raised. Packed stores entries whose content is "中身 " plus the entry name, so a
 * later check can tell which pack an entry came from, and Loaded reads a saved file with an
 * optional key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Produire;
using qualetro_PackFile;
using Xunit;

public class PackFileTests
{
	/// <summary>
	/// xUnit creates a new instance for each test, so each test gets a fresh folder.
	/// </summary>
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

	string Packed(string key, params string[] names)
	{
		var pack = new パックファイル { 暗号化キー = key };
		foreach (string name in names)
			pack.バイナリ配列から追加(Encoding.UTF8.GetBytes("中身 " + name), name);
		// Every call writes the same file name, so a second Packed call overwrites the first; the
		// update test moves the first one aside before packing again.
		string file = Path.Combine(dir, "test.pak");
		pack.保存する(file);
		return file;
	}

	static パックファイル Loaded(string file, string key = null)
	{
		var pack = new パックファイル { 暗号化キー = key };
		pack.読み込む(file);
		return pack;
	}

	[Fact]
	public void 鍵とソルトで作って保存し同じ名前は断る()
	{
		var pack = new パックファイル();
		// Reading before any file name is set is refused with this message.
		Assert.Equal("パックファイルのファイル名が指定されていません。", Assert.Throws<ProduireException>(() => pack.読み込む()).Message);
		pack.暗号化キー = "鍵";
		pack.ソルト = "塩も十分に長くする";
		string source = Path.Combine(dir, "a.txt");
		File.WriteAllText(source, "ファイルから");
		pack.ファイルから追加(source);
		pack.バイナリ配列から追加(new byte[] { 1, 2, 3 }, "C:/sub/b.bin");
		// Names are normalised on add, so "C:/sub/b.bin" is stored as sub\b.bin and "sub\b.bin"
		// then counts as a duplicate.
		Assert.Throws<ProduireException>(() => pack.バイナリ配列から追加(new byte[0], @"sub\b.bin"));
		pack.ファイル名 = Path.Combine(dir, "test.pak");
		pack.保存する();

		// Reading back needs the same key and salt that were used to save.
		var loaded = new パックファイル { 暗号化キー = "鍵", ソルト = "塩も十分に長くする" };
		loaded.読み込む(pack.ファイル名);
		Assert.Equal(new[] { "a.txt", @"sub\b.bin" }, loaded.ファイル一覧を取得());
		Assert.Equal("ファイルから", loaded.文字列として取得("a.txt"));
		Assert.Equal(new byte[] { 1, 2, 3 }, loaded.バイナリ配列として取得(@"sub\b.bin"));
	}

	[Fact]
	public void 読み込んで一覧と型ごとの中身と日付を取る()
	{
		var pack = new パックファイル();
		var image = new MemoryStream();
		new Bitmap(3, 2).Save(image, ImageFormat.Png);
		pack.バイナリ配列から追加(image.ToArray(), "a.png");
		var icon = new MemoryStream();
		SystemIcons.Application.Save(icon);
		pack.バイナリ配列から追加(icon.ToArray(), @"sub\a.ico");
		pack.バイナリ配列から追加(Encoding.UTF8.GetBytes("文字"), "b.txt");
		pack.バイナリ配列から追加(new byte[] { 0x52, 0x49, 0x46, 0x46 }, "noext");
		DateTime before = DateTime.Now;
		pack.保存する(Path.Combine(dir, "test.pak"));

		var loaded = Loaded(Path.Combine(dir, "test.pak"));
		Assert.Equal(4, loaded.ファイル数);
		Assert.Equal(new[] { "b.txt" }, loaded.ファイル一覧を取得("*.txt"));
		Assert.Equal(new[] { @"sub\a.ico" }, loaded.ファイル一覧を取得("sub/*"));
		Assert.Equal(4, loaded.ファイル一覧を取得("*.*").Length);
		Assert.Equal(new[] { "noext" }, loaded.ファイル一覧を取得("*."));
		Assert.Equal(3, loaded.画像として取得("a.png").Width);
		Assert.Equal(SystemIcons.Application.Width, loaded.アイコンとして取得(@"sub\a.ico").Width);
		Assert.Equal("文字", loaded.文字列として取得("b.txt"));
		Assert.NotNull(loaded.効果音として取得("noext"));
		// The range ends at the time taken before saving, so the dates are set when entries are
		// added, not when the pack is written.
		Assert.InRange(loaded.作成日を取得("b.txt").Value, before.AddMinutes(-1), before);
		Assert.InRange(loaded.更新日を取得("b.txt").Value, before.AddMinutes(-1), before);
	}

	[Fact]
	public void ファイルとバイナリ配列とパックファイルから更新する()
	{
		string other = Path.Combine(dir, "other.pak");
		File.Move(Packed(null, "a.txt", "new.txt"), other);
		var pack = Loaded(Packed("鍵", "a.txt", "b.txt", "c.txt"), "鍵");
		string source = Path.Combine(dir, "a.txt");
		File.WriteAllText(source, "ファイルで更新");
		pack.ファイルから更新(source);
		pack.バイナリ配列から更新(Encoding.UTF8.GetBytes("配列で更新"), "b.txt");
		Assert.Equal("ファイルで更新", pack.文字列として取得("a.txt"));
		Assert.Equal("配列で更新", pack.文字列として取得("b.txt"));
		Assert.True(pack.更新日を取得("b.txt") > pack.作成日を取得("b.txt"));

		// Entries from the other pack are copied as they are: new names added, existing ones replaced.
		pack.暗号化キー = null;
		// other.pak was written without a key, so the key is cleared first so that it can be read.
		pack.パックファイルから更新(other);
		// Three entries plus new.txt make 4, because a.txt is replaced rather than added twice.
		Assert.Equal(4, pack.ファイル数);
		Assert.Equal("中身 new.txt", pack.文字列として取得("new.txt"));
		Assert.Equal("中身 a.txt", pack.文字列として取得("a.txt"));
	}

	[Fact]
	public void 消してすべて消す()
	{
		var pack = Loaded(Packed(null, "a.txt", "b.txt"));
		pack.消す("a.txt");
		Assert.False(pack.データが存在("a.txt"));
		Assert.True(pack.データが存在("b.txt"));
		// Deleting a name that is no longer present throws.
		Assert.Throws<ProduireException>(() => pack.消す("a.txt"));
		pack.すべて消す();
		Assert.False(pack.データが存在("b.txt"));
		Assert.Equal(0, pack.ファイル数);
	}

	[Fact]
	public void 今のフォルダとフォルダとファイルパスへ書き出す()
	{
		var pack = Loaded(Packed(null, "a.txt", @"sub\b.txt"));
		string current = Directory.GetCurrentDirectory();
		try
		{
			// With only a name, 保存 writes under the current folder and keeps the sub\ part;
			// finally restores the folder even if saving throws.
			Directory.SetCurrentDirectory(dir);
			pack.保存(@"sub\b.txt");
		}
		finally
		{
			Directory.SetCurrentDirectory(current);
		}
		Assert.Equal("中身 sub\\b.txt", File.ReadAllText(Path.Combine(dir, "sub", "b.txt")));
		// A target ending in a separator is treated as a folder, while the next call's target is
		// used as the file name itself.
		pack.保存(@"sub\b.txt", dir + @"\out\");
		Assert.True(File.Exists(Path.Combine(dir, "out", "sub", "b.txt")));
		pack.保存("a.txt", Path.Combine(dir, "renamed.txt"));
		Assert.Equal("中身 a.txt", File.ReadAllText(Path.Combine(dir, "renamed.txt")));
	}

	[Fact]
	public void 違う鍵では復号化に失敗する()
	{
		// Loading with the wrong key succeeds; the failure only appears when an entry's content is
		// read.
		var pack = Loaded(Packed("正しい鍵", "a.txt"), "違う鍵");
		Assert.StartsWith("復号化に失敗しました", Assert.Throws<ProduireException>(() => pack.バイナリ配列として取得("a.txt")).Message);
	}

	[Fact]
	public void ほかのアセンブリの解決には答えない()
	{
		// Once a パックファイル exists, loading an unknown assembly must still fail with
		// FileNotFoundException.
		new パックファイル();
		Assert.Throws<FileNotFoundException>(() => Assembly.Load("NoSuchAssembly"));
	}

	[Fact]
	public void ほかの型を含むパックファイルは読まない()
	{
		string file = Path.Combine(dir, "other.pak");
		// A Deflate-compressed BinaryFormatter stream of a List<string> must be rejected on load.
		using (Stream stream = new DeflateStream(File.Create(file), CompressionLevel.Optimal))
			new BinaryFormatter().Serialize(stream, new List<string> { "a.txt" });
		Assert.Contains("許可されていない型", Assert.Throws<ProduireException>(() => Loaded(file)).Message);
	}

	[Fact]
	public void フォルダの外を指す名前は書き出さない()
	{
		var pack = new パックファイル();
		// A name pointing outside the folder is accepted on add; only 保存 refuses it, and nothing
		// is written beside dir.
		pack.バイナリ配列から追加(new byte[] { 1 }, @"..\escape.txt");
		Assert.Throws<ProduireException>(() => pack.保存(@"..\escape.txt", dir + @"\out\"));
		Assert.False(File.Exists(Path.Combine(dir, "escape.txt")));
	}
}
