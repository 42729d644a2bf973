/* Stand-in for the camera library opencvCamera\OpenCVCameradll.dll (a device): one stand-in camera
 * giving plain grey frames at 25 fps; recordings, the screen writer and repackVideo hand on to
 * Debian's ffmpeg, which writes real video files. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define FPS 25
#define GREY 128

extern char **environ;

typedef struct { FILE *pipe; pid_t pid; int w, h; } writer;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int opened, width, height, writing;
static unsigned char *frame;
static struct timespec last;
static writer rec, face, screen;
static int screenW, screenH, screenVideoW;
static char screenPath[4096];

static void unixPath(char *dst, const char *src)
{
    snprintf(dst, 4096, "%s", src);
    for (char *p = dst; *p; p++) if (*p == '\\') *p = '/';
}

/* Starts ffmpeg with args (a NULL-terminated list), its stdin fed from *in when in is given. */
static pid_t runFfmpeg(char **args, FILE **in)
{
    int fds[2];
    pid_t pid;
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    if (in) {
        if (pipe2(fds, O_CLOEXEC) != 0) return -1;
        posix_spawn_file_actions_adddup2(&fa, fds[0], 0);
    }
    if (posix_spawnp(&pid, "ffmpeg", &fa, NULL, args, environ) != 0) pid = -1;
    posix_spawn_file_actions_destroy(&fa);
    if (in) {
        close(fds[0]);
        if (pid > 0) *in = fdopen(fds[1], "w"); else close(fds[1]);
    }
    return pid;
}

