/*
 * Stand-in for Windows Installer (msi.dll), so that BlobInstallMgr runs away from Windows.
 * It is not Windows Installer: it exports only the msi.dll functions the installer imports
 * (their ANSI forms, which Mono calls with UTF-8 strings), with Windows Installer's return
 * codes and buffer rules, and keeps each installed product as a file of NAME=value lines in
 * the folder that the MSI_STUB_DIR environment variable names (default /tmp/msi-products).
 *
 * A package (.msi) is a text file of NAME=value lines that names ProductName, ProductVersion
 * and ProductCode, and INSTALLDIR where the product goes. A patch (.msp) names the product it
 * targets (TargetProductCode) and the ProductVersion it brings. Windows paths ('\') are mapped.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSTALL_FAILURE 1603
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_INSTALL_PACKAGE_INVALID 1620
#define ERROR_PATCH_PACKAGE_OPEN_FAILED 1635
#define ERROR_PATCH_PACKAGE_INVALID 1636
#define ERROR_PATCH_TARGET_NOT_FOUND 1642
#define INSTALLSTATE_ABSENT 2
#define MAX_PROPS 32
#define MAX_HANDLES 16

typedef struct
{
    int count;
    char name[MAX_PROPS][64];
    char value[MAX_PROPS][1024];
} proplist;

static int ui_level = 5; /* INSTALLUILEVEL_FULL */
static proplist *handles[MAX_HANDLES];

static void map_path(char *out, size_t size, const char *in)
{
    snprintf(out, size, "%s", in);
    for (char *p = out; *p; p++)
        if (*p == '\\')
            *p = '/';
}

static void product_file(char *out, size_t size, const char *code)
{
    const char *dir = getenv("MSI_STUB_DIR");
    if (dir == NULL || *dir == '\0')
        dir = "/tmp/msi-products";
    mkdir(dir, 0755);
    snprintf(out, size, "%s/%s", dir, code);
}

static const char *get_prop(const proplist *pl, const char *name)
{
    for (int i = 0; i < pl->count; i++)
        if (strcmp(pl->name[i], name) == 0)
            return pl->value[i];
    return NULL;
}

static void set_prop(proplist *pl, const char *name, const char *value)
{
    int i = 0;
    while (i < pl->count && strcmp(pl->name[i], name) != 0)
        i++;
    if (i == MAX_PROPS)
        return;
    if (i == pl->count)
        pl->count++;
    snprintf(pl->name[i], sizeof pl->name[i], "%s", name);
    snprintf(pl->value[i], sizeof pl->value[i], "%s", value);
}

/* Reads NAME=value lines; returns 0 when the file cannot be opened. */
static int read_props(const char *path, proplist *pl)
{
    char mapped[4096], line[1200];
    map_path(mapped, sizeof mapped, path);
    FILE *f = fopen(mapped, "r");
    pl->count = 0;
    if (f == NULL)
        return 0;
    while (fgets(line, sizeof line, f) != NULL)
    {
        char *eq = strchr(line, '=');
        if (eq == NULL || eq == line)
            continue;
        *eq = '\0';
        eq[strcspn(eq + 1, "\r\n") + 1] = '\0';
        set_prop(pl, line, eq + 1);
    }
    fclose(f);
    return 1;
}

static unsigned write_props(const char *path, const proplist *pl)
{
    FILE *f = fopen(path, "w");
    if (f == NULL)
        return ERROR_INSTALL_FAILURE;
    for (int i = 0; i < pl->count; i++)
        fprintf(f, "%s=%s\n", pl->name[i], pl->value[i]);
    return fclose(f) == 0 ? ERROR_SUCCESS : ERROR_INSTALL_FAILURE;
}

/* Windows Installer's buffer rule: the length is in characters, without the terminating null. */
static unsigned copy_out(const char *value, char *buf, unsigned *len)
{
    unsigned need = (unsigned)strlen(value);
    if (buf == NULL)
    {
        if (len != NULL)
            *len = need;
        return len != NULL ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
    }
    if (len == NULL)
        return ERROR_INVALID_PARAMETER;
    unsigned room = *len;
    *len = need;
    if (room <= need)
    {
        if (room > 0)
        {
            memcpy(buf, value, room - 1);
            buf[room - 1] = '\0';
        }
        return ERROR_MORE_DATA;
    }
    memcpy(buf, value, need + 1);
    return ERROR_SUCCESS;
}

/* Reads an installed product's record; returns 0 when the product is not installed. */
static int read_product(const char *code, char *path, size_t size, proplist *pl)
{
    if (code == NULL || strchr(code, '/') != NULL || strchr(code, '\\') != NULL)
        return 0;
    product_file(path, size, code);
    return read_props(path, pl);
}

static unsigned place_product(const char *path, const proplist *pl)
{
    const char *location = get_prop(pl, "InstallLocation");
    if (location != NULL && *location != '\0')
    {
        char mapped[4096];
        map_path(mapped, sizeof mapped, location);
        mkdir(mapped, 0755);
    }
    return write_props(path, pl);
}

int MsiSetInternalUI(int level, void **window)
{
    int previous = ui_level;
    (void)window;
    ui_level = level;
    return previous;
}

static int is_product(const struct dirent *entry)
{
    return entry->d_name[0] == '{';
}

