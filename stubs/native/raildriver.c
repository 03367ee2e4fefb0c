/* Stand-in for the train simulator's RailDriver64.dll, built as an ELF library of that name: not the
 * simulator, only what lets RailworksProvider run. It reads loco.txt beside itself: the first line is
 * the loco's name as the simulator gives it ("Provider.:.Product.:.Engine"), every further line a
 * controller as "name,current,min,max". The file is read again whenever it changes, and the simulator
 * counts as running while the file exists. SetControllerValue changes the value reported. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_CONTROLLERS 256

struct controller {
    char name[128];
    float value[3]; /* current, min, max */
};

static char loco_file[PATH_MAX];
static char loco[512];
static char controller_list[MAX_CONTROLLERS * 130];
static struct controller controllers[MAX_CONTROLLERS];
static int controller_count;
static struct stat loaded;
static int connected;

static void trim(char *text)
{
    size_t length = strlen(text);
    while (length > 0 && (text[length - 1] == '\n' || text[length - 1] == '\r' || text[length - 1] == ' '))
        text[--length] = '\0';
}

static void read_loco_file(FILE *file)
{
    char line[512];
    loco[0] = controller_list[0] = '\0';
    controller_count = 0;
    if (fgets(loco, sizeof loco, file))
        trim(loco);
    while (controller_count < MAX_CONTROLLERS && fgets(line, sizeof line, file)) {
        struct controller *c = &controllers[controller_count];
        char *comma = strchr(line, ',');
        if (!comma || sscanf(comma + 1, "%f,%f,%f", &c->value[0], &c->value[1], &c->value[2]) != 3)
            continue;
        *comma = '\0';
        snprintf(c->name, sizeof c->name, "%.127s", line);
        if (controller_count++ > 0)
            strcat(controller_list, "::");
        strcat(controller_list, c->name);
    }
}

/* Returns whether the simulator runs, reading the file again when it has changed. */
static int refresh(void)
{
    struct stat now;
    if (!loco_file[0]) {
        Dl_info info;
        char path[PATH_MAX];
        if (!dladdr((void *)refresh, &info) || !realpath(info.dli_fname, path))
            return 0;
        snprintf(loco_file, sizeof loco_file, "%s/loco.txt", dirname(path));
    }
    if (stat(loco_file, &now) != 0)
        return 0;
    if (now.st_mtim.tv_sec != loaded.st_mtim.tv_sec || now.st_mtim.tv_nsec != loaded.st_mtim.tv_nsec
        || now.st_size != loaded.st_size || now.st_ino != loaded.st_ino) {
        FILE *file = fopen(loco_file, "r");
        if (!file)
            return 0;
        read_loco_file(file);
        fclose(file);
        loaded = now;
    }
    return 1;
}

void SetRailDriverConnected(unsigned char is_connected)
{
    connected = is_connected;
}

unsigned char GetRailSimConnected(void)
{
    return connected && refresh();
}

const char *GetLocoName(void)
{
    return refresh() ? loco : "";
}

const char *GetControllerList(void)
{
    return refresh() ? controller_list : "";
}

float GetControllerValue(int id, int type)
{
    if (!refresh() || id < 0 || id >= controller_count || type < 0 || type > 2)
        return 0;
    return controllers[id].value[type];
}

void SetControllerValue(int id, float value)
{
    if (id >= 0 && id < controller_count)
        controllers[id].value[0] = value;
}