static int waitFfmpeg(pid_t pid)
{
    int status;
    if (pid <= 0 || waitpid(pid, &status, 0) != pid) return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

/* An ffmpeg process that encodes raw BGR frames of w x h read from its stdin into path. */
static void openWriter(writer *wr, int w, int h, const char *path)
{
    char size[32], file[4096];
    snprintf(size, sizeof size, "%dx%d", w, h);
    unixPath(file, path);
    char *args[] = { "ffmpeg", "-loglevel", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgr24",
                     "-s", size, "-r", "25", "-i", "-", "-c:v", "mpeg4", "-q:v", "5", file, NULL };
    wr->w = w;
    wr->h = h;
    wr->pid = runFfmpeg(args, &wr->pipe);
}

static void writeTo(writer *wr, unsigned char *data)
{
    if (wr->pipe) fwrite(data, 3, (size_t)wr->w * wr->h, wr->pipe);
}

static void closeWriter(writer *wr)
{
    if (wr->pipe) {
        fclose(wr->pipe);
        waitFfmpeg(wr->pid);
    }
    memset(wr, 0, sizeof *wr);
}

/* The screen writer: ffmpeg records the X display ($DISPLAY; plain grey without one), scaled to the
 * video width, into the path InitializeScreenVideoWriter was given. Started once per writer. */
static void startScreen(void)
{
    char size[32], grey[64], scale[64], *display = getenv("DISPLAY");
    if (!screenPath[0] || screen.pipe) return;
    snprintf(size, sizeof size, "%dx%d", screenW, screenH);
    snprintf(grey, sizeof grey, "color=c=gray:s=%s:r=25", size);
    snprintf(scale, sizeof scale, "scale=%d:-2", screenVideoW);
    char *args[] = { "ffmpeg", "-loglevel", "error", "-y", "-f", display ? "x11grab" : "lavfi", display ? "-framerate" : "-readrate",
                     display ? "25" : "1", "-i", display ? display : grey, "-vf", scale, "-c:v", "mpeg4", "-q:v", "5", screenPath, NULL };
    screen.pid = runFfmpeg(args, &screen.pipe);
}

/* "q" on its input ends ffmpeg, which then finishes the file. */
static void stopScreen(void)
{
    if (screen.pipe) fputs("q", screen.pipe);
    closeWriter(&screen);
    screenPath[0] = 0;
}

int FindVideoInputandList(char *names)
{
    strcpy(names, "Stand-in Camera");
    return 0; /* the id of the camera chosen: the only one */
}

int createCaptureDevice(int id, int w, int h)
{
    if (id != 0) return 2;
    if (w <= 0 || h <= 0) return 1;
    pthread_mutex_lock(&lock);
    if (!frame || w != width || h != height) {
        /* an earlier buffer may still back a Bitmap of the caller, so it is not freed */
        frame = malloc((size_t)w * h * 3);
        memset(frame, GREY, (size_t)w * h * 3);
    }
    width = w;
    height = h;
    opened = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

void disposeCapture(void)
{
    pthread_mutex_lock(&lock);
    opened = 0;
    pthread_mutex_unlock(&lock);
}

/* Waits for the next frame time, then hands out the frame (w*h*3 bytes, BGR, stride w*3) and
 * writes it to the recordings that are on. */
unsigned char *queryFrame(int *rc, int zoom)
{
    struct timespec now, next;
    (void)zoom;
    pthread_mutex_lock(&lock);
    if (!opened) {
        pthread_mutex_unlock(&lock);
        *rc = 1;
        return NULL;
    }
    next = last;
    next.tv_nsec += 1000000000L / FPS;
    if (next.tv_nsec >= 1000000000L) { next.tv_sec++; next.tv_nsec -= 1000000000L; }
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (now.tv_sec < next.tv_sec || (now.tv_sec == next.tv_sec && now.tv_nsec < next.tv_nsec))
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    clock_gettime(CLOCK_MONOTONIC, &last);
    writeTo(&rec, frame);
    if (writing) {
        writeTo(&face, frame);
    }
    pthread_mutex_unlock(&lock);
    *rc = 0;
    return frame;
}

int RecordVideo(int camId, int w, int h, const char *path, int fourcc)
{
    (void)camId; (void)fourcc;
    pthread_mutex_lock(&lock);
    closeWriter(&rec);
    openWriter(&rec, w, h, path);
    pthread_mutex_unlock(&lock);
    return rec.pipe ? 0 : 1;
}

/* The frame of the last queryFrame is already in the recording: 0 while one is on. */
int writeFrame(void)
{
    return rec.pipe ? 0 : 1;
}

void StopVideoRecording(void)
{
    pthread_mutex_lock(&lock);
    writing = 0;
    closeWriter(&rec);
    closeWriter(&face);
    stopScreen();
    pthread_mutex_unlock(&lock);
}

/* The writers are given full paths, so the results folder is not needed here. */
void SetLocalResultsPath(const char *path)
{
    (void)path;
}

/* The writers take frames from StartWritingFramesToVideoWriters on. */
int InitializeFaceVideoWriter(int w, int h, const char *path, int fourcc)
{
    (void)fourcc;
    pthread_mutex_lock(&lock);
    writing = 0;
    closeWriter(&face);
    openWriter(&face, w, h, path);
    pthread_mutex_unlock(&lock);
    return face.pipe ? 0 : 1;
}

int InitializeScreenVideoWriter(int screenWidth, int screenHeight, int videoW, const char *path, int fourcc)
{
    (void)fourcc;
    pthread_mutex_lock(&lock);
    stopScreen();
    screenW = screenWidth;
    screenH = screenHeight;
    screenVideoW = videoW;
    unixPath(screenPath, path);
    pthread_mutex_unlock(&lock);
    return 0;
}

void StartWritingFramesToVideoWriters(void)
{
    pthread_mutex_lock(&lock);
    writing = 1;
    startScreen();
    pthread_mutex_unlock(&lock);
}

/* Re-encodes src into dst; 0 when ffmpeg wrote it, -1 when src is missing, else ffmpeg's code. */
int repackVideo(const char *src, const char *dst, int fourcc, int realDuration)
{
    char in[4096], out[4096];
    (void)fourcc; (void)realDuration;
    unixPath(in, src);
    unixPath(out, dst);
    if (access(in, R_OK) != 0) return -1;
    char *args[] = { "ffmpeg", "-loglevel", "error", "-y", "-i", in, "-an", "-c:v", "mpeg4", "-q:v", "5", out, NULL };
    return waitFfmpeg(runFfmpeg(args, NULL));
}
