/*
 * Wraps 7-zip32.dll for Produire. ライブラリチェック checks the DLL version and switches the DLL into
 * Unicode mode. 解凍 sends SevenZip a quoted command line as null-terminated UTF-8 bytes, and the
 * DLL's output goes into the static log buffer that ログ decodes.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using Produire;

namespace velreTro
{
	public class SZip:IProduireStaticClass
	{
		private int sz_minimum_version = 2106;



		// 関数の定義 // 
		[DllImport("7-zip32.dll", CharSet = CharSet.Ansi)]
		private static extern Boolean SevenZipSetUnicodeMode(Boolean bUnicodeMode);

		[DllImport("7-zip32.dll", CharSet = CharSet.Ansi)]
		private static extern ushort SevenZipGetVersion();

		[DllImport("7-zip32.dll", CharSet = CharSet.Unicode)]
		private static extern int SevenZip(int hwnd, byte[] szCmdLine, byte[] szOutput, int dwSize);

		public byte[] EncodeUTF8(string param)
		{
			// The appended "\0" ends the string for the DLL.
			return System.Text.Encoding.UTF8.GetBytes(param + "\0");
		}

		public string DecodeUTF8(byte[] param)
		{
			int i = Array.IndexOf(param, (byte)0);
			return System.Text.Encoding.UTF8.GetString(param, 0, i);
		}

		// 確認：ライブラリ「7-zip32.dll」が存在するか // 
		[自分("の")]
		public bool ライブラリチェック()
		{
			try {
				if( SevenZipGetVersion() >=  sz_minimum_version ) {
					return this.SetUnicodeMode();
				} else {
					throw new ProduireException( "7-zip32.dllのバージョンが16.00より前のようです。" );
				}
			} catch (ProduireException) {
				throw;
			} catch {
				throw new ProduireException( "「7-zip32.dll」の関数呼び出しに失敗しました。" );
			}
		}



		// UNICODEモードへ移行 // 
		public bool SetUnicodeMode()
		{
			try {
				if( SevenZipSetUnicodeMode(true) ) {
					return true;
				} else {
					throw new ProduireException( "「7-zip32.dll」の関数呼び出しに失敗しました。" );
				}
			} catch {
				throw new ProduireException( "「7-zip32.dll」の関数呼び出しに失敗しました。" );
			}
		}



		// 実行：[ファイル名]を [解凍先]へ ([パスワード]として) 解凍 // 
		[自分("で")]
		public int 解凍([をAttribute]string ファイル名,[へAttribute]string 解凍先,[としてAttribute][省略("")]string パスワード)
		{
			// Each value is wrapped in double quotes below, so a quote inside one would split the
			// argument.
			if( ContainsQuote(ファイル名) || ContainsQuote(解凍先) || ContainsQuote(パスワード) ) {
				throw new ProduireException( "ファイル名・解凍先・パスワードに「\"」は使用できません。" );
			}
		  	String strcmd = "-hide x \"" + ファイル名 + "\" -o\""+ 解凍先 + "\"";
			// An omitted password defaults to an empty string, so no -p switch is added.
			if( パスワード != "" ) {
				 strcmd = strcmd + " -p\"" + パスワード + "\"";
			}
			strcmd += " -aoa -y -r";
  			// Passing Length - 1 keeps the last byte, which starts as zero, outside the size given
  			// to the DLL.
  			return SevenZip( 0, EncodeUTF8(strcmd), log, log.Length - 1 );
		}
		/// <summary>
		/// Static, so every instance shares this one output buffer.
		/// </summary>
		public static byte[] log = new byte[10240];

		private static bool ContainsQuote(string value)
		{
			return value != null && value.IndexOf('"') >= 0;
		}

		public string ログ
		{
		    get { return DecodeUTF8( log ); }
		}
	}
}
