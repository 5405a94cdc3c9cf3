/*
 * Stand-in for Rendario.CrashHandler.Native.dll (Windows-only, absent), written from the P/Invoke declarations in
 * Rendario.CrashHandler.Net (CrashHandlerClient, CrashHandlerServer). Built by build.sh as
 * libRendarioCrashHandlerNative.so; Core.Shared.dll.config maps the DLL names to it for Mono.
 *
 * Client: InstallExceptionHandler installs handlers for the fatal signals (SIGSEGV, SIGBUS, SIGILL, SIGFPE, SIGABRT)
 * and for unhandled managed exceptions (Mono's unhandled exception hook). A fault that Mono turns into a managed
 * exception (a null reference in managed code) is passed on to Mono's own handler. Any other fatal fault, and
 * DumpProcessAndTerminate, calls the managed pre-terminate callback, writes a dump file (reason, diagnostic strings,
 * files for email, backtrace, memory map) into GetDumpPath's folder and ends the process. When a dump server runs
 * (StartServer, pipe name $RENDARIO_CRASH_SERVER_PIPE, default "Rendario.CrashHandler") and startDedicatedServer is
 * false, the client connects to it and the server writes the dump while the client waits; otherwise the client
 * writes it itself.
 * Server: StartServer listens on a local (abstract Unix) socket named after the pipe, reports connections and dump
 * requests through the managed callbacks.
 * Dump folder: $RENDARIO_CRASH_DUMP_PATH, default ${XDG_DATA_HOME:-$HOME/.local/share}/CrashDumps.
 * Strings: Mono marshals LPWStr as UTF-16; BSTRs are Mono's (a 4-byte length prefix, freed by Mono with free()).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <execinfo.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/un.h>
#include <time.h>
#include <ucontext.h>
#include <unistd.h>

typedef void (*PreTerminateCallback)(void);
typedef void (*ClientDumpRequested)(uint32_t processId, uint32_t clientThreadId, void *resumeClient, void *dumpFilePath,
                                    char isDotNetOutOfMemory, char dumpGenerationError, uint16_t **diagStrings,
                                    int32_t diagStringsCount, uint16_t **emailAttachments, int32_t emailAttachmentCount,
                                    char shouldPromptForSave);
typedef void (*ClientConnectionChange)(uint32_t processId, int connected, int newConnectionCount);
typedef void (*SuspendProcess)(uint32_t processId, uint32_t threadToIgnore);

#define MAX_STRINGS 64
static const int fatal_signals[] = {SIGSEGV, SIGBUS, SIGILL, SIGFPE, SIGABRT};
#define FATAL_COUNT ((int)(sizeof(fatal_signals) / sizeof(fatal_signals[0])))

static PreTerminateCallback pre_terminate;
static struct sigaction previous[FATAL_COUNT];
static char *diag[MAX_STRINGS];
static int diag_count;
static char *email[MAX_STRINGS];
static int email_count;
static int callback_filter_enabled;
static volatile sig_atomic_t terminating;
static int server_fd = -1; /* client's connection to a dump server */
static pthread_mutex_t strings_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- strings ---- */

static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (room for n units, terminated); returns the units written. */
static size_t utf8_to_utf16(const char *s, uint16_t *out, size_t n)
{
    size_t k = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && k + 2 < n) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) { c -= 0x10000; out[k++] = 0xD800 + (c >> 10); out[k++] = 0xDC00 + (c & 0x3FF); }
        else out[k++] = (uint16_t)c;
    }
    out[k] = 0;
    return k;
}

/* A BSTR as Mono reads and frees it: 4-byte byte length before the UTF-16 characters. */
static uint16_t *to_bstr(const char *s)
{
    size_t room = strlen(s) * 2 + 2;
    char *block = malloc(4 + room * 2);
    uint16_t *chars = (uint16_t *)(block + 4);
    uint32_t bytes = (uint32_t)(utf8_to_utf16(s, chars, room) * 2);
    memcpy(block, &bytes, 4);
    return chars;
}

static void set_strings(char **store, int *count, int n, uint16_t **strings)
{
    pthread_mutex_lock(&strings_lock);
    for (int i = 0; i < *count; i++) free(store[i]);
    *count = 0;
    for (int i = 0; i < n && i < MAX_STRINGS; i++) store[(*count)++] = utf16_to_utf8(strings[i]);
    pthread_mutex_unlock(&strings_lock);
}

/* ---- dump path and dump file ---- */

