/*
 * Stand-in for the Windows CE device's native libraries (coredll.dll, aygshell.dll) under Mono.
 * It exports exactly the functions the project imports: free disk space and the special folders
 * come from this machine (under $HOME), the device id from /etc/machine-id, processes are started
 * with fork/exec (a .exe under mono). There is no soft input panel and there are no native windows:
 * those calls answer "not found" / 0. SetSystemTime leaves this machine's clock alone.
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/wait.h>
#include <unistd.h>

/* Device paths use backslashes: read them as slashes. */
static void host_path(const char *in, char *out, size_t size)
{
	size_t i;
	for (i = 0; in && in[i] && i + 1 < size; i++)
		out[i] = in[i] == '\\' ? '/' : in[i];
	out[i] = 0;
}

int GetDiskFreeSpaceEx(const char *dir, uint64_t *freeToCaller, uint64_t *total, uint64_t *totalFree)
{
	char path[4096];
	struct statvfs st;
	host_path(dir, path, sizeof(path));
	if (statvfs(path[0] ? path : "/", &st) != 0)
		return 0;
	if (freeToCaller) *freeToCaller = (uint64_t)st.f_bavail * st.f_frsize;
	if (total) *total = (uint64_t)st.f_blocks * st.f_frsize;
	if (totalFree) *totalFree = (uint64_t)st.f_bfree * st.f_frsize;
	return 1;
}

static void make_dirs(char *path)
{
	char *p;
	for (p = path + 1; *p; p++)
		if (*p == '/') { *p = 0; mkdir(path, 0755); *p = '/'; }
	mkdir(path, 0755);
}

/* The device's special folders, laid out under $HOME and made when first asked for. */
int SHGetSpecialFolderPath(void *owner, char *path, int folder, int create)
{
	const char *home = getenv("HOME");
	const char *name;
	switch (folder) {
	case 0: case 16: name = "My Documents"; break;
	case 2: name = "Windows/Start Menu/Programs"; break;
	case 5: name = "My Documents"; break;
	case 6: name = "Windows/Favorites"; break;
	case 7: name = "Windows/StartUp"; break;
	case 8: name = "Windows/Recent"; break;
	case 11: name = "Windows/Start Menu"; break;
	case 13: name = "My Documents/My Music"; break;
	case 14: name = "My Documents/My Videos"; break;
	case 20: name = "Windows/Fonts"; break;
	case 26: name = "Application Data"; break;
	case 36: name = "Windows"; break;
	case 38: name = "Program Files"; break;
	case 39: name = "My Documents/My Pictures"; break;
	default: return 0;
	}
	if (!path || !home)
		return 0;
	/* the device's start menu always holds its Programs folder */
	if (folder == 11) {
		snprintf(path, 255, "%s/%s/Programs", home, name);
		make_dirs(path);
	}
	snprintf(path, 255, "%s/%s", home, name);
	make_dirs(path);
	return 1;
}

/* IOCTL_HAL_GET_DEVICEID: a DEVICE_ID block (preset id and platform id) from /etc/machine-id. */
int KernelIoControl(int code, void *in, int inSize, unsigned char *out, int outSize, int *returned)
{
	unsigned char id[16] = {0};
	char hex[64] = {0};
	int i;
	FILE *f;
	if (code != 0x01010054 || !out || outSize < 40)
		return 0;
	f = fopen("/etc/machine-id", "r");
	if (!f || !fgets(hex, sizeof(hex), f)) {
		if (f) fclose(f);
		return 0;
	}
	fclose(f);
	for (i = 0; i < 16 && isxdigit((unsigned char)hex[2 * i]) && isxdigit((unsigned char)hex[2 * i + 1]); i++) {
		unsigned int b;
		sscanf(hex + 2 * i, "%2x", &b);
		id[i] = (unsigned char)b;
	}
	memset(out, 0, outSize);
	*(int32_t *)(out + 0) = 40;   /* dwSize */
	*(int32_t *)(out + 4) = 20;   /* dwPresetIDOffset */
	*(int32_t *)(out + 8) = 10;   /* dwPresetIDBytes */
	*(int32_t *)(out + 12) = 30;  /* dwPlatformIDOffset */
	*(int32_t *)(out + 16) = 6;   /* dwPlatformIDBytes */
	memcpy(out + 20, id, 10);
	memcpy(out + 30, id + 10, 6);
	if (returned) *returned = 40;
	return 1;
}

