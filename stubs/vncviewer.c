/* Stand-in for the VNC viewer (vncviewer.exe), which can't be had here. TeleViewServer starts it as
 * "vncviewer.exe -listen PORT -encodings ...": like the viewer waiting for a VNC server to call
 * in, it listens on TCP PORT on loopback and waits until it is ended. Other options are ignored. */
#include <arpa/inet.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int main(int argc, char **argv)
{
	struct sockaddr_in addr;
	int i, fd, one = 1;

	memset(&addr, 0, sizeof(addr));
	addr.sin_family = AF_INET;
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	for (i = 1; i + 1 < argc; i++)
		if (strcmp(argv[i], "-listen") == 0)
			addr.sin_port = htons(atoi(argv[i + 1]));
	if (addr.sin_port == 0)
		return 1;

	fd = socket(AF_INET, SOCK_STREAM, 0);
	setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof(one));
	if (bind(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0 || listen(fd, 1) != 0)
		return 1;
	for (;;)
		pause();
}