static void dump_folder(char *out, size_t n)
{
    const char *dir = getenv("RENDARIO_CRASH_DUMP_PATH");
    if (dir && *dir) { snprintf(out, n, "%s", dir); return; }
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(out, n, "%s/CrashDumps", data);
    else snprintf(out, n, "%s/.local/share/CrashDumps", getenv("HOME") ? getenv("HOME") : "/tmp");
}

static void make_dirs(const char *path)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0755); *p = '/'; }
    mkdir(tmp, 0755);
}

static void process_name(pid_t pid, char *out, size_t n)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/comm", (int)pid);
    snprintf(out, n, "process");
    FILE *f = fopen(path, "r");
    if (!f) return;
    if (fgets(out, (int)n, f)) out[strcspn(out, "\n")] = 0;
    fclose(f);
}

static void copy_file(FILE *to, const char *path)
{
    char buf[4096];
    size_t got;
    FILE *f = fopen(path, "r");
    if (!f) return;
    while ((got = fread(buf, 1, sizeof buf, f)) > 0) fwrite(buf, 1, got, to);
    fclose(f);
}

/* Writes the dump of process pid; backtrace is the crashing thread's, as text. Returns 0 on success. */
static int write_dump(pid_t pid, pid_t tid, const char *reason, char **diags, int ndiag, char **emails, int nemail,
                      const char *backtrace_text, char *path_out, size_t path_n)
{
    char dir[4096], name[64], stamp[32], maps[64];
    time_t now = time(NULL);
    struct tm tm;
    gmtime_r(&now, &tm);
    strftime(stamp, sizeof stamp, "%Y%m%d-%H%M%S", &tm);
    dump_folder(dir, sizeof dir);
    make_dirs(dir);
    process_name(pid, name, sizeof name);
    snprintf(path_out, path_n, "%s/%s-%d-%s.dmp", dir, name, (int)pid, stamp);
    FILE *f = fopen(path_out, "w");
    if (!f) return -1;
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", &tm);
    fprintf(f, "Crash dump\nProcess: %s (pid %d)\nThread: %d\nTime: %s\nReason: %s\n", name, (int)pid, (int)tid, stamp,
            reason);
    fprintf(f, "Diagnostic info:\n");
    for (int i = 0; i < ndiag; i++) fprintf(f, "  %s\n", diags[i]);
    fprintf(f, "Files for email:\n");
    for (int i = 0; i < nemail; i++) fprintf(f, "  %s\n", emails[i]);
    fprintf(f, "Backtrace:\n%s", backtrace_text ? backtrace_text : "");
    fprintf(f, "Memory map:\n");
    snprintf(maps, sizeof maps, "/proc/%d/maps", (int)pid);
    copy_file(f, maps);
    fclose(f);
    return 0;
}

static void *crash_frames[64]; /* taken in the signal handler, where the backtrace still shows the fault */
static int crash_frame_count;

static char *own_backtrace(void)
{
    void *own[64], **frames = crash_frame_count ? crash_frames : own;
    int n = crash_frame_count ? crash_frame_count : backtrace(own, 64);
    char **names = backtrace_symbols(frames, n);
    size_t size = 1;
    for (int i = 0; i < n; i++) size += strlen(names ? names[i] : "?") + 3;
    char *text = malloc(size), *p = text;
    for (int i = 0; i < n; i++) p += sprintf(p, "  %s\n", names ? names[i] : "?");
    *p = 0;
    free(names);
    return text;
}

/* ---- client <-> server messages: lines of text, the request ends with an empty line ---- */

static int write_all(int fd, const char *s)
{
    size_t n = strlen(s);
    while (n > 0) {
        ssize_t w = send(fd, s, n, MSG_NOSIGNAL); /* a server gone away must not end the client */
        if (w <= 0) return -1;
        s += w;
        n -= (size_t)w;
    }
    return 0;
}

static void write_line(int fd, const char *kind, const char *text)
{
    /* one line per value: newlines in a value become spaces */
    char *copy = strdup(text);
    for (char *p = copy; *p; p++)
        if (*p == '\n') *p = ' ';
    write_all(fd, kind);
    write_all(fd, copy);
    write_all(fd, "\n");
    free(copy);
}

static void pipe_address(const char *pipe_name, struct sockaddr_un *addr, socklen_t *len)
{
    memset(addr, 0, sizeof *addr);
    addr->sun_family = AF_UNIX;
    snprintf(addr->sun_path + 1, sizeof addr->sun_path - 1, "%s", pipe_name);
    *len = (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + strlen(addr->sun_path + 1));
}