/* SPI_GETOEMINFO: this machine's host name, as UTF-16. */
int SystemParametersInfoW(unsigned int action, unsigned int param, uint16_t *buffer, unsigned int winIni)
{
	char host[256] = {0};
	unsigned int i;
	if (action != 258 || !buffer || gethostname(host, sizeof(host) - 1) != 0)
		return 0;
	for (i = 0; host[i] && i + 1 < param; i++)
		buffer[i] = (unsigned char)host[i];
	buffer[i] = 0;
	return 1;
}

typedef struct { intptr_t hProcess, hThread, processId, threadId; } PROCESS_INFORMATION;

#define MAX_CHILDREN 64
static struct { pid_t pid; int done; int code; } children[MAX_CHILDREN];

static void remember(pid_t pid)
{
	int i;
	for (i = 0; i < MAX_CHILDREN; i++)
		if (children[i].pid == 0 || children[i].done == 2) {
			children[i].pid = pid; children[i].done = 0; children[i].code = 0;
			return;
		}
}

static int child_index(intptr_t handle)
{
	int i;
	for (i = 0; i < MAX_CHILDREN; i++)
		if (children[i].pid && children[i].pid == (pid_t)handle && children[i].done != 2)
			return i;
	return -1;
}

static void reap(int i, int options)
{
	int status;
	if (children[i].done)
		return;
	if (waitpid(children[i].pid, &status, options) == children[i].pid) {
		children[i].done = 1;
		children[i].code = WIFEXITED(status) ? WEXITSTATUS(status) : 1;
	}
}

/* Starts the image with its command line; an image that does not exist fails. */
int CreateProcess(const char *image, const char *cmdLine, void *pa, void *ta, int inherit, int flags,
	void *env, void *dir, unsigned char *si, PROCESS_INFORMATION *pi)
{
	char path[4096], args[8192], *argv[128], *p;
	int argc = 0, len;
	pid_t pid;
	host_path(image, path, sizeof(path));
	if (access(path, F_OK) != 0)
		return 0;
	len = strlen(path);
	if (len > 4 && strcasecmp(path + len - 4, ".exe") == 0)
		argv[argc++] = "mono";
	argv[argc++] = path;
	snprintf(args, sizeof(args), "%s", cmdLine ? cmdLine : "");
	for (p = args; *p && argc < 127; ) {
		while (*p == ' ') p++;
		if (!*p) break;
		if (*p == '"') {
			argv[argc++] = ++p;
			while (*p && *p != '"') p++;
		} else {
			argv[argc++] = p;
			while (*p && *p != ' ') p++;
		}
		if (*p) *p++ = 0;
	}
	argv[argc] = NULL;
	pid = fork();
	if (pid < 0)
		return 0;
	if (pid == 0) {
		execvp(argv[0], argv);
		_exit(127);
	}
	remember(pid);
	if (pi) {
		pi->hProcess = pid;
		pi->hThread = 0;
		pi->processId = pid;
		pi->threadId = 0;
	}
	return 1;
}

unsigned int WaitForSingleObject(intptr_t handle, unsigned int ms)
{
	int i = child_index(handle);
	if (i < 0)
		return 0xFFFFFFFF; /* WAIT_FAILED */
	reap(i, 0);
	return 0;
}

int GetExitCodeProcess(intptr_t handle, int *code)
{
	int i = child_index(handle);
	if (i < 0 || !code)
		return 0;
	reap(i, WNOHANG);
	*code = children[i].done ? children[i].code : 259; /* STILL_ACTIVE */
	return 1;
}

int CloseHandle(intptr_t handle)
{
	int i = child_index(handle);
	if (i < 0)
		return handle != 0;
	reap(i, WNOHANG);
	if (children[i].done)
		children[i].done = 2;
	return 1;
}

/* No soft input panel and no native windows here. */
void *FindWindow(const char *caption, const char *className) { return 0; }
void *GetWindow(void *hwnd, unsigned int cmd) { return 0; }
int ShowWindow(void *hwnd, int state) { return 0; }
int SipGetInfo(void *info) { return 0; }
int SipSetInfo(void *info) { return 0; }
int SendMessage(void *hwnd, unsigned int msg, int wParam, int lParam) { return 0; }
int GetWindowLong(void *hwnd, int index) { return 0; }
int SetWindowLong(void *hwnd, int index, int value) { return 0; }
int SHSetInputContext(void *hwnd, unsigned int feature, int *value) { return 0; }

/* The device clock: this machine's clock is left alone. */
int SetSystemTime(const void *systemTime) { return 1; }
