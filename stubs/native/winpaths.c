/* LD_PRELOAD shim for running the programs' Windows paths under Mono (stand-in for the Windows file
 * system's '\' separator): the libc file-system calls turn every '\' of a path argument into '/'
 * (only when one is there), then call the real function. */
#define _GNU_SOURCE
#undef _FORTIFY_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <sys/inotify.h>
#include <sys/time.h>
#include <unistd.h>
#include <utime.h>

static const char *fix(const char *path, char *buf)
{
    if (!path || !strchr(path, '\\') || strlen(path) >= PATH_MAX) return path;
    strcpy(buf, path);
    for (char *p = buf; *p; p++) if (*p == '\\') *p = '/';
    return buf;
}

#define FIX(p) char p##Buf[PATH_MAX]; p = fix(p, p##Buf)
#define REAL(name) static __typeof__(name) *real; if (!real) real = (__typeof__(name) *)dlsym(RTLD_NEXT, #name)
/* a function whose only change is its path argument(s) */
#define WRAP1(ret, name, params, call, p) ret name params { FIX(p); REAL(name); return real call; }
#define WRAP2(ret, name, params, call, p, q) ret name params { FIX(p); FIX(q); REAL(name); return real call; }

/* open and creat take a mode only when they create */
#define MODE(flags) mode_t mode = 0; if (((flags) & O_CREAT) || ((flags) & O_TMPFILE) == O_TMPFILE) { va_list ap; va_start(ap, flags); mode = va_arg(ap, mode_t); va_end(ap); }
int open(const char *path, int flags, ...) { MODE(flags); FIX(path); REAL(open); return real(path, flags, mode); }
int open64(const char *path, int flags, ...) { MODE(flags); FIX(path); REAL(open64); return real(path, flags, mode); }
int openat(int dir, const char *path, int flags, ...) { MODE(flags); FIX(path); REAL(openat); return real(dir, path, flags, mode); }
int openat64(int dir, const char *path, int flags, ...) { MODE(flags); FIX(path); REAL(openat64); return real(dir, path, flags, mode); }
int __open_2(const char *path, int flags);
int __open64_2(const char *path, int flags);
WRAP1(int, __open_2, (const char *path, int flags), (path, flags), path)
WRAP1(int, __open64_2, (const char *path, int flags), (path, flags), path)
WRAP1(int, creat, (const char *path, mode_t mode), (path, mode), path)
WRAP1(int, creat64, (const char *path, mode_t mode), (path, mode), path)
WRAP1(FILE *, fopen, (const char *path, const char *m), (path, m), path)
WRAP1(FILE *, fopen64, (const char *path, const char *m), (path, m), path)
WRAP1(FILE *, freopen, (const char *path, const char *m, FILE *f), (path, m, f), path)
WRAP1(FILE *, freopen64, (const char *path, const char *m, FILE *f), (path, m, f), path)
WRAP1(int, truncate, (const char *path, off_t n), (path, n), path)
WRAP1(int, truncate64, (const char *path, off64_t n), (path, n), path)

WRAP1(int, stat, (const char *path, struct stat *st), (path, st), path)
WRAP1(int, stat64, (const char *path, struct stat64 *st), (path, st), path)
WRAP1(int, lstat, (const char *path, struct stat *st), (path, st), path)
WRAP1(int, lstat64, (const char *path, struct stat64 *st), (path, st), path)
WRAP1(int, fstatat, (int dir, const char *path, struct stat *st, int fl), (dir, path, st, fl), path)
WRAP1(int, fstatat64, (int dir, const char *path, struct stat64 *st, int fl), (dir, path, st, fl), path)
WRAP1(int, statx, (int dir, const char *path, int fl, unsigned mask, struct statx *st), (dir, path, fl, mask, st), path)
WRAP1(int, statfs, (const char *path, struct statfs *st), (path, st), path)
WRAP1(int, statfs64, (const char *path, struct statfs64 *st), (path, st), path)
WRAP1(int, statvfs, (const char *path, struct statvfs *st), (path, st), path)
WRAP1(int, statvfs64, (const char *path, struct statvfs64 *st), (path, st), path)

/* the __xstat forms of programs built against glibc before 2.33; where libc keeps them only as
 * old versions, the plain calls (same struct for these versions) do the work */