unsigned MsiEnumProductsA(unsigned index, char *product)
{
    char path[4096];
    struct dirent **entries;
    if (product == NULL)
        return ERROR_INVALID_PARAMETER;
    product_file(path, sizeof path, "");
    int n = scandir(path, &entries, is_product, alphasort);
    if (n < 0)
        return ERROR_NO_MORE_ITEMS;
    unsigned result = ERROR_NO_MORE_ITEMS;
    if (index < (unsigned)n)
    {
        snprintf(product, 39, "%.38s", entries[index]->d_name);
        result = ERROR_SUCCESS;
    }
    for (int i = 0; i < n; i++)
        free(entries[i]);
    free(entries);
    return result;
}

unsigned MsiGetProductInfoA(const char *product, const char *property, char *buf, unsigned *len)
{
    char path[4096];
    proplist pl;
    if (property == NULL)
        return ERROR_INVALID_PARAMETER;
    if (!read_product(product, path, sizeof path, &pl))
        return ERROR_UNKNOWN_PRODUCT;
    const char *value = get_prop(&pl, property);
    if (value == NULL)
        return ERROR_UNKNOWN_PROPERTY;
    return copy_out(value, buf, len);
}

unsigned MsiOpenPackageExA(const char *package, unsigned options, unsigned *handle)
{
    proplist pl;
    (void)options;
    if (package == NULL || handle == NULL)
        return ERROR_INVALID_PARAMETER;
    if (!read_props(package, &pl))
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    if (!get_prop(&pl, "ProductName") || !get_prop(&pl, "ProductVersion") || !get_prop(&pl, "ProductCode"))
        return ERROR_INSTALL_PACKAGE_INVALID;
    for (unsigned i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i] == NULL)
        {
            handles[i] = malloc(sizeof pl);
            if (handles[i] == NULL)
                break;
            *handles[i] = pl;
            *handle = i + 1;
            return ERROR_SUCCESS;
        }
    }
    return ERROR_INSTALL_FAILURE;
}

unsigned MsiGetProductPropertyA(unsigned handle, const char *property, char *buf, unsigned *len)
{
    if (handle == 0 || handle > MAX_HANDLES || handles[handle - 1] == NULL)
        return ERROR_INVALID_HANDLE;
    if (property == NULL)
        return ERROR_INVALID_PARAMETER;
    const char *value = get_prop(handles[handle - 1], property);
    return copy_out(value != NULL ? value : "", buf, len);
}

unsigned MsiCloseHandle(unsigned handle)
{
    if (handle == 0 || handle > MAX_HANDLES || handles[handle - 1] == NULL)
        return ERROR_INVALID_HANDLE;
    free(handles[handle - 1]);
    handles[handle - 1] = NULL;
    return ERROR_SUCCESS;
}

unsigned MsiInstallProductA(const char *package, const char *command_line)
{
    char path[4096], local_package[4096];
    proplist pkg, product = { 0 };
    (void)command_line;
    if (package == NULL)
        return ERROR_INVALID_PARAMETER;
    if (!read_props(package, &pkg))
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    const char *code = get_prop(&pkg, "ProductCode");
    const char *name = get_prop(&pkg, "ProductName");
    const char *version = get_prop(&pkg, "ProductVersion");
    const char *location = get_prop(&pkg, "INSTALLDIR");
    if (code == NULL || code[0] != '{' || strchr(code, '/') || name == NULL || version == NULL)
        return ERROR_INSTALL_PACKAGE_INVALID;
    set_prop(&product, "ProductName", name);
    set_prop(&product, "VersionString", version);
    set_prop(&product, "InstallLocation", location != NULL ? location : "");
    map_path(local_package, sizeof local_package, package);
    set_prop(&product, "LocalPackage", local_package);
    product_file(path, sizeof path, code);
    return place_product(path, &product);
}

unsigned MsiApplyPatchA(const char *patch, const char *install_package, int install_type, const char *command_line)
{
    char path[4096];
    proplist msp, product;
    (void)install_package;
    (void)install_type;
    (void)command_line;
    if (patch == NULL)
        return ERROR_INVALID_PARAMETER;
    if (!read_props(patch, &msp))
        return ERROR_PATCH_PACKAGE_OPEN_FAILED;
    const char *target = get_prop(&msp, "TargetProductCode");
    const char *version = get_prop(&msp, "ProductVersion");
    if (target == NULL || version == NULL)
        return ERROR_PATCH_PACKAGE_INVALID;
    if (!read_product(target, path, sizeof path, &product))
        return ERROR_PATCH_TARGET_NOT_FOUND;
    set_prop(&product, "VersionString", version);
    return write_props(path, &product);
}

unsigned MsiReinstallProductA(const char *product, unsigned reinstall_mode)
{
    char path[4096];
    proplist pl;
    (void)reinstall_mode;
    if (!read_product(product, path, sizeof path, &pl))
        return ERROR_UNKNOWN_PRODUCT;
    return place_product(path, &pl);
}

unsigned MsiConfigureProductA(const char *product, int install_level, int install_state)
{
    char path[4096], location[4096];
    proplist pl;
    (void)install_level;
    if (!read_product(product, path, sizeof path, &pl))
        return ERROR_UNKNOWN_PRODUCT;
    if (install_state != INSTALLSTATE_ABSENT)
        return place_product(path, &pl);
    if (unlink(path) != 0)
        return ERROR_INSTALL_FAILURE;
    map_path(location, sizeof location, get_prop(&pl, "InstallLocation") ? get_prop(&pl, "InstallLocation") : "");
    if (location[0] != '\0')
        rmdir(location); /* only when nothing else is left in it */
    return ERROR_SUCCESS;
}
