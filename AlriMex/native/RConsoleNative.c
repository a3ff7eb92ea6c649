/*
 * AlriMex.RConsole.Native: runs R's own REPL embedded and speaks the R console protocol that
 * RConsoleSession.cs uses.
 *   --version                 prints the R series it was built for ("major.minor").
 *   --r-home DIR --working-directory DIR   starts R there.
 * stdin: frames of a 4-byte little-endian length, an opcode (1 submit, 2 reply, 3 interrupt),
 *        a 4-byte little-endian id (not for 3) and UTF-8 text; the length counts all after itself.
 * stdout: one JSON event a line: ready, output, prompt, completed, error.
 * stderr: native text, including anything that R or a package writes to the process's stdout.
 */
#include <errno.h>
#include <locale.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define R_INTERFACE_PTRS 1
#include <Rembedded.h>
#include <Rinterface.h>
#include <Rinternals.h>
#include <Rversion.h>
#include <R_ext/GraphicsEngine.h>

extern void run_Rmainloop(void);

typedef struct Frame {
    unsigned char opcode;
    uint32_t id;
    char *text;
    struct Frame *next;
} Frame;

static FILE *events;                       /* the JSON channel: the process's original stdout */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static Frame *frames, *lastFrame;
static int waiting, closed, interrupted, failed, running;
static uint32_t nextRequest;
static char *pending;                      /* lines of the submitted text not yet given to R */

static void emitString(const char *text, size_t length)
{
    fputc('"', events);
    for (size_t i = 0; i < length; i++) {
        unsigned char c = (unsigned char)text[i];
        switch (c) {
        case '"': fputs("\\\"", events); break;
        case '\\': fputs("\\\\", events); break;
        case '\n': fputs("\\n", events); break;
        case '\r': fputs("\\r", events); break;
        case '\t': fputs("\\t", events); break;
        default:
            if (c < 0x20) fprintf(events, "\\u%04x", c);
            else fputc(c, events);
        }
    }
    fputc('"', events);
}

static void emitOutput(const char *text, size_t length, int error)
{
    fputs("{\"type\":\"output\",\"stream\":", events);
    fputs(error ? "\"stderr\"" : "\"stdout\"", events);
    fputs(",\"text\":", events);
    emitString(text, length);
    fputs("}\n", events);
    fflush(events);
}

static void emitPrompt(const char *kind, uint32_t request, int maxBytes, const char *prompt)
{
    fprintf(events, "{\"type\":\"prompt\",\"kind\":\"%s\",\"requestId\":%u,\"maxBytes\":%d,\"text\":", kind, request, maxBytes);
    emitString(prompt, strlen(prompt));
    fputs("}\n", events);
    fflush(events);
}

static void emitError(const char *message)
{
    fputs("{\"type\":\"error\",\"message\":", events);
    emitString(message, strlen(message));
    fputs("}\n", events);
    fflush(events);
}

static int readFully(unsigned char *buffer, size_t length)
{
    size_t done = 0;
    while (done < length) {
        ssize_t n = read(0, buffer + done, length - done);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) return 0;
        done += (size_t)n;
    }
    return 1;
}

static uint32_t littleEndian(const unsigned char *bytes)
{
    return (uint32_t)bytes[0] | (uint32_t)bytes[1] << 8 | (uint32_t)bytes[2] << 16 | (uint32_t)bytes[3] << 24;
}

/* Reads frames from stdin. An interrupt while R computes raises SIGINT, as Ctrl+C would; every
 * other frame waits in the queue for the console's next read. */