static const char *client_pipe_name(void)
{
    const char *name = getenv("RENDARIO_CRASH_SERVER_PIPE");
    return name && *name ? name : "Rendario.CrashHandler";
}

/* Asks the server to write the dump; returns 0 when the server answered that it did. */
static int request_dump_from_server(const char *reason, const char *backtrace_text)
{
    char line[256];
    if (server_fd < 0) return -1;
    snprintf(line, sizeof line, "%ld", (long)syscall(SYS_gettid));
    write_line(server_fd, "tid ", line);
    write_line(server_fd, "reason ", reason);
    for (int i = 0; i < diag_count; i++) write_line(server_fd, "diag ", diag[i]);
    for (int i = 0; i < email_count; i++) write_line(server_fd, "email ", email[i]);
    char *bt = strdup(backtrace_text), *save = NULL;
    for (char *l = strtok_r(bt, "\n", &save); l; l = strtok_r(NULL, "\n", &save)) write_line(server_fd, "frame ", l);
    free(bt);
    if (write_all(server_fd, "\n") < 0) return -1;
    char answer[8] = {0};
    ssize_t got = read(server_fd, answer, sizeof answer - 1);
    return got > 0 && answer[0] == 'd' ? 0 : -1;
}

/* ---- the crash itself ---- */

static void dump_and_terminate(const char *reason, int exit_code)
{
    if (!terminating) {
        terminating = 1;
        if (pre_terminate) pre_terminate();
    }
    char *bt = own_backtrace();
    if (request_dump_from_server(reason, bt) != 0) {
        char path[4096];
        pid_t pid = getpid();
        if (write_dump(pid, (pid_t)syscall(SYS_gettid), reason, diag, diag_count, email, email_count, bt, path,
                       sizeof path) == 0)
            fprintf(stderr, "Crash dump written to %s\n", path);
        else
            fprintf(stderr, "Crash dump could not be written to %s: %s\n", path, strerror(errno));
    }
    _exit(exit_code);
}

typedef void *(*mono_domain_get_fn)(void);
typedef void *(*mono_jit_info_table_find_fn)(void *domain, void *addr);

/* True when Mono knows the faulting address as JIT-compiled managed code (it raises a managed exception there). */
static int fault_in_managed_code(void *context)
{
    static mono_domain_get_fn domain_get;
    static mono_jit_info_table_find_fn table_find;
    if (!domain_get) {
        domain_get = (mono_domain_get_fn)dlsym(RTLD_DEFAULT, "mono_domain_get");
        table_find = (mono_jit_info_table_find_fn)dlsym(RTLD_DEFAULT, "mono_jit_info_table_find");
    }
    if (!domain_get || !table_find || !context) return 0;
    void *ip = (void *)((ucontext_t *)context)->uc_mcontext.gregs[REG_RIP];
    void *domain = domain_get();
    return domain && table_find(domain, ip) != NULL;
}

static char crash_reason[160];
static int crash_exit_code;

static void crash_entry(void)
{
    dump_and_terminate(crash_reason, crash_exit_code);
}

/* Runs on Mono's signal stack (SA_ONSTACK, as Mono's own handler). A fault in managed code goes on to Mono's
 * handler. For any other the thread is sent on, out of the signal context and on its own stack, into crash_entry, as
 * if the faulting instruction had called it: the pre-terminate callback then runs as ordinary code. */
static void fatal_signal_handler(int sig, siginfo_t *info, void *context)
{
    int i;
    for (i = 0; i < FATAL_COUNT && fatal_signals[i] != sig; i++)
        ;
    if (sig != SIGABRT && fault_in_managed_code(context)) {
        struct sigaction *prev = &previous[i];
        if (prev->sa_flags & SA_SIGINFO) { prev->sa_sigaction(sig, info, context); return; }
        if (prev->sa_handler != SIG_DFL && prev->sa_handler != SIG_IGN) { prev->sa_handler(sig); return; }
    }
    snprintf(crash_reason, sizeof crash_reason, "signal %d (%s) at address %p", sig, strsignal(sig),
             info ? info->si_addr : NULL);
    crash_exit_code = 128 + sig;
    crash_frame_count = backtrace(crash_frames, 64);
    if (!context || terminating) crash_entry();
    ucontext_t *uc = context;
    greg_t sp = (uc->uc_mcontext.gregs[REG_RSP] - 512) & ~(greg_t)15;
    sp -= 8;
    *(greg_t *)sp = uc->uc_mcontext.gregs[REG_RIP];
    uc->uc_mcontext.gregs[REG_RSP] = sp;
    uc->uc_mcontext.gregs[REG_RIP] = (greg_t)crash_entry;
}

