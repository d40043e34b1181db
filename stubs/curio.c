/* Stand-in for the game: built as Curio.exe and as "Vuplex WebView.vuplex.exe" (its web view).
 * "Curio.exe [GB]" keeps GB (default 1) resident by writing to every page each second, then starts
 * one "Vuplex WebView.vuplex.exe --type=renderer" from its own folder; it ends both on SIGTERM or
 * SIGINT. The web view idles until its parent is gone. */
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

#define WEBVIEW "Vuplex WebView.vuplex.exe"

static volatile sig_atomic_t stop;

static void on_signal(int sig)
{
    (void)sig;
    stop = 1;
}

static int webview(void)
{
    pid_t parent = getppid();
    while (getppid() == parent) usleep(200 * 1000);
    return 0;
}

static pid_t start_webview(void)
{
    char path[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", path, sizeof path - sizeof WEBVIEW - 1);
    if (n <= 0) return -1;
    path[n] = 0;
    char *slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, WEBVIEW);
    pid_t pid = fork();
    if (pid == 0)
    {
        execl(path, path, "--type=renderer", (char *)NULL);
        perror(path);
        _exit(127);
    }
    return pid;
}

int main(int argc, char **argv)
{
    const char *base = strrchr(argv[0], '/');
    base = base ? base + 1 : argv[0];
    if (strncmp(base, "Vuplex", 6) == 0 || (argc > 1 && strncmp(argv[1], "--type=", 7) == 0))
        return webview();

    double gb = argc > 1 ? atof(argv[1]) : 1;
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    size_t size = (size_t)(gb * 1073741824.0) / page * page;
    if (size == 0) size = page;
    volatile unsigned char *mem = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (mem == MAP_FAILED)
    {
        perror("Curio: mmap");
        return 1;
    }

    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_signal;
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);

    /* The web view starts once the memory is resident, as the game loads before its browser. */
    pid_t child = 0;
    for (unsigned char tick = 1; !stop; tick++)
    {
        for (size_t off = 0; off < size && !stop; off += page) mem[off] = tick;
        if (child == 0) child = start_webview();
        else if (child > 0 && waitpid(child, NULL, WNOHANG) == child) child = -1;   /* reap a dead web view */
        sleep(1);
    }
    if (child > 0)
    {
        kill(child, SIGTERM);
        waitpid(child, NULL, 0);
    }
    return 0;
}
