/*
 * Stand-in for the Windows API (kernel32.dll) under Mono on Linux: the functions that
 * InstallDirectory calls, done with POSIX calls on the real file system. Handles are the
 * descriptors themselves; Mono never hands them back to close, so they stay open until the
 * process ends, and a deletion mark takes effect at once.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct
{
    uint32_t attributes;
    uint32_t times[6];
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} Information;

typedef struct
{
    uint32_t attributes;
    uint32_t times[6];
    uint32_t size_high, size_low, reserved0, reserved1;
    uint16_t name[260];
    uint16_t alternate_name[14];
} FindData;

typedef struct
{
    char *path;
    int link;
    int deleted;
    char *target;
} Handle;

typedef struct
{
    char *directory;
    struct dirent **entries;
    int count;
    int next;
} Search;

static Handle *handles;
static int handle_count;

/* UTF-16 in Windows form to a UTF-8 POSIX path: a leading \\?\ is dropped, \ becomes /. */
static char *posix_path(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
    {
        length++;
    }
    char *path = malloc(length * 3 + 1);
    char *out = path;
    size_t index = 0;
    if (length >= 4 && text[0] == '\\' && text[1] == '\\' && text[2] == '?' && text[3] == '\\')
    {
        index = 4;
    }
    for (; index < length; index++)
    {
        uint32_t code = text[index];
        if (code >= 0xD800 && code < 0xDC00 && text[index + 1] >= 0xDC00 && text[index + 1] < 0xE000)
        {
            code = 0x10000 + ((code - 0xD800) << 10) + (text[++index] - 0xDC00);
        }
        if (code == '\\')
        {
            code = '/';
        }
        if (code < 0x80)
        {
            *out++ = (char)code;
        }
        else if (code < 0x800)
        {
            *out++ = (char)(0xC0 | code >> 6);
            *out++ = (char)(0x80 | (code & 0x3F));
        }
        else if (code < 0x10000)
        {
            *out++ = (char)(0xE0 | code >> 12);
            *out++ = (char)(0x80 | (code >> 6 & 0x3F));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | code >> 18);
            *out++ = (char)(0x80 | (code >> 12 & 0x3F));
            *out++ = (char)(0x80 | (code >> 6 & 0x3F));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
    }
    *out = 0;
    return path;
}

/* UTF-8 to UTF-16, writing at most room units with the terminating zero; returns the units without it. */
static size_t utf16(const char *text, uint16_t *out, size_t room)
{
    size_t units = 0;
    const unsigned char *in = (const unsigned char *)text;
    while (*in)
    {
        uint32_t code = *in++;
        int more = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
        code &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*in & 0xC0) == 0x80)
        {
            code = code << 6 | (*in++ & 0x3F);
        }
        uint16_t pair[2] = { (uint16_t)code, 0 };
        int count = 1;
        if (code >= 0x10000)
        {
            pair[0] = (uint16_t)(0xD800 + ((code - 0x10000) >> 10));
            pair[1] = (uint16_t)(0xDC00 + ((code - 0x10000) & 0x3FF));
            count = 2;
        }
        for (int index = 0; index < count; index++, units++)
        {
            if (units + 1 < room)
            {
                out[units] = pair[index];
            }
        }
    }
    if (room > 0)
    {
        out[units < room ? units : room - 1] = 0;
    }
    return units;
}

/* Sets errno to the Win32 code for the failed call on path. */
static void fail(int error, const char *path)
{
    if (error == ENOENT)
    {
        char *parent = strdup(path);
        char *slash = strrchr(parent, '/');
        struct stat status;
        if (slash != NULL)
        {
            slash[slash == parent] = 0;
        }
        error = slash == NULL || (stat(parent, &status) == 0 && S_ISDIR(status.st_mode)) ? 2 : 3;
        free(parent);
    }
    else
    {
        error = error == ENOTDIR ? 3 : error == EACCES || error == EPERM || error == EROFS ? 5
            : error == EEXIST ? 183 : error == ENOSPC ? 112 : error == EBUSY ? 32 : 31;
    }
    errno = error;
}

static void file_time(uint32_t *time, struct timespec moment)
{
    uint64_t ticks = ((uint64_t)moment.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)moment.tv_nsec / 100;
    time[0] = (uint32_t)ticks;
    time[1] = (uint32_t)(ticks >> 32);
}