int __xstat(int ver, const char *path, struct stat *st);
int __xstat64(int ver, const char *path, struct stat64 *st);
int __lxstat(int ver, const char *path, struct stat *st);
int __lxstat64(int ver, const char *path, struct stat64 *st);
int __fxstatat(int ver, int dir, const char *path, struct stat *st, int fl);
int __fxstatat64(int ver, int dir, const char *path, struct stat64 *st, int fl);
int __xstat(int ver, const char *path, struct stat *st) { FIX(path); REAL(__xstat); return real ? real(ver, path, st) : stat(path, st); }
int __xstat64(int ver, const char *path, struct stat64 *st) { FIX(path); REAL(__xstat64); return real ? real(ver, path, st) : stat64(path, st); }
int __lxstat(int ver, const char *path, struct stat *st) { FIX(path); REAL(__lxstat); return real ? real(ver, path, st) : lstat(path, st); }
int __lxstat64(int ver, const char *path, struct stat64 *st) { FIX(path); REAL(__lxstat64); return real ? real(ver, path, st) : lstat64(path, st); }
int __fxstatat(int ver, int dir, const char *path, struct stat *st, int fl) { FIX(path); REAL(__fxstatat); return real ? real(ver, dir, path, st, fl) : fstatat(dir, path, st, fl); }
int __fxstatat64(int ver, int dir, const char *path, struct stat64 *st, int fl) { FIX(path); REAL(__fxstatat64); return real ? real(ver, dir, path, st, fl) : fstatat64(dir, path, st, fl); }

WRAP1(int, access, (const char *path, int m), (path, m), path)
WRAP1(int, faccessat, (int dir, const char *path, int m, int fl), (dir, path, m, fl), path)
WRAP1(int, euidaccess, (const char *path, int m), (path, m), path)
WRAP1(int, eaccess, (const char *path, int m), (path, m), path)
/* Mono takes "a\\b\\c" for one folder whose parent exists, so the folders it names are made in turn */
int mkdir(const char *path, mode_t m)
{
    const char *given = path;
    FIX(path);
    REAL(mkdir);
    int rc = real(path, m);
    if (rc != 0 && errno == ENOENT && path != given) {
        for (char *p = pathBuf + 1; *p; p++)
            if (*p == '/') { *p = 0; real(pathBuf, m); *p = '/'; }
        rc = real(path, m);
    }
    return rc;
}
WRAP1(int, mkdirat, (int dir, const char *path, mode_t m), (dir, path, m), path)
WRAP1(int, rmdir, (const char *path), (path), path)
WRAP1(int, unlink, (const char *path), (path), path)
WRAP1(int, unlinkat, (int dir, const char *path, int fl), (dir, path, fl), path)
WRAP1(int, remove, (const char *path), (path), path)
WRAP2(int, rename, (const char *from, const char *to), (from, to), from, to)
WRAP2(int, renameat, (int fd, const char *from, int td, const char *to), (fd, from, td, to), from, to)
WRAP2(int, renameat2, (int fd, const char *from, int td, const char *to, unsigned fl), (fd, from, td, to, fl), from, to)
WRAP1(DIR *, opendir, (const char *path), (path), path)
WRAP1(char *, realpath, (const char *path, char *out), (path, out), path)
WRAP1(int, chdir, (const char *path), (path), path)
WRAP1(int, utime, (const char *path, const struct utimbuf *t), (path, t), path)
WRAP1(int, utimes, (const char *path, const struct timeval t[2]), (path, t), path)
WRAP1(int, lutimes, (const char *path, const struct timeval t[2]), (path, t), path)
WRAP1(int, utimensat, (int dir, const char *path, const struct timespec t[2], int fl), (dir, path, t, fl), path)
WRAP1(int, chmod, (const char *path, mode_t m), (path, m), path)
WRAP1(int, fchmodat, (int dir, const char *path, mode_t m, int fl), (dir, path, m, fl), path)
WRAP1(int, chown, (const char *path, uid_t u, gid_t g), (path, u, g), path)
WRAP1(int, lchown, (const char *path, uid_t u, gid_t g), (path, u, g), path)
WRAP2(int, link, (const char *from, const char *to), (from, to), from, to)
WRAP2(int, linkat, (int fd, const char *from, int td, const char *to, int fl), (fd, from, td, to, fl), from, to)
WRAP2(int, symlink, (const char *target, const char *path), (target, path), target, path)
WRAP2(int, symlinkat, (const char *target, int dir, const char *path), (target, dir, path), target, path)
WRAP1(ssize_t, readlink, (const char *path, char *buf, size_t n), (path, buf, n), path)
WRAP1(ssize_t, readlinkat, (int dir, const char *path, char *buf, size_t n), (dir, path, buf, n), path)
WRAP1(int, inotify_add_watch, (int fd, const char *path, uint32_t mask), (fd, path, mask), path)
