/* Stand-in for the Windows host: the kernel32 and crypt32 calls that ChildJob and Native make,
   done with POSIX processes and OpenSSL on Linux. Built twice: -DKERNEL32 -> libkernel32.so,
   -DCRYPT32 -> libcrypt32.so. powershell.exe is started as pwsh (PowerShell 7). */
#define _GNU_SOURCE
#include <errno.h>
#include <stdio.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sys/wait.h>

#ifdef KERNEL32
enum { FILE_H = 1, PROCESS_H, THREAD_H, JOB_H };
typedef struct process { int type, refs; pid_t pid; int done; uint32_t code; } process;
typedef struct { int type, fd; } file;
typedef struct { int type, gate; } thread;
typedef struct { int type, kill_on_close, count; process **members; } job;
typedef struct { int32_t cb; uint16_t *reserved, *desktop, *title; int32_t x, y, xs, ys, xc, yc, fill, flags; int16_t show, reserved2; void *reserved3, *input, *output, *error; } STARTUPINFOW;
typedef struct { void *process, *thread; int32_t pid, tid; } PROCESS_INFORMATION;
#define INVALID ((void *)(intptr_t)-1)

static char *utf8(const uint16_t *w, size_t n) {
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}
static size_t wlen(const uint16_t *w) { size_t n = 0; while (w[n]) n++; return n; }
static char *wstr(const uint16_t *w) { return w ? utf8(w, wlen(w)) : NULL; }

static void release(process *p) {
    if (--p->refs) return;
    if (!p->done) waitpid(p->pid, NULL, WNOHANG);
    free(p);
}
static void poll_exit(process *p) {
    int status;
    if (p->done || waitpid(p->pid, &status, WNOHANG) != p->pid) return;
    p->done = 1;
    if (WIFEXITED(status) && p->code == 259) p->code = WEXITSTATUS(status);
    else if (p->code == 259) p->code = 128 + WTERMSIG(status);
}
static void terminate(process *p, uint32_t code) {
    poll_exit(p);
    if (p->done) return;
    p->code = code;
    kill(-p->pid, SIGKILL);
    kill(p->pid, SIGKILL);
}