/* Attributes as Windows gives them: folder, link (a folder link also as folder), read-only, or normal. */
static uint32_t attributes(const struct stat *status, const char *path)
{
    struct stat target;
    if (S_ISLNK(status->st_mode))
    {
        return 0x400 | (stat(path, &target) == 0 && S_ISDIR(target.st_mode) ? 0x10 : 0);
    }
    if (S_ISDIR(status->st_mode))
    {
        return 0x10;
    }
    return (status->st_mode & 0222) == 0 ? 0x1 : 0x80;
}

static void times(uint32_t *time, const struct stat *status)
{
    file_time(time, status->st_ctim);
    file_time(time + 2, status->st_atim);
    file_time(time + 4, status->st_mtim);
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    char *path = posix_path(name);
    int link = (flags & 0x00200000) != 0;
    int descriptor = open(path, O_PATH | (link ? O_NOFOLLOW : 0));
    struct stat status;
    if (descriptor < 0 || fstat(descriptor, &status) != 0)
    {
        fail(errno, path);
        free(path);
        return -1;
    }
    if (descriptor >= handle_count)
    {
        handles = realloc(handles, sizeof(Handle) * (size_t)(descriptor + 1));
        memset(handles + handle_count, 0, sizeof(Handle) * (size_t)(descriptor + 1 - handle_count));
        handle_count = descriptor + 1;
    }
    Handle *handle = &handles[descriptor];
    free(handle->path);
    free(handle->target);
    handle->path = path;
    handle->link = S_ISLNK(status.st_mode);
    handle->deleted = 0;
    handle->target = NULL;
    return descriptor;
}

int GetFileInformationByHandle(intptr_t descriptor, Information *information)
{
    struct stat status;
    if (fstat((int)descriptor, &status) != 0)
    {
        errno = 6;
        return 0;
    }
    memset(information, 0, sizeof(*information));
    information->attributes = attributes(&status, handles[descriptor].path);
    times(information->times, &status);
    information->volume = (uint32_t)status.st_dev;
    information->size_high = (uint32_t)((uint64_t)status.st_size >> 32);
    information->size_low = (uint32_t)status.st_size;
    information->links = (uint32_t)status.st_nlink;
    information->index_high = (uint32_t)((uint64_t)status.st_ino >> 32);
    information->index_low = (uint32_t)status.st_ino;
    return 1;
}

int CreateDirectoryW(const uint16_t *name, void *security)
{
    char *path = posix_path(name);
    int created = mkdir(path, 0777) == 0;
    if (!created)
    {
        fail(errno, path);
    }
    free(path);
    return created;
}

uint32_t GetFinalPathNameByHandleW(intptr_t descriptor, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    char link[64];
    char resolved[4096 + 4] = "\\\\?\\";
    snprintf(link, sizeof(link), "/proc/self/fd/%d", (int)descriptor);
    ssize_t size = readlink(link, resolved + 4, sizeof(resolved) - 5);
    if (size < 0)
    {
        errno = 6;
        return 0;
    }
    resolved[size + 4] = 0;
    size_t units = utf16(resolved, buffer, length);
    return (uint32_t)(units < length ? units : units + 1);
}

/* Copies a deleted entry back to its path from the descriptor that still holds it. */
static int put_back(int descriptor, Handle *handle)
{
    if (handle->link)
    {
        return symlink(handle->target, handle->path) == 0;
    }
    struct stat status;
    if (fstat(descriptor, &status) != 0)
    {
        return 0;
    }
    if (!S_ISREG(status.st_mode))
    {
        return mknod(handle->path, status.st_mode, status.st_rdev) == 0;
    }
    char source[64];
    snprintf(source, sizeof(source), "/proc/self/fd/%d", descriptor);
    int input = open(source, O_RDONLY);
    int output = open(handle->path, O_WRONLY | O_CREAT | O_EXCL, status.st_mode & 07777);
    char block[65536];
    ssize_t size = 0;
    while (input >= 0 && output >= 0 && (size = read(input, block, sizeof(block))) > 0 && write(output, block, (size_t)size) == size)
    {
    }
    int saved = input >= 0 && output >= 0 && size == 0 && fchmod(output, status.st_mode & 07777) == 0;
    int error = errno;
    if (input >= 0)
    {
        close(input);
    }
    if (output >= 0)
    {
        close(output);
    }
    errno = error;
    return saved;
}

