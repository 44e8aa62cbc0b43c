/*
 * Tests SZip against a real 7-Zip archive. Each test instance builds an encrypted secret.7z in its
 * own temp folder, then checks overwriting extraction, a wrong password explained in ログ, and
 * rejection of double quotes without calling ライブラリチェック first.
 */
using System.Diagnostics;
using System.IO;
using Produire;
using velreTro;
using Xunit;

public class SZipTests
{
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
	readonly string archive;

	public SZipTests()
	{
		File.WriteAllText(Path.Combine(dir, "a.txt"), "中身");
		archive = Path.Combine(dir, "secret.7z");
		// Runs the 7zz command-line tool in dir with password ひみつ. Stdout is read to the end
		// before WaitForExit so a full output pipe cannot stall the process.
		var start = new ProcessStartInfo("7zz", "a -pひみつ secret.7z a.txt") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
		using (Process sevenZip = Process.Start(start))
		{
			sevenZip.StandardOutput.ReadToEnd();
			sevenZip.WaitForExit();
		}
	}

	[Fact]
	public void パスワード付きの書庫を上書きで解凍する()
	{
		// The space in the folder name and the stale a.txt exercise path quoting and overwriting.
		string output = Directory.CreateDirectory(Path.Combine(dir, "展開 先")).FullName;
		File.WriteAllText(Path.Combine(output, "a.txt"), "古い");
		var zip = new SZip();
		Assert.True(zip.ライブラリチェック());
		Assert.Equal(0, zip.解凍(archive, output, "ひみつ"));
		Assert.Equal("中身", File.ReadAllText(Path.Combine(output, "a.txt")));
		Assert.Contains("Everything is Ok", zip.ログ);
	}

	[Fact]
	public void 違うパスワードは失敗しログが理由を言う()
	{
		var zip = new SZip();
		zip.ライブラリチェック();
		Assert.NotEqual(0, zip.解凍(archive, Path.Combine(dir, "out"), "ちがう"));
		Assert.Contains("Wrong password", zip.ログ);
	}

	[Fact]
	public void 二重引用符は断る()
	{
		var e = Assert.Throws<ProduireException>(() => new SZip().解凍(archive, dir, "a\"b"));
		Assert.Equal("ファイル名・解凍先・パスワードに「\"」は使用できません。", e.Message);
	}
}