void *CreateJobObjectW(void *attributes, const uint16_t *name) {
    job *j = calloc(1, sizeof(job));
    j->type = JOB_H;
    return j;
}
int SetInformationJobObject(job *j, int cls, void *info, int length) {
    if (cls != 9 || length < 20) { errno = EINVAL; return 0; }
    j->kill_on_close = (*(uint32_t *)((char *)info + 16) & 0x2000) != 0;
    return 1;
}
int AssignProcessToJobObject(job *j, process *p) {
    j->members = realloc(j->members, sizeof(process *) * (j->count + 1));
    j->members[j->count++] = p;
    p->refs++;
    return 1;
}
int TerminateJobObject(job *j, uint32_t code) {
    for (int i = 0; i < j->count; i++) terminate(j->members[i], code);
    return 1;
}
int TerminateProcess(process *p, uint32_t code) { terminate(p, code); return 1; }
int GetExitCodeProcess(process *p, uint32_t *code) {
    if (!p || p->type != PROCESS_H) { errno = EBADF; return 0; }
    poll_exit(p);
    *code = p->done ? p->code : 259;
    return 1;
}
uint32_t ResumeThread(thread *t) {
    if (!t || t->type != THREAD_H || t->gate < 0) { errno = EBADF; return UINT32_MAX; }
    char go = 1;
    if (write(t->gate, &go, 1) != 1) return UINT32_MAX;
    close(t->gate);
    t->gate = -1;
    return 1;
}
void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template) {
    char *path = wstr(name);
    int mode = (access & 0x80000000u) && (access & 0x40000000u) ? O_RDWR : (access & 0x40000000u) ? O_WRONLY : O_RDONLY;
    static const int dispositions[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    int fd = disposition >= 1 && disposition <= 5 ? open(strcasecmp(path, "NUL") ? path : "/dev/null", mode | dispositions[disposition] | O_CLOEXEC, 0600) : (errno = EINVAL, -1);
    free(path);
    if (fd < 0) return INVALID;
    file *f = malloc(sizeof(file));
    f->type = FILE_H;
    f->fd = fd;
    return f;
}
int CloseHandle(void *h) {
    if (!h || h == INVALID) { errno = EBADF; return 0; }
    switch (*(int *)h) {
    case FILE_H: close(((file *)h)->fd); free(h); return 1;
    case THREAD_H: if (((thread *)h)->gate >= 0) close(((thread *)h)->gate); free(h); return 1;
    case PROCESS_H: release(h); return 1;
    case JOB_H: {
        job *j = h;
        if (j->kill_on_close) TerminateJobObject(j, 1);
        for (int i = 0; i < j->count; i++) release(j->members[i]);
        free(j->members);
        free(j);
        return 1;
    }
    }
    errno = EBADF;
    return 0;
}
void *LocalFree(void *memory) { free(memory); return NULL; }

/* CommandLineToArgvW's rules: quotes group, 2n backslashes before a quote give n, 2n+1 give n and a quote. */
static char **split(const char *line) {
    char **argv = calloc(strlen(line) / 2 + 2, sizeof(char *)), *out = malloc(strlen(line) + 1);
    int argc = 0;
    for (const char *p = line; *p;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[argc++] = out;
        int quoted = 0;
        for (; *p && (quoted || (*p != ' ' && *p != '\t')); p++) {
            size_t slashes = 0;
            while (p[slashes] == '\\') slashes++;
            if (p[slashes] == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                p += slashes;
                if (slashes % 2) *out++ = '"'; else quoted = !quoted;
            } else if (slashes) { memset(out, '\\', slashes); out += slashes; p += slashes - 1; }
            else *out++ = *p;
        }
        *out++ = 0;
    }
    return argv;
}
static const char *base(const char *name) {
    const char *slash = strrchr(name, '/'), *back = strrchr(name, '\\');
    return slash > back ? slash + 1 : back ? back + 1 : name;
}
static const char *program(const char *name, char **env, char *buffer) {
    if (!strcasecmp(base(name), "powershell.exe")) name = "pwsh";
    if (strchr(name, '/')) return name;
    const char *path = getenv("PATH");
    for (char **e = env; e && *e; e++) if (!strncmp(*e, "PATH=", 5)) path = *e + 5;
    for (const char *dir = path; dir && *dir; dir = strchr(dir, ':') ? strchr(dir, ':') + 1 : NULL) {
        size_t n = strchr(dir, ':') ? (size_t)(strchr(dir, ':') - dir) : strlen(dir);
        snprintf(buffer, 4096, "%.*s/%s", (int)n, dir, name);
        if (!access(buffer, X_OK)) return buffer;
    }
    return name;
}
int CreateProcessW(const uint16_t *application, uint16_t *command, void *pa, void *ta, int inherit, uint32_t flags,
                   const uint16_t *environment, const uint16_t *cwd, STARTUPINFOW *startup, PROCESS_INFORMATION *info) {
    char *line = wstr(command), **argv = split(line), *words = argv[0], *app = wstr(application), **env = NULL, *dir = wstr(cwd), found[4096];
    if (!words) { free(line); free(argv); free(app); free(dir); errno = EINVAL; return 0; }
    if (environment) {
        size_t count = 0, n = 0;
        for (const uint16_t *w = environment; *w; w += wlen(w) + 1) count++;
        env = calloc(count + 1, sizeof(char *));
        for (const uint16_t *w = environment; *w; w += wlen(w) + 1) env[n++] = utf8(w, wlen(w));
    }
    const char *exe = program(app ? app : argv[0], env, found);
    if (!strcasecmp(base(argv[0]), "powershell.exe")) argv[0] = "pwsh";
    int std[3] = { -1, -1, -1 }, gate[2];
    if (startup && (startup->flags & 0x100)) {
        void *handles[3] = { startup->input, startup->output, startup->error };
        for (int i = 0; i < 3; i++) if (handles[i] && handles[i] != INVALID) std[i] = ((file *)handles[i])->fd;
    }
    if (pipe2(gate, O_CLOEXEC)) return 0;
    pid_t pid = fork();
    if (pid == 0) {
        char go = 0;
        setpgid(0, 0);
        if (read(gate[0], &go, 1) != 1 && (flags & 4)) _exit(1);
        for (int i = 0; i < 3; i++) if (std[i] >= 0) dup2(std[i], i);
        close_range(3, ~0U, 0);
        if (dir && chdir(dir)) _exit(127);
        if (env) execve(exe, argv, env); else execv(exe, argv);
        _exit(127);
    }
    int saved = errno;
    close(gate[0]);
    free(line); free(words); free(argv); free(app); free(dir);
    if (env) { for (char **e = env; *e; e++) free(*e); free(env); }
    if (pid < 0) { close(gate[1]); errno = saved; return 0; }
    setpgid(pid, pid);
    process *p = calloc(1, sizeof(process));
    p->type = PROCESS_H; p->refs = 1; p->pid = pid; p->code = 259;
    thread *t = malloc(sizeof(thread));
    t->type = THREAD_H; t->gate = gate[1];
    if (!(flags & 4)) ResumeThread(t);
    info->process = p; info->thread = t; info->pid = pid; info->tid = pid;
    return 1;
}
#endif

#ifdef CRYPT32
#include <pwd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
typedef struct { uint32_t length; uint8_t *data; } BLOB;

/* The per-user key stands in for the user's DPAPI master key. */
static int user_key(uint8_t key[32]) {
    const char *home = getenv("HOME");
    if (!home) home = getpwuid(getuid())->pw_dir;
    char dir[4096], path[4200];
    snprintf(dir, sizeof dir, "%s/.config/workrunner-dpapi", home);
    snprintf(path, sizeof path, "%s/master.key", dir);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) {
        char temporary[4300];
        snprintf(temporary, sizeof temporary, "%s.%d", path, getpid());
        mkdir(dir, 0700);
        if (RAND_bytes(key, 32) != 1 || (fd = open(temporary, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0600)) < 0) return 0;
        int ok = write(fd, key, 32) == 32 && !fsync(fd);
        close(fd);
        if (!ok) { unlink(temporary); return 0; }
        if (link(temporary, path)) { unlink(temporary); if (errno != EEXIST) return 0; } else { unlink(temporary); return 1; }
        if ((fd = open(path, O_RDONLY | O_CLOEXEC)) < 0) return 0;
    }
    int ok = read(fd, key, 32) == 32;
    close(fd);
    return ok;
}
static int seal(int encrypt, const uint8_t *in, uint32_t length, BLOB *output) {
    uint8_t key[32];
    int n = 0, done = 0, ok = 0;
    if (!user_key(key)) return 0;
    if (!encrypt && (length < 32 || memcmp(in, "WRDP", 4))) { errno = EINVAL; return 0; }
    uint32_t size = encrypt ? length + 32 : length - 32;
    uint8_t *out = malloc(size ? size : 1), *nonce = encrypt ? out + 4 : (uint8_t *)in + 4, *tag = nonce + 12;
    if (encrypt) { memcpy(out, "WRDP", 4); RAND_bytes(nonce, 12); }
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    if (EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1
        && (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, 16, tag) == 1)
        && EVP_CipherUpdate(ctx, encrypt ? out + 32 : out, &n, encrypt ? in : in + 32, encrypt ? length : size) == 1
        && EVP_CipherFinal_ex(ctx, (encrypt ? out + 32 : out) + n, &done) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, 16, tag) == 1)) ok = 1;
    EVP_CIPHER_CTX_free(ctx);
    memset(key, 0, sizeof key);
    if (!ok) { free(out); errno = EINVAL; return 0; }
    output->length = size;
    output->data = out;
    return 1;
}
int CryptProtectData(BLOB *in, const uint16_t *description, BLOB *entropy, void *reserved, void *prompt, uint32_t flags, BLOB *out) {
    return seal(1, in->data, in->length, out);
}
int CryptUnprotectData(BLOB *in, uint16_t **description, BLOB *entropy, void *reserved, void *prompt, uint32_t flags, BLOB *out) {
    return seal(0, in->data, in->length, out);
}
#endif
