// Does the host's part for the three plug-ins: creates their classes and calls them as a script
// would.
using System;
using System.IO;
using System.Linq;
using Produire;
using qualetro_PackFile;
using qualetro_scr;
using velreTro;

static class Program
{
	[STAThread]
	static int Main(string[] args)
	{
		try
		{
			// unzip takes an optional fourth argument as the password (empty when absent), pack
			// needs at least one file after the key, and speak takes exactly a number and a
			// message; anything else prints the usage.
			if (args.Length >= 3 && args[0] == "unzip")
				Unzip(args[1], args[2], args.Length > 3 ? args[3] : "");
			else if (args.Length >= 4 && args[0] == "pack")
				Pack(args[1], args[2], args.Skip(3).ToArray());
			else if (args.Length == 3 && args[0] == "speak")
				Speak(int.Parse(args[1]), args[2]);
			else
			{
				Console.WriteLine("usage: PluginExample unzip <archive> <folder> [password]");
				Console.WriteLine("       PluginExample pack <packfile> <key, or - for none> <files...>");
				Console.WriteLine("       PluginExample speak <reader number> <message>");
				// Exit codes are 2 for bad usage, 1 for a ProduireException and 0 for success;
				// other exceptions, such as int.Parse on a non-number, are not caught here.
				return 2;
			}
			return 0;
		}
		catch (ProduireException e)
		{
			Console.WriteLine("エラー: " + e.Message);
			return 1;
		}
	}

	static void Unzip(string archive, string folder, string password)
	{
		var zip = new SZip();
		Console.WriteLine("ライブラリチェック: " + zip.ライブラリチェック());
		Console.WriteLine("解凍: " + zip.解凍(archive, folder, password));
		Console.WriteLine("ログ:\n" + zip.ログ);
	}

	static パックファイル NewPack(string key)
	{
		var pack = new パックファイル();
		// "-" leaves 暗号化キー unset; writer and reader both come from NewPack with the same key, so
		// they match.
		if (key != "-") pack.暗号化キー = key;
		return pack;
	}

	static void Pack(string packFile, string key, string[] files)
	{
		var pack = NewPack(key);
		// Each file is stored under the path it was given.
		foreach (string file in files)
			pack.ファイルから追加(file, file);
		pack.保存する(packFile);

		// A fresh pack reads the saved file, so what is listed comes from disk, not memory.
		var loaded = NewPack(key);
		loaded.読み込む(packFile);
		// For "out.pak" the entries are written under "out\".
		string folder = Path.ChangeExtension(packFile, null) + @"\";
		Console.WriteLine("ファイル数: " + loaded.ファイル数 + ", 展開先: " + folder);
		foreach (string name in loaded.ファイル一覧を取得())
		{
			Console.WriteLine(name + "\t作成日 " + loaded.作成日を取得(name) + "\t更新日 " + loaded.更新日を取得(name) + "\t" + loaded.バイナリ配列として取得(name).Length + " バイト");
			loaded.保存(name, folder);
		}
	}

	static void Speak(int number, string message)
	{
		var reader = new 読み上げソフト();
		Console.WriteLine("名前: " + reader.初期化(number));
		if (number == 8)
			Console.WriteLine("Sapi音声一覧: " + string.Join(", ", reader.Sapi音声一覧));
		// Flag 1 returns only after speech ends, so 停止 does not cut the message; for reader 2 it
		// clears the clipboard just set.
		reader.しゃべる(message, 1);
		reader.停止();
	}
}
