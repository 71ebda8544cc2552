/*
 * Stand-in for the imposition app 印小帮_app.exe, built as a native program so that both the
 * kernel32 stand-in's CreateProcessW and Mono's Process.Start run it directly. It reads its own
 * identity through the kernel32 stand-in's helpers, so pid, creation FILETIME and image path match
 * what the host reads.
 *
 * With IMPOSITION_HEALTH_MODE "commit" or "recovery" it is a started version: it writes its health
 * marker to updates/jobs/<token>/committed.json or recovered.json and keeps running a bounded
 * while. Without a mode it is the running old version: it prints its identity as the old_process
 * object of job.json and exits once handoff-ready.json of its token appears.
 */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

long long k32_creation_filetime(int pid);
int k32_image_path(int pid, char *buf, size_t size);

#define RUN_SECONDS 300

static void put_json_string(FILE *f, const char *s) {
    fputc('"', f);
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') fprintf(f, "\\%c", *s);
        else if ((unsigned char)*s < 0x20) fprintf(f, "\\u%04x", *s);
        else fputc(*s, f);
    }
    fputc('"', f);
}

static void put_identity(FILE *f, int pid, long long creation, const char *exe) {
    fprintf(f, "\"creation_filetime\":%lld,\"exe_path\":", creation);
    put_json_string(f, exe);
    fprintf(f, ",\"pid\":%d", pid);
}

static const char *require(const char *name) {
    const char *value = getenv(name);
    if (!value || !*value) {
        fprintf(stderr, "%s is not set\n", name);
        exit(2);
    }
    return value;
}

static int write_marker(const char *mode, int pid, long long creation, const char *exe) {
    const char *root = require("IMPOSITION_INSTALL_ROOT"), *token = require("IMPOSITION_ACTIVATION_TOKEN");
    char path[4096], tmp[4200], stamp[32];
    snprintf(path, sizeof path, "%s/updates/jobs/%s/%s", root, token,
        strcmp(mode, "commit") == 0 ? "committed.json" : "recovered.json");
    snprintf(tmp, sizeof tmp, "%s.tmp.%d", path, pid);
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    FILE *f = fopen(tmp, "w");
    if (!f) return 0;
    fputc('{', f);
    put_identity(f, pid, creation, exe);
    fprintf(f, ",\"mode\":\"%s\",\"reported_at_utc\":\"%s\",\"schema_version\":2,\"token\":", mode, stamp);
    put_json_string(f, token);
    fputs(",\"tree_sha256\":", f);
    put_json_string(f, require("IMPOSITION_TARGET_TREE_SHA256"));
    fputs(",\"ui_ready\":true,\"version\":", f);
    put_json_string(f, require("IMPOSITION_APP_VERSION"));
    fputs("}", f);
    if (fclose(f) != 0) return 0;
    return rename(tmp, path) == 0;
}

int main(void) {
    int pid = getpid();
    char exe[4096];
    long long creation = k32_creation_filetime(pid);
    if (!creation || !k32_image_path(pid, exe, sizeof exe)) return 3;
    const char *mode = getenv("IMPOSITION_HEALTH_MODE");
    if (mode && (strcmp(mode, "commit") == 0 || strcmp(mode, "recovery") == 0)) {
        if (!write_marker(mode, pid, creation, exe)) {
            perror("health marker");
            return 4;
        }
        /* Like the real app, it runs without holding its starter's output open. */
        int null_fd = open("/dev/null", O_RDWR);
        dup2(null_fd, 0); dup2(null_fd, 1); dup2(null_fd, 2);
        sleep(RUN_SECONDS);
        return 0;
    }

    putchar('{');
    put_identity(stdout, pid, creation, exe);
    puts("}");
    fflush(stdout);
    int null_fd = open("/dev/null", O_WRONLY);
    dup2(null_fd, 1);

    const char *root = getenv("IMPOSITION_INSTALL_ROOT"), *token = getenv("IMPOSITION_ACTIVATION_TOKEN");
    char handoff[4096];
    struct stat st;
    if (root && token) snprintf(handoff, sizeof handoff, "%s/updates/jobs/%s/handoff-ready.json", root, token);
    for (int tick = 0; tick < RUN_SECONDS * 20; tick++) {
        if (root && token && stat(handoff, &st) == 0) return 0;
        usleep(50000);
    }
    return 0;
}
