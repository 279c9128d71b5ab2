/* Stand-in for Windows' kernel32 loader functions that NativeApi imports from "kernel32":
 * LoadLibraryEx(W) takes a UTF-16 path and opens the library with dlopen, GetProcAddress is dlsym.
 * Built as libkernel32.so so that .NET's DllImport("kernel32") finds it on Linux. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <uchar.h>

#define EXPORT __attribute__((visibility("default")))

#include "utf16.h"

/* The reserved file handle and the LOAD_LIBRARY_SEARCH_* flags have no meaning for an absolute path. */
EXPORT void *LoadLibraryEx(const char16_t *path, void *file, unsigned flags)
{
    char name[4096];
    if (!path || !*path || !utf8(name, sizeof name, path)) { errno = path && *path ? ENAMETOOLONG : EINVAL; return NULL; }
    void *module = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    if (!module) { fprintf(stderr, "LoadLibraryEx: %s\n", dlerror()); errno = ENOENT; }
    return module;
}
EXPORT void *LoadLibraryExW(const char16_t *path, void *file, unsigned flags) __attribute__((alias("LoadLibraryEx")));

EXPORT void *GetProcAddress(void *module, const char *name) { return module && name ? dlsym(module, name) : NULL; }
