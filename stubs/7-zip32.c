/* Replacement for 7-zip32.dll, the Windows library that SZip calls: its three functions, handing the real work on to 7-Zip's command 7zz. */
#include <fcntl.h>
#include <spawn.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

/* The version of the 7zz on the PATH, as major*100+minor: 26.02 gives 2602; 0 when there is none. */
unsigned short SevenZipGetVersion(void)
{
	char line[256];
	int major = 0, minor = 0;
	FILE *p = popen("7zz 2>/dev/null", "r");
	if (!p) return 0;
	while (fgets(line, sizeof line, p))
	{
		char *s = strstr(line, "7-Zip");
		if (s && !major)
			for (; *s && sscanf(s, "%d.%d", &major, &minor) != 2; s++) major = 0;
	}
	pclose(p);
	return (unsigned short)(major * 100 + minor);
}

/* The command line then comes as UTF-8, which is how 7zz takes it anyway. */
int SevenZipSetUnicodeMode(int unicode_mode)
{
	return 1;
}

/* Runs 7zz with the command and switches of cmd_line, split as SZip writes it (spaces between
   arguments, double quotes around parts of one), less -hide, which is 7-zip32's alone. What 7zz
   printed goes to output, NUL-terminated and never past size bytes; returns 7zz's exit code. */
int SevenZip(int hwnd, const char *cmd_line, char *output, int size)
{
	char words[strlen(cmd_line) + 1], *w = words, *argv[64];
	int argc = 0, quoted = 0, status, got, n = 0;
	argv[argc++] = "7zz";
	for (const char *c = cmd_line; *c;)
	{
		while (*c == ' ') c++;
		if (!*c) break;
		char *word = w;
		for (; *c && (quoted || *c != ' '); c++)
			if (*c == '"') quoted = !quoted;
			else *w++ = *c;
		*w++ = 0;
		if (strcmp(word, "-hide") && argc < 63) argv[argc++] = word;
	}
	argv[argc] = NULL;

	int out[2];
	pid_t pid;
	posix_spawn_file_actions_t actions;
	if (pipe(out)) return -1;
	posix_spawn_file_actions_init(&actions);
	/* Standard input is empty, so 7zz never waits for a password that was not given. */
	posix_spawn_file_actions_addopen(&actions, 0, "/dev/null", O_RDONLY, 0);
	posix_spawn_file_actions_adddup2(&actions, out[1], 1);
	posix_spawn_file_actions_adddup2(&actions, out[1], 2);
	posix_spawn_file_actions_addclose(&actions, out[0]);
	int failed = posix_spawnp(&pid, "7zz", &actions, NULL, argv, environ);
	posix_spawn_file_actions_destroy(&actions);
	close(out[1]);
	char chunk[4096];
	/* Read to the end, so 7zz never blocks on a full pipe, keeping what fits. */
	while ((got = read(out[0], chunk, sizeof chunk)) > 0)
		for (int i = 0; i < got && n < size - 1; i++) output[n++] = chunk[i];
	close(out[0]);
	output[n] = 0;
	if (failed) return -1;
	waitpid(pid, &status, 0);
	return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}