typedef void (*mono_unhandled_hook)(void *exc, void *user_data);
typedef void (*mono_install_unhandled_exception_hook_fn)(mono_unhandled_hook func, void *user_data);
typedef void *(*mono_object_to_string_fn)(void *obj, void **exc);
typedef char *(*mono_string_to_utf8_fn)(void *str);

static void unhandled_exception(void *exc, void *user_data)
{
    mono_object_to_string_fn to_string = (mono_object_to_string_fn)dlsym(RTLD_DEFAULT, "mono_object_to_string");
    mono_string_to_utf8_fn to_utf8 = (mono_string_to_utf8_fn)dlsym(RTLD_DEFAULT, "mono_string_to_utf8");
    void *text = to_string ? to_string(exc, NULL) : NULL;
    char *utf8 = text && to_utf8 ? to_utf8(text) : NULL;
    char *reason = malloc(64 + (utf8 ? strlen(utf8) : 0));
    sprintf(reason, "unhandled managed exception: %s", utf8 ? utf8 : "?");
    dump_and_terminate(reason, 1);
}

/* ---- exports: client ---- */

void InstallExceptionHandler(int startDedicatedServer, PreTerminateCallback callback)
{
    void *frame;
    pre_terminate = callback;
    backtrace(&frame, 1); /* loads the unwinder now, not first in a signal handler */
    for (int i = 0; i < FATAL_COUNT; i++) {
        struct sigaction sa;
        memset(&sa, 0, sizeof sa);
        sa.sa_sigaction = fatal_signal_handler;
        sa.sa_flags = SA_SIGINFO | SA_ONSTACK;
        sigemptyset(&sa.sa_mask);
        sigaction(fatal_signals[i], &sa, &previous[i]);
    }
    mono_install_unhandled_exception_hook_fn install_hook =
        (mono_install_unhandled_exception_hook_fn)dlsym(RTLD_DEFAULT, "mono_install_unhandled_exception_hook");
    if (install_hook) install_hook(unhandled_exception, NULL);
    if (!startDedicatedServer && server_fd < 0) {
        struct sockaddr_un addr;
        socklen_t len;
        int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        pipe_address(client_pipe_name(), &addr, &len);
        if (fd >= 0 && connect(fd, (struct sockaddr *)&addr, len) == 0) server_fd = fd;
        else if (fd >= 0) close(fd);
    }
}

void DumpProcessAndTerminate(void)
{
    dump_and_terminate("DumpProcessAndTerminate called", 1);
}

void SetClientDiagnosticInfo(int stringCount, uint16_t **diagStrings)
{
    set_strings(diag, &diag_count, stringCount, diagStrings);
}

void SetClientFilePathsForEmail(int stringCount, uint16_t **paths)
{
    set_strings(email, &email_count, stringCount, paths);
}

/* Windows can swallow exceptions raised in user-mode callbacks unless this filter is enabled; here they always
 * reach the handler, so the setting is only kept and reported. */
int SetProcessUserModeExceptionProcessCallbackFilter(int bEnable)
{
    callback_filter_enabled = bEnable ? 1 : 0;
    return 1;
}

int GetProcessUserModeExceptionCallbackFilterStatus(void)
{
    return callback_filter_enabled;
}

/* ---- exports: server ---- */

struct server {
    int fd;
    ClientDumpRequested dump_requested;
    ClientConnectionChange connection_change;
    SuspendProcess suspend;
};

struct client {
    struct server *server;
    int fd;
};

static int connection_count;
static pthread_mutex_t connection_lock = PTHREAD_MUTEX_INITIALIZER;

static int change_connections(int delta)
{
    pthread_mutex_lock(&connection_lock);
    int n = connection_count += delta;
    pthread_mutex_unlock(&connection_lock);
    return n;
}

