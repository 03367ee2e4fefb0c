/* Stand-in for Windows' kernel32.dll under Mono, built as libkernel32.so: only the calls that
 * RailworksProvider makes, on top of dlopen and POSIX signals. RailworksProvider's App.config maps
 * kernel32 to this library on systems other than Windows. */
#include <dlfcn.h>
#include <pthread.h>
#include <semaphore.h>
#include <signal.h>
#include <string.h>
#include <unistd.h>

#define ERROR_MOD_NOT_FOUND 126
#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2

typedef int (*ctrl_handler)(int ctrl_type);

static int last_error;
static ctrl_handler handler;
static sem_t signalled;
static volatile sig_atomic_t caught_signal;

void *LoadLibrary(const char *path)
{
    void *module = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    last_error = module ? 0 : ERROR_MOD_NOT_FOUND;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

int GetLastError(void)
{
    return last_error;
}

/* Only records the signal: the handler runs on its own thread, outside the signal handler. */
static void on_signal(int sig)
{
    caught_signal = sig;
    sem_post(&signalled);
}

static void *dispatch(void *unused)
{
    (void)unused;
    while (sem_wait(&signalled) != 0)
        ;
    int sig = caught_signal;
    if (handler)
        handler(sig == SIGINT ? CTRL_C_EVENT : CTRL_CLOSE_EVENT);
    _exit(128 + sig);
    return NULL;
}

int SetConsoleCtrlHandler(ctrl_handler routine, int add)
{
    static int started;
    if (!add) {
        if (handler == routine)
            handler = NULL;
        return 1;
    }
    handler = routine;
    if (!started) {
        pthread_t thread;
        struct sigaction action;
        started = 1;
        sem_init(&signalled, 0, 0);
        pthread_create(&thread, NULL, dispatch, NULL);
        pthread_detach(thread);
        memset(&action, 0, sizeof action);
        action.sa_handler = on_signal;
        sigemptyset(&action.sa_mask);
        sigaction(SIGINT, &action, NULL);
        sigaction(SIGTERM, &action, NULL);
    }
    return 1;
}
