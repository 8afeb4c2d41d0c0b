/*
 * Stand-in for the product's logon helper, MailServers.OnDemand.AL.dll (built by build.sh as an ELF file under that
 * name). RunOnDemandWithParams starts this program again with the given command line; there is no other logon
 * here, so it runs as the current user. The handle it hands back is the new Process's Handle, which Mono can wait
 * on: the program is started through Mono's embedding API (System.Diagnostics.Process.Start).
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef void *(*Fn1)(void *);
typedef void *(*Fn2)(void *, void *);
typedef void *(*Fn3)(void *, void *, void *);
typedef void *(*Invoke)(void *, void *, void **, void **);
typedef void *(*NewUtf16)(void *, const wchar16 *, int32_t);

static void *Symbol(const char *name) { return dlsym(RTLD_DEFAULT, name); }

int RunOnDemandWithParams(const wchar16 *cmdLine, const wchar16 *user, const wchar16 *domain, const wchar16 *password,
                          void **userHandle, int waitForIt)
{
    *userHandle = NULL;
    void *monoDomain = ((void *(*)(void))Symbol("mono_domain_get"))();
    void *image = ((Fn1)Symbol("mono_assembly_get_image"))(((Fn2)Symbol("mono_assembly_load_with_partial_name"))("System", NULL));
    void *process = ((Fn3)Symbol("mono_class_from_name"))(image, "System.Diagnostics", "Process");
    void *start = ((void *(*)(void *, const char *, int))Symbol("mono_class_get_method_from_name"))(process, "Start", 2);
    if (!monoDomain || !process || !start)
        return -1;

    /* this program: the mono binary and the main assembly */
    char mono[4096];
    ssize_t length = readlink("/proc/self/exe", mono, sizeof(mono) - 1);
    if (length <= 0)
        return -1;
    mono[length] = 0;
    const char *program = ((Fn1)Symbol("mono_image_get_filename"))(((Fn1)Symbol("mono_assembly_get_image"))(((void *(*)(void))Symbol("mono_assembly_get_main"))()));

    size_t commandLength = 0;
    while (cmdLine[commandLength])
        commandLength++;
    size_t programLength = strlen(program);
    wchar16 *arguments = malloc(2 * (programLength + commandLength + 4));
    size_t n = 0;
    arguments[n++] = '"';
    for (size_t i = 0; i < programLength; i++)
        arguments[n++] = (unsigned char)program[i];
    arguments[n++] = '"';
    arguments[n++] = ' ';
    memcpy(arguments + n, cmdLine, 2 * commandLength);
    n += commandLength;

    void *args[2];
    args[0] = ((void *(*)(void *, const char *))Symbol("mono_string_new"))(monoDomain, mono);
    args[1] = ((NewUtf16)Symbol("mono_string_new_utf16"))(monoDomain, arguments, (int32_t)n);
    free(arguments);
    void *exception = NULL;
    void *started = ((Invoke)Symbol("mono_runtime_invoke"))(start, NULL, args, &exception);
    if (exception || !started)
        return -1;
    ((uint32_t (*)(void *, int))Symbol("mono_gchandle_new"))(started, 0);

    void *handle = ((void *(*)(void *, const char *))Symbol("mono_class_get_property_from_name"))(process, "Handle");
    void *getter = ((Fn1)Symbol("mono_property_get_get_method"))(handle);
    void *boxed = ((Invoke)Symbol("mono_runtime_invoke"))(getter, started, NULL, &exception);
    if (exception || !boxed)
        return -1;
    *userHandle = *(void **)((Fn1)Symbol("mono_object_unbox"))(boxed);
    return 0;
}