int SetFileInformationByHandle(intptr_t descriptor, int kind, void *information, uint32_t size)
{
    Handle *handle = &handles[descriptor];
    struct stat status;
    int done = 0;
    if (kind == 0)
    {
        int read_only = (*(uint32_t *)((char *)information + 32) & 1) != 0;
        done = stat(handle->path, &status) == 0
            && fchmodat(AT_FDCWD, handle->path, (read_only ? status.st_mode & ~0222 : status.st_mode | 0200) & 07777,
                handle->link ? AT_SYMLINK_NOFOLLOW : 0) == 0;
    }
    else if (kind == 4 && *(unsigned char *)information != 0)
    {
        if (!handle->link && fstat((int)descriptor, &status) == 0 && (status.st_mode & 0222) == 0)
        {
            errno = 5;
            return 0;
        }
        char target[4096];
        ssize_t length = handle->link ? readlink(handle->path, target, sizeof(target) - 1) : 0;
        done = length >= 0 && unlink(handle->path) == 0;
        if (done && handle->link)
        {
            target[length] = 0;
            free(handle->target);
            handle->target = strdup(target);
        }
        handle->deleted = done;
    }
    else if (kind == 4)
    {
        done = !handle->deleted || put_back((int)descriptor, handle);
        handle->deleted = handle->deleted && !done;
    }
    else
    {
        errno = EINVAL;
    }
    if (!done)
    {
        fail(errno, handle->path);
    }
    return done;
}

static int rank(const char *name)
{
    return strcmp(name, ".") == 0 ? 0 : strcmp(name, "..") == 0 ? 1 : 2;
}

/* "." and "..", then the names in the order NTFS keeps them: compared by their upper case. */
static int by_name(const struct dirent **left, const struct dirent **right)
{
    const unsigned char *first = (const unsigned char *)(*left)->d_name;
    const unsigned char *second = (const unsigned char *)(*right)->d_name;
    int order = rank((*left)->d_name) - rank((*right)->d_name);
    while (order == 0 && *first && toupper(*first) == toupper(*second))
    {
        first++;
        second++;
    }
    return order != 0 ? order : toupper(*first) - toupper(*second);
}

static void fill(Search *search, FindData *data)
{
    const char *name = search->entries[search->next++]->d_name;
    char *path = malloc(strlen(search->directory) + strlen(name) + 2);
    struct stat status;
    sprintf(path, "%s/%s", search->directory, name);
    memset(data, 0, sizeof(*data));
    if (lstat(path, &status) == 0)
    {
        data->attributes = attributes(&status, path);
        times(data->times, &status);
        data->size_high = (uint32_t)((uint64_t)status.st_size >> 32);
        data->size_low = (uint32_t)status.st_size;
    }
    utf16(name, data->name, 260);
    free(path);
}

intptr_t FindFirstFileW(const uint16_t *pattern, FindData *data)
{
    Search *search = calloc(1, sizeof(Search));
    search->directory = posix_path(pattern);
    char *slash = strrchr(search->directory, '/');
    if (slash != NULL && strcmp(slash, "/*") == 0)
    {
        *slash = 0;
    }
    search->count = scandir(search->directory, &search->entries, NULL, by_name);
    if (search->count <= 0)
    {
        int error = errno;
        free(search->directory);
        free(search);
        errno = error == ENOENT || error == ENOTDIR ? 3 : error == EACCES ? 5 : 2;
        return -1;
    }
    fill(search, data);
    return (intptr_t)search;
}

int FindNextFileW(intptr_t handle, FindData *data)
{
    Search *search = (Search *)handle;
    if (search->next >= search->count)
    {
        errno = 18;
        return 0;
    }
    fill(search, data);
    return 1;
}

int FindClose(intptr_t handle)
{
    Search *search = (Search *)handle;
    for (int index = 0; index < search->count; index++)
    {
        free(search->entries[index]);
    }
    free(search->entries);
    free(search->directory);
    free(search);
    return 1;
}