static void *reader(void *unused)
{
    unsigned char head[4];
    (void)unused;
    while (readFully(head, 4)) {
        uint32_t size = littleEndian(head);
        if (size < 1 || size > 8388608) break;
        unsigned char *body = malloc(size + 1);
        if (!body || !readFully(body, size)) break;
        Frame *frame = calloc(1, sizeof(Frame));
        frame->opcode = body[0];
        if (frame->opcode != 3 && size >= 5) {
            frame->id = littleEndian(body + 1);
            frame->text = malloc(size - 4);
            memcpy(frame->text, body + 5, size - 5);
            frame->text[size - 5] = 0;
        }
        free(body);
        pthread_mutex_lock(&lock);
        if (frame->opcode == 3 && !waiting) {
            if (running) {
                interrupted = 1;
                kill(getpid(), SIGINT);
            }
            free(frame);
        } else {
            if (lastFrame) lastFrame->next = frame; else frames = frame;
            lastFrame = frame;
            pthread_cond_signal(&arrived);
        }
        pthread_mutex_unlock(&lock);
    }
    pthread_mutex_lock(&lock);
    closed = 1;
    pthread_cond_signal(&arrived);
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* The next frame; NULL once stdin has closed. */
static Frame *nextFrame(void)
{
    pthread_mutex_lock(&lock);
    waiting = 1;
    while (!frames && !closed) pthread_cond_wait(&arrived, &lock);
    Frame *frame = frames;
    if (frame) {
        frames = frame->next;
        if (!frames) lastFrame = NULL;
    }
    waiting = 0;
    pthread_mutex_unlock(&lock);
    return frame;
}

static void freeFrame(Frame *frame)
{
    free(frame->text);
    free(frame);
}

/* Moves the next line of the pending text, with its line end, into R's buffer; a line longer
 * than the buffer goes in parts. */
static int giveLine(unsigned char *buffer, int length)
{
    size_t room = (size_t)length - 2;
    char *end = strchr(pending, '\n');
    size_t line = end ? (size_t)(end - pending) : strlen(pending);
    size_t take = line < room ? line : room, consumed = take;
    memcpy(buffer, pending, take);
    if (take == line) {
        buffer[take++] = '\n';
        if (end) consumed++;
    }
    buffer[take] = 0;
    memmove(pending, pending + consumed, strlen(pending + consumed) + 1);
    if (!*pending) { free(pending); pending = NULL; }
    return 1;
}

/* Takes a submitted or replied text as the pending lines: CR LF and lone CR become LF. */
static void setPending(char *text)
{
    char *to = text;
    for (char *from = text; *from; from++)
        if (*from != '\r') *to++ = *from;
        else if (from[1] != '\n') *to++ = '\n';
    *to = 0;
    free(pending);
    pending = text;
}

static const char *option(const char *name, const char *fallback)
{
    SEXP value = GetOption1(install(name));
    return isString(value) && LENGTH(value) > 0 ? CHAR(STRING_ELT(value, 0)) : fallback;
}

static int readConsole(const char *prompt, unsigned char *buffer, int length, int history)
{
    const char *kind = !history ? "other" : strcmp(prompt, option("continue", "+ ")) == 0 ? "continuation" : "top";
    if (history && pending) return giveLine(buffer, length);
    if (strcmp(kind, "top") == 0 && running) {
        fprintf(events, "{\"type\":\"completed\",\"status\":\"%s\"}\n", interrupted ? "interrupted" : failed ? "error" : "ok");
        fflush(events);
        pthread_mutex_lock(&lock);
        running = interrupted = failed = 0;
        pthread_mutex_unlock(&lock);
    }
    uint32_t request = strcmp(kind, "top") == 0 ? 0 : ++nextRequest;
    emitPrompt(kind, request, length - 2, prompt);
    for (;;) {
        Frame *frame = nextFrame();
        if (!frame) return 0;                                   /* stdin closed: R ends */
        if (frame->opcode == 3) {
            freeFrame(frame);
            if (!running) continue;
            pthread_mutex_lock(&lock);
            interrupted = 1;
            pthread_mutex_unlock(&lock);
            free(pending);
            pending = NULL;
            R_interrupts_pending = 1;
            R_CheckUserInterrupt();                               /* jumps to the top level */
            continue;
        }
        if (frame->opcode == 1 && strcmp(kind, "top") == 0) {
            pthread_mutex_lock(&lock);
            running = 1;
            interrupted = failed = 0;
            pthread_mutex_unlock(&lock);
        } else if (!(frame->opcode == 2 && frame->id == request && request)) {
            emitError(frame->opcode == 1 ? "R is waiting for an answer, not a new command." : "That input request has expired.");
            freeFrame(frame);
            continue;
        }
        setPending(frame->text ? frame->text : strdup(""));
        frame->text = NULL;
        freeFrame(frame);
        return giveLine(buffer, length);
    }
}

static void writeConsole(const char *text, int length, int type)
{
    emitOutput(text, (size_t)length, type != 0);
}

/* R resets the console when an error or an interrupt jumps to the top level. */
static void resetConsole(void)
{
    pthread_mutex_lock(&lock);
    if (running) failed = 1;
    if (interrupted) { free(pending); pending = NULL; }
    pthread_mutex_unlock(&lock);
}

static void showMessage(const char *message)
{
    emitOutput(message, strlen(message), 1);
    emitOutput("\n", 1, 1);
}

int main(int argc, char **argv)
{
    const char *home = NULL, *directory = NULL;
    for (int i = 1; i < argc; i++) {
        if (strcmp(argv[i], "--version") == 0) {
            printf("%s.%c\n", R_MAJOR, R_MINOR[0]);
            return 0;
        }
        if (strcmp(argv[i], "--r-home") == 0 && i + 1 < argc) home = argv[++i];
        else if (strcmp(argv[i], "--working-directory") == 0 && i + 1 < argc) directory = argv[++i];
    }
    if (!home || !directory) {
        fprintf(stderr, "usage: %s --r-home DIR --working-directory DIR | --version\n", argv[0]);
        return 2;
    }
    /* The JSON channel keeps the original stdout; whatever else writes there goes to stderr. */
    events = fdopen(dup(1), "w");
    dup2(2, 1);
    setenv("R_HOME", home, 1);
    const char *locale = getenv("LANG");
    if (!locale || (!strstr(locale, "UTF-8") && !strstr(locale, "utf8"))) setenv("LC_CTYPE", "C.UTF-8", 1);
    if (chdir(directory) != 0) {
        fprintf(stderr, "Cannot use the working directory %s: %s\n", directory, strerror(errno));
        return 1;
    }
    pthread_t thread;
    pthread_create(&thread, NULL, reader, NULL);

    char *rArguments[] = { "R", "--no-save", "--no-restore", "--quiet", "--no-readline", "--interactive" };
    Rf_initialize_R(6, rArguments);
    R_Outputfile = NULL;
    R_Consolefile = NULL;
    R_Interactive = TRUE;
    ptr_R_WriteConsole = NULL;
    ptr_R_WriteConsoleEx = writeConsole;
    ptr_R_ReadConsole = readConsole;
    ptr_R_ResetConsole = resetConsole;
    ptr_R_ShowMessage = showMessage;
    setup_Rmainloop();
    fputs("{\"type\":\"ready\",\"rVersion\":", events);
    emitString(R_MAJOR "." R_MINOR, strlen(R_MAJOR "." R_MINOR));
    fputs("}\n", events);
    fflush(events);
    run_Rmainloop();
    Rf_endEmbeddedR(0);
    return 0;
}