static void serve_dump_request(struct client *c, pid_t pid, char *request)
{
    char *diags[MAX_STRINGS], *emails[MAX_STRINGS], *reason = "", *save = NULL;
    int ndiag = 0, nemail = 0;
    pid_t tid = 0;
    size_t bt_size = 1, bt_len = 0;
    char *bt = calloc(1, 1);
    for (char *l = strtok_r(request, "\n", &save); l; l = strtok_r(NULL, "\n", &save)) {
        if (!strncmp(l, "tid ", 4)) tid = atoi(l + 4);
        else if (!strncmp(l, "reason ", 7)) reason = l + 7;
        else if (!strncmp(l, "diag ", 5) && ndiag < MAX_STRINGS) diags[ndiag++] = l + 5;
        else if (!strncmp(l, "email ", 6) && nemail < MAX_STRINGS) emails[nemail++] = l + 6;
        else if (!strncmp(l, "frame ", 6)) {
            size_t n = strlen(l + 6);
            bt = realloc(bt, bt_size += n + 3);
            bt_len += (size_t)sprintf(bt + bt_len, "  %s\n", l + 6);
        }
    }
    if (c->server->suspend) c->server->suspend((uint32_t)pid, (uint32_t)tid);
    char path[4096];
    int error = write_dump(pid, tid, reason, diags, ndiag, emails, nemail, bt, path, sizeof path) != 0;
    uint16_t wide_path[4096];
    utf8_to_utf16(path, wide_path, 4096);
    uint16_t *bdiag[MAX_STRINGS], *bemail[MAX_STRINGS];
    for (int i = 0; i < ndiag; i++) bdiag[i] = to_bstr(diags[i]);
    for (int i = 0; i < nemail; i++) bemail[i] = to_bstr(emails[i]);
    if (c->server->dump_requested)
        c->server->dump_requested((uint32_t)pid, (uint32_t)tid, NULL, wide_path,
                                  strstr(reason, "OutOfMemoryException") != NULL, (char)error, bdiag, ndiag, bemail,
                                  nemail, 0);
    for (int i = 0; i < ndiag; i++) free((char *)bdiag[i] - 4);
    for (int i = 0; i < nemail; i++) free((char *)bemail[i] - 4);
    free(bt);
    write_all(c->fd, error ? "e\n" : "d\n");
}

static void *client_thread(void *arg)
{
    struct client *c = arg;
    struct ucred cred;
    socklen_t len = sizeof cred;
    getsockopt(c->fd, SOL_SOCKET, SO_PEERCRED, &cred, &len);
    if (c->server->connection_change) c->server->connection_change((uint32_t)cred.pid, 1, change_connections(1));
    size_t size = 4096, used = 0;
    char *buf = malloc(size);
    for (;;) {
        if (used + 1 >= size) buf = realloc(buf, size *= 2);
        ssize_t got = read(c->fd, buf + used, size - used - 1);
        if (got <= 0) break;
        used += (size_t)got;
        buf[used] = 0;
        char *end = strstr(buf, "\n\n");
        if (end) {
            end[1] = 0;
            serve_dump_request(c, cred.pid, buf);
            used = 0;
        }
    }
    free(buf);
    close(c->fd);
    if (c->server->connection_change) c->server->connection_change((uint32_t)cred.pid, 0, change_connections(-1));
    free(c);
    return NULL;
}

static void *accept_thread(void *arg)
{
    struct server *s = arg;
    for (;;) {
        int fd = accept4(s->fd, NULL, NULL, SOCK_CLOEXEC);
        if (fd < 0) {
            if (errno == EINTR) continue;
            break;
        }
        struct client *c = malloc(sizeof *c);
        c->server = s;
        c->fd = fd;
        pthread_t t;
        pthread_create(&t, NULL, client_thread, c);
        pthread_detach(t);
    }
    return NULL;
}

int StartServer(const uint16_t *pipeName, ClientDumpRequested clientDumpRequestedFunc,
                ClientConnectionChange clientConnectionChangeFunc, SuspendProcess suspendProcessFunc)
{
    char *name = utf16_to_utf8(pipeName);
    struct sockaddr_un addr;
    socklen_t len;
    pipe_address(name, &addr, &len);
    free(name);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0) return 0;
    if (bind(fd, (struct sockaddr *)&addr, len) != 0 || listen(fd, 16) != 0) {
        close(fd);
        return 0;
    }
    struct server *s = malloc(sizeof *s);
    s->fd = fd;
    s->dump_requested = clientDumpRequestedFunc;
    s->connection_change = clientConnectionChangeFunc;
    s->suspend = suspendProcessFunc;
    pthread_t t;
    pthread_create(&t, NULL, accept_thread, s);
    pthread_detach(t);
    return 1;
}

uint16_t *GetDumpPathBSTR(void)
{
    char dir[4096];
    dump_folder(dir, sizeof dir);
    return to_bstr(dir);
}
