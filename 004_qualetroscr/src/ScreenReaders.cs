/*
 * Wraps several speech back ends behind one Produire-callable interface. Five classes call a
 * native speech DLL through P/Invoke, and each guards its speak, wait and stop methods with
 * 起動している, which checks that the DLL file exists and that the reader is running; SAPI uses
 * System.Speech instead. 読み上げソフト holds one instance of each class. 初期化 must run first to pick a
 * back end number from 1 to 9, either the one given or one found by probing. しゃべる and 停止 then
 * dispatch on that number. Waiting for speech to finish polls the back end's busy call while
 * pumping Windows Forms messages.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Produire;

namespace qualetro_scr
{
    // NVDA制御用クラス
    public class NVDA : IProduireStaticClass, IProduireClass
    {
        /// <summary>
        /// These imports set CharSet.Unicode so strings go as UTF-16; the other classes set no
        /// CharSet, so their strings marshal as ANSI.
        /// </summary>
        [DllImport("nvda.dll", CharSet = CharSet.Unicode)] private static extern Int32 nvdaController_testIfRunning();
        [DllImport("nvda.dll", CharSet = CharSet.Unicode)] private static extern void nvdaController_speakText(String text);
        [DllImport("nvda.dll", CharSet = CharSet.Unicode)] private static extern void nvdaController_brailleMessage(String text);
        [DllImport("nvda.dll", CharSet = CharSet.Unicode)] private static extern Boolean nvdaController_isSpeaking();
        [DllImport("nvda.dll", CharSet = CharSet.Unicode)] private static extern void nvdaController_cancelSpeech();

        [自分("が")]
        public Boolean 起動している()
        {
            // Looks for nvda.dll beside this assembly before calling into it, whereas the other
            // classes check a path relative to the current directory.
            if (File.Exists(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\nvda.dll"))
            {
                // A return of zero counts as running; any other value counts as not running.
                if (nvdaController_testIfRunning() == 0) //nvdaController_testIfRunningが0かどうかをチェック
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
		
		/// <summary>
		/// Only a 終了待ちフラグ of exactly 1 blocks until speech ends; any other value returns as soon as
		/// the text is sent, and nothing happens when the reader isn't running.
		/// </summary>
		[自分("が")]
		public void しゃべる([と]String メッセージ, [で][省略(0)]Int32 終了待ちフラグ)
		{
			if (起動している())
			{
				nvdaController_speakText(メッセージ);
				if (終了待ちフラグ == 1)
				{
					発声終了を待つ();
				}
			}
		}
		
		[自分("が")]
		public void 点字表示([と]String メッセージ)
		{
			if (起動している())
			{
				nvdaController_brailleMessage(メッセージ);
			}
		}
		
		[自分("が")]
		public void 発声終了を待つ()
		{
			if (起動している()) //起動しているをチェック
			{
				// Waits 50 ms before the first isSpeaking poll; the other classes' wait loops
				// start polling at once.
				Thread.Sleep(50);
				do
				{
					Thread.Sleep(1);
					// Keeps the Windows Forms message loop running on this thread while polling,
					// so the window can still repaint and handle input during the wait.
					Application.DoEvents();
				}
				while (nvdaController_isSpeaking());
			}
		}
		
		[自分("を")]
		public void 停止()
		{
			if (起動している()) //起動しているをチェック
			{
				nvdaController_cancelSpeech();
			}
		}
    }

    // PC-Talker用クラス
    public class PCTalker : IProduireStaticClass, IProduireClass
    {
        [DllImport("pctkusr.dll")] private static extern Boolean PCTKStatus();
        [DllImport("pctkusr.dll")] private static extern void PCTKPRead(String text);
        [DllImport("pctkusr.dll")] private static extern Boolean PCTKGetVStatus();
        [DllImport("pctkusr.dll")] private static extern void PCTKVReset();

        [自分("が")]
        public Boolean 起動している()
        {
            // && short-circuits, so PCTKStatus is only called when pctkusr.dll exists relative to
            // the current directory.
            return File.Exists("pctkusr.dll") && PCTKStatus();
        }
		
		[自分("が")]
		public void しゃべる([と]String メッセージ, [で][省略(0)]Int32 終了待ちフラグ)
		{
			if (起動している())
			{
				PCTKPRead(メッセージ);
				if (終了待ちフラグ == 1)
				{
					発声終了を待つ();
				}
			}
		}
		
		[自分("が")]
		public void 発声終了を待つ()
		{
			if (起動している()) //起動しているをチェック
			{
				do
				{
					Thread.Sleep(1);
					Application.DoEvents();
				}
				while (PCTKGetVStatus());
			}
		}
		
		[自分("を")]
		public void 停止()
		{
			if (起動している()) //起動しているをチェック
			{
				PCTKVReset();
			}
        }
    }

    // MMTalker用クラス
    public class MmTalker : IProduireStaticClass, IProduireClass
    {
        [DllImport("mmtkusr.dll")] private static extern Boolean MMTKStatus();
        [DllImport("mmtkusr.dll")] private static extern void MMTKPRead(String text);
        [DllImport("mmtkusr.dll")] private static extern Boolean MMTKGetVStatus();
        [DllImport("mmtkusr.dll")] private static extern void MMTKVReset();

        [自分("が")]
        public Boolean 起動している()
        {
            return File.Exists("mmtkusr.dll") && MMTKStatus();
        }
		
		[自分("が")]
		public void しゃべる([と]String メッセージ, [で][省略(0)]Int32 終了待ちフラグ)
		{
			if (起動している())
			{
				MMTKPRead(メッセージ);
				if (終了待ちフラグ == 1)
				{
					発声終了を待つ();
				}
			}
		}
		[自分("が")]
		public void 発声終了を待つ()
		{
			if (起動している()) //起動しているをチェック
			{
				do
				{
					Thread.Sleep(1);
					Application.DoEvents();
				}
				while (MMTKGetVStatus());
			}
		}
		
		[自分("を")]
		public void 停止()
		{
			if (起動している()) //起動しているをチェック
			{
				MMTKVReset();
			}
        }
    }

    // FocusTalk用クラス
    public class FocusTalk : IProduireStaticClass, IProduireClass
    {
        [DllImport("FocusTalkExt.dll")] private static extern Boolean FT_OutputVoiceText(String text);
        [DllImport("FocusTalkExt.dll")] private static extern Boolean FT_IsSoundBusy();
        [DllImport("FocusTalkExt.dll")] private static extern Boolean FT_StopSound();

        [自分("が")]
        public Boolean 起動している()
        {
            // Running is judged by a process named FocusTalk rather than by a call into the DLL.
            return File.Exists("FocusTalkExt.dll") && ProcessCheck.CheckProcess("FocusTalk");
        }
		
		[自分("が")]
		public void しゃべる([と]String メッセージ, [で][省略(0)]Int32 終了待ちフラグ)
		{
			if (起動している())
			{
				FT_OutputVoiceText(メッセージ);
				if (終了待ちフラグ == 1)
				{
					発声終了を待つ();
				}
			}
		}
		[自分("が")]
		public void 発声終了を待つ()
		{
			if (起動している()) //起動しているをチェック
			{
				do
				{
					Thread.Sleep(1);
					Application.DoEvents();
				}
				while (FT_IsSoundBusy());
			}
		}
		
		[自分("を")]
		public void 停止()
		{
			if (起動している()) //起動しているをチェック
			{
				FT_StopSound();
			}
        }
    }

    // XPのスクリーンリーダー用クラス
    public class XPリーダー : IProduireStaticClass, IProduireClass
    {
        [DllImport("soundp.dll")] private static extern Boolean SoundMessage(String text);
        [DllImport("soundp.dll")] private static extern Boolean SoundStatus();
        [DllImport("soundp.dll")] private static extern Boolean SoundStop();

        [自分("が")]
        public Boolean 起動している()
        {
            if (File.Exists("soundp.dll"))
            {
                // Either of the two process names counts as running; the second is checked only
                // when the first is absent.
                if (ProcessCheck.CheckProcess("95RD"))
                {
                    return true;
                }
                else if (ProcessCheck.CheckProcess("XPRD"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

		[自分("が")]
		public void しゃべる([と]String メッセージ, [で][省略(0)]Int32 終了待ちフラグ)
		{
			if (起動している())
			{
				SoundMessage(メッセージ);
				if (終了待ちフラグ == 1)
				{
					発声終了を待つ();
				}
			}
		}
		[自分("が")]
		public void 発声終了を待つ()
		{
			if (起動している()) //起動しているをチェック
			{
				do
				{
					Thread.Sleep(1);
					Application.DoEvents();
				}
				while (SoundStatus());
			}
		}
		
		[自分("を")]
		public void 停止()
		{
			if (起動している()) //起動しているをチェック
			{
				SoundStop();
			}
        }
    }

    public class 読み上げソフト : IProduireStaticClass, IProduireClass
	{
		/// <summary>
		/// Indexed by ScreenReaderNumber minus one, so number 1 maps to 自動選択 and 9 to 音声なし.
		/// </summary>
		private readonly string[] ScreenReaderNameList = new string[9]
		{
			"自動選択", 
			"クリップボード", 
			"PC-Talker", 
			"NVDA", 
			"MMトーカー", 
			"FocusTalk", 
			"XPリーダー", 
			"SAPI", 
			"音声なし"
		};
		private PCTalker PCTalker = new PCTalker();
		private NVDA NVDA = new NVDA();
		private MmTalker MmTalker = new MmTalker();
		private FocusTalk FocusTalk = new FocusTalk();
		private XPリーダー XPリーダー = new XPリーダー();
		private SAPI SAPI = new SAPI();

		/// <summary>
		/// Stays 0 until 初期化 succeeds; reading 名前 before then indexes ScreenReaderNameList at -1
		/// and throws IndexOutOfRangeException.
		/// </summary>
		private int ScreenReaderNumber;
		/// <summary>
		/// Set through 点字表示; only the NVDA branch of しゃべる reads it.
		/// </summary>
		private bool braille;
		
		[自分("を")]
		public string 初期化([で][省略(1)]Int32 読み上げソフト番号){
			// Number 1 probes the readers in a fixed order and keeps the first one running; SAPI
			// (8) is never chosen here. For example, with NVDA and FocusTalk both running the
			// result is 4 and 名前 returns NVDA; with none running it falls back to 9, which speaks
			// nothing.
			if (読み上げソフト番号 == 1){
				if (this.PCTalker.起動している()){
					ScreenReaderNumber = 3;
				} else if (this.NVDA.起動している()){
					ScreenReaderNumber = 4;
				} else if (this.MmTalker.起動している()){
					ScreenReaderNumber = 5;
				} else if (this.FocusTalk.起動している()){
					ScreenReaderNumber = 6;
				} else if (this.XPリーダー.起動している()){
					ScreenReaderNumber = 7;
				} else {
					ScreenReaderNumber = 9;
				}
			} else if (読み上げソフト番号 == 2){
				ScreenReaderNumber = 2;
			} else if (読み上げソフト番号 == 3){
				ScreenReaderNumber = 3;
			} else if (読み上げソフト番号 == 4){
				ScreenReaderNumber = 4;
			} else if (読み上げソフト番号 == 5){
				ScreenReaderNumber = 5;
			} else if (読み上げソフト番号 == 6){
				ScreenReaderNumber = 6;
			} else if (読み上げソフト番号 == 7){
				ScreenReaderNumber = 7;
			} else if (読み上げソフト番号 == 8){
				ScreenReaderNumber = 8;
			} else if (読み上げソフト番号 == 9){
				ScreenReaderNumber = 9;
			} else {
				// Throws before ScreenReaderNumber is written, so the previous choice stays in
				// effect.
				throw new ProduireException("読み上げソフトの番号が不正です。読み上げソフトの番号は、1から9までの間の数字を指定してください。");
			}
			// Returns the name chosen, e.g. クリップボード for number 2.
			return 名前;
		}
		
		[自分("が")]
		public void しゃべる([と]String メッセージ, [で][省略(0)]Int32 終了待ちフラグ){
			// ScreenReaderNumber is never 1 after 初期化; 9 and the unset 0 match no branch, so the
			// message is dropped.
			if (ScreenReaderNumber == 2){
				// Clipboard.SetText rejects null or empty text, so those are skipped; 終了待ちフラグ has
				// no effect on this branch.
				if (!String.IsNullOrEmpty(メッセージ)) Clipboard.SetText(メッセージ);
			} else if (ScreenReaderNumber == 3){
				this.PCTalker.しゃべる(メッセージ, 終了待ちフラグ);
			} else if (ScreenReaderNumber == 4){
				// The braille message goes out before speech starts, and only when 点字表示 was set to
				// true.
				if (braille){
					this.NVDA.点字表示(メッセージ);
				}
				this.NVDA.しゃべる(メッセージ, 終了待ちフラグ);
			} else if (ScreenReaderNumber == 5){
				this.MmTalker.しゃべる(メッセージ, 終了待ちフラグ);
			} else if (ScreenReaderNumber == 6){
				this.FocusTalk.しゃべる(メッセージ, 終了待ちフラグ);
			} else if (ScreenReaderNumber == 7){
				this.XPリーダー.しゃべる(メッセージ, 終了待ちフラグ);
			} else if (ScreenReaderNumber == 8){
				// Cancels any queued asynchronous SAPI speech first, so the new message replaces
				// it instead of waiting behind it.
				this.SAPI.停止();
				this.SAPI.しゃべる(メッセージ, 終了待ちフラグ);
			}
		}
		
		[自分("を")]
		public void 停止(){
			if (ScreenReaderNumber == 2){
				// Clears the whole clipboard, not only text that しゃべる put there.
				Clipboard.Clear();
			} else if (ScreenReaderNumber == 3){
				this.PCTalker.停止();
			} else if (ScreenReaderNumber == 4){
				this.NVDA.停止();
			} else if (ScreenReaderNumber == 5){
				this.MmTalker.停止();
			} else if (ScreenReaderNumber == 6){
				this.FocusTalk.停止();
			} else if (ScreenReaderNumber == 7){
				this.XPリーダー.停止();
			} else if (ScreenReaderNumber == 8){
				this.SAPI.停止();
			}
		}
		
		public bool 点字表示{
			set{
				braille = value;
			}
		}
		
		public string 名前{
			get{
				return ScreenReaderNameList[ScreenReaderNumber - 1];
			}
		}
		
		/// <summary>
		/// The Sapi properties forward to the single SAPI instance held here, so voice settings
		/// carry over when 初期化 is called again.
		/// </summary>
		public string[] Sapi音声一覧{
			get{
				return this.SAPI.話者一覧;
			}
		}
		
		public string Sapi音声{
			get{
				return this.SAPI.名前;
			}
			set{
				this.SAPI.名前 = value;
			}
		}
		
		public Int32 Sapi速度{
			get{
				return this.SAPI.速度;
			}
			set{
				this.SAPI.速度 = value;
			}
		}
		
		public Int32 Sapi音量{
			get{
				return this.SAPI.音量;
			}
			set{
				this.SAPI.音量 = value;
			}
		}
		
		public System.Speech.Synthesis.SynthesizerState Sapiステータス{
			get{
				return this.SAPI.状態;
			}
		}
	}
	
	public class SAPI : IProduireStaticClass, IProduireClass
	{
		System.Speech.Synthesis.SpeechSynthesizer speech = new System.Speech.Synthesis.SpeechSynthesizer();
		
		public string[] 話者一覧
		{
			get
			{
				// Copies the voice names in the order GetInstalledVoices returns them.
				var installedVoices = speech.GetInstalledVoices();
				string[] voices = new string[installedVoices.Count];
				int i = 0;
				foreach (var voice in installedVoices)
				{
					voices[i] = voice.VoiceInfo.Name;
					i++;
				}
				return voices;
			}
		}

		public string 名前
		{
			get { return speech.Voice.Name; }
			// SelectVoice throws ArgumentException when no installed voice has this name.
			set { speech.SelectVoice(value); }
		}
		
		public System.Speech.Synthesis.VoiceGender 性別
		{
			get { return speech.Voice.Gender; }
			set { speech.SelectVoiceByHints(value); }
		}
		
		public System.Speech.Synthesis.VoiceAge 年齢
		{
			get { return speech.Voice.Age; }
			// Passes the current gender along with the new age, so setting 年齢 keeps the gender
			// hint.
			set { speech.SelectVoiceByHints(性別, value); }
		}
		
		public string 国籍
		{
			get { return speech.Voice.Culture.Name; }
		}
		
		public Int32 音量
		{
			get { return speech.Volume; }
			// SpeechSynthesizer accepts 0 to 100 for Volume and -10 to 10 for Rate.
			set { speech.Volume = value; }
		}
		
		public Int32 速度
		{
			get { return speech.Rate; }
			set { speech.Rate = value; }
		}
		
		public System.Speech.Synthesis.SynthesizerState 状態
		{
			get { return speech.State; }
		}
		
		[自分("が")]
		public void しゃべる([と]String メッセージ, [で][省略(0)]Int32 終了待ちフラグ)
		{
			// Flag 1 uses the synchronous Speak, which blocks this thread without pumping
			// messages, unlike the DLL-based wait loops; any other value queues the text with
			// SpeakAsync.
			if (終了待ちフラグ == 1)
			{
				speech.Speak(メッセージ);
			}
			else
			{
				speech.SpeakAsync(メッセージ);
			}
		}

		[自分("を"), 手順("一時停止")]
		public void 一時停止()
		{
			speech.Pause();
		}
		
		[自分("を"), 手順("停止")]
		public void 停止()
		{
			// Cancels every queued SpeakAsync operation, whereas 一時停止 and 再開 pause and resume the
			// synthesizer without dropping text.
			speech.SpeakAsyncCancelAll();
		}
		
		[自分("を"), 手順("再開")]
		public void 再開()
		{
			speech.Resume();
		}
	}
}
