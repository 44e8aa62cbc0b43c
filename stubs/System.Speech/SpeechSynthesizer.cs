// Stand-in for System.Speech's synthesizer and the speech device behind it, which Mono lacks: a
// few voices of its own, and speech that writes each text, and each stop, as one line to the
// readers' log (the file named by SCREEN_READER_LOG, else standard error), then takes as long as
// the text's length and Rate give, paused time not counted.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Speech.Synthesis
{
	public enum VoiceGender { NotSet, Male, Female, Neutral }
	public enum VoiceAge { NotSet = 0, Child = 10, Teen = 15, Adult = 30, Senior = 65 }
	public enum SynthesizerState { Ready, Speaking, Paused }

	public class VoiceInfo
	{
		internal VoiceInfo(string name, VoiceGender gender, VoiceAge age, string culture)
		{
			Name = name;
			Gender = gender;
			Age = age;
			Culture = new CultureInfo(culture);
		}

		public string Name { get; private set; }
		public VoiceGender Gender { get; private set; }
		public VoiceAge Age { get; private set; }
		public CultureInfo Culture { get; private set; }
	}

	public class InstalledVoice
	{
		internal InstalledVoice(VoiceInfo voice) { VoiceInfo = voice; }

		public VoiceInfo VoiceInfo { get; private set; }
	}

	public class SpeechSynthesizer
	{
		static readonly VoiceInfo[] voices = {
			new VoiceInfo("Stand-in Aoi", VoiceGender.Female, VoiceAge.Adult, "ja-JP"),
			new VoiceInfo("Stand-in Kenta", VoiceGender.Male, VoiceAge.Adult, "ja-JP"),
			new VoiceInfo("Stand-in Emma", VoiceGender.Female, VoiceAge.Child, "en-US"),
			new VoiceInfo("Stand-in George", VoiceGender.Male, VoiceAge.Senior, "en-GB"),
		};

		readonly Queue<string> queue = new Queue<string>();
		int speaking;
		bool working;
		volatile int cancelled;
		volatile bool paused;

		public SpeechSynthesizer()
		{
			Voice = voices[0];
			Volume = 100;
		}

		public VoiceInfo Voice { get; private set; }
		public int Volume { get; set; }
		public int Rate { get; set; }

		public SynthesizerState State
		{
			get
			{
				lock (queue)
				{
					if (paused) return SynthesizerState.Paused;
					return speaking + queue.Count > 0 ? SynthesizerState.Speaking : SynthesizerState.Ready;
				}
			}
		}

		public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
		{
			return Array.AsReadOnly(Array.ConvertAll(voices, v => new InstalledVoice(v)));
		}

		public void SelectVoice(string name)
		{
			VoiceInfo voice = Array.Find(voices, v => v.Name == name);
			if (voice == null) throw new ArgumentException("No installed voice is named \"" + name + "\".", "name");
			Voice = voice;
		}

		public void SelectVoiceByHints(VoiceGender gender)
		{
			SelectVoiceByHints(gender, VoiceAge.NotSet);
		}

		public void SelectVoiceByHints(VoiceGender gender, VoiceAge age)
		{
			// The first voice of that gender and age, else of that gender; with none the voice stays.
			Voice = Array.Find(voices, v => Fits(v, gender, age)) ?? Array.Find(voices, v => Fits(v, gender, VoiceAge.NotSet)) ?? Voice;
		}

		static bool Fits(VoiceInfo voice, VoiceGender gender, VoiceAge age)
		{
			return (gender == VoiceGender.NotSet || voice.Gender == gender) && (age == VoiceAge.NotSet || voice.Age == age);
		}

		public void Speak(string textToSpeak)
		{
			lock (queue) speaking++;
			Say("Speak", textToSpeak);
			lock (queue) speaking--;
		}

		public void SpeakAsync(string textToSpeak)
		{
			lock (queue)
			{
				queue.Enqueue(textToSpeak);
				if (working) return;
				working = true;
			}
			// One worker says the queued texts in turn, and ends when the queue is empty.
			new Thread(() => {
				while (true)
				{
					string text;
					lock (queue)
					{
						if (queue.Count == 0) { working = false; return; }
						text = queue.Dequeue();
						speaking++;
					}
					Say("SpeakAsync", text);
					lock (queue) speaking--;
				}
			}) { IsBackground = true }.Start();
		}

		public void SpeakAsyncCancelAll()
		{
			lock (queue)
			{
				queue.Clear();
				cancelled++;
			}
			Log("SAPI SpeakAsyncCancelAll");
		}

		public void Pause() { paused = true; }
		public void Resume() { paused = false; }

		void Say(string call, string text)
		{
			int turn = cancelled;
			Log("SAPI " + call + " (" + Voice.Name + "): " + text);
			// 60 ms a character at Rate 0, 10 ms at Rate 10 and 110 ms at Rate -10.
			for (int left = text.Length * (60 - 5 * Rate); left > 0 && turn == cancelled; Thread.Sleep(10))
				if (!paused) left -= 10;
		}

		static void Log(string line)
		{
			string path = Environment.GetEnvironmentVariable("SCREEN_READER_LOG");
			if (string.IsNullOrEmpty(path)) Console.Error.WriteLine(line);
			else lock (voices) File.AppendAllText(path, line + "\n");
		}
	}
}
