/* Stand-in for the VNC server (winvnc.exe), which can't be had here. With no argument it runs until
 * it is ended; "winvnc.exe -kill", which TeleViewServer runs on Exit, ends every other running
 * winvnc.exe and exits. */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
	char path[64], name[32];
	struct dirent *e;
	DIR *proc;
	FILE *f;
	int pid;

	if (argc < 2 || strcmp(argv[1], "-kill") != 0) {
		for (;;)
			pause();
	}

	proc = opendir("/proc");
	while (proc != NULL && (e = readdir(proc)) != NULL) {
		pid = atoi(e->d_name);
		if (pid <= 0 || pid == getpid())
			continue;
		snprintf(path, sizeof(path), "/proc/%d/comm", pid);
		f = fopen(path, "r");
		if (f == NULL)
			continue;
		if (fgets(name, sizeof(name), f) != NULL && strcmp(name, "winvnc.exe\n") == 0)
			kill(pid, SIGTERM);
		fclose(f);
	}
	return 0;
}
