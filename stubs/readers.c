/* Stand-in for the five screen readers' Windows client libraries (nvda.dll, pctkusr.dll, mmtkusr.dll,
   FocusTalkExt.dll, soundp.dll): built once for each, with -D and the reader's name, into a file of
   that name. Each reports its reader running and not busy, and writes each text it gets and each
   stop as one line to the log: the file named by SCREEN_READER_LOG, else standard error. */
#include <stdio.h>
#include <stdlib.h>

static void say(const char *reader, const char *call, const char *text)
{
	const char *path = getenv("SCREEN_READER_LOG");
	FILE *log = path && *path ? fopen(path, "a") : stderr;
	if (!log) return;
	if (text) fprintf(log, "%s %s: %s\n", reader, call, text);
	else fprintf(log, "%s %s\n", reader, call);
	if (log != stderr) fclose(log);
}

#ifdef NVDA
#include <iconv.h>
#include <stdint.h>

/* NVDA's strings come as UTF-16. */
static void say16(const char *call, const uint16_t *text)
{
	size_t n = 0;
	while (text[n]) n++;
	char utf8[3 * n + 1], *in = (char *)text, *out = utf8;
	size_t in_left = 2 * n, out_left = 3 * n;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	iconv(cd, &in, &in_left, &out, &out_left);
	iconv_close(cd);
	*out = 0;
	say("NVDA", call, utf8);
}

int nvdaController_testIfRunning(void) { return 0; }
void nvdaController_speakText(const uint16_t *text) { say16("speakText", text); }
void nvdaController_brailleMessage(const uint16_t *text) { say16("brailleMessage", text); }
int nvdaController_isSpeaking(void) { return 0; }
void nvdaController_cancelSpeech(void) { say("NVDA", "cancelSpeech", NULL); }
#endif

#ifdef PCTALKER
int PCTKStatus(void) { return 1; }
void PCTKPRead(const char *text) { say("PC-Talker", "PCTKPRead", text); }
int PCTKGetVStatus(void) { return 0; }
void PCTKVReset(void) { say("PC-Talker", "PCTKVReset", NULL); }
#endif

#ifdef MMTALKER
int MMTKStatus(void) { return 1; }
void MMTKPRead(const char *text) { say("MMTalker", "MMTKPRead", text); }
int MMTKGetVStatus(void) { return 0; }
void MMTKVReset(void) { say("MMTalker", "MMTKVReset", NULL); }
#endif

#ifdef FOCUSTALK
int FT_OutputVoiceText(const char *text) { say("FocusTalk", "FT_OutputVoiceText", text); return 1; }
int FT_IsSoundBusy(void) { return 0; }
int FT_StopSound(void) { say("FocusTalk", "FT_StopSound", NULL); return 1; }
#endif

#ifdef XPREADER
int SoundMessage(const char *text) { say("XPReader", "SoundMessage", text); return 1; }
int SoundStatus(void) { return 0; }
int SoundStop(void) { say("XPReader", "SoundStop", NULL); return 1; }
#endif
