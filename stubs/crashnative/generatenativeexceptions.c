/*
 * Stand-in for Rendario.GenerateNativeExceptions.dll (Windows-only, absent), written from the P/Invoke declarations
 * in Rendario.CrashHandler.Net/CrashTester.cs. Built by build.sh as libRendarioGenerateNativeExceptions.so;
 * Core.Shared.dll.config maps the DLL name to it for Mono. Each Test* raises, on this OS, the native fault its name
 * says: what the crash handler must catch.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* A write through a null pointer: SIGSEGV. */
void TestAccessViolation(void)
{
    volatile int *p = NULL;
    *p = 42;
}

/* A C++ exception that nothing catches ends in std::terminate, which aborts: SIGABRT. */
void TestCxxException(void)
{
    static const char message[] = "terminate called after throwing an instance of 'std::runtime_error'\n";
    write(2, message, sizeof message - 1);
    abort();
}

/* A C runtime call with an invalid parameter: memcpy past its destination, caught by the C library's checked
 * memcpy, which reports it and aborts (as the Windows runtime's invalid parameter handler does). */
void TestInvalidParam(void)
{
    char destination[4];
    volatile size_t length = 16;
    static const char source[16] = "invalid param";
    __builtin___memcpy_chk(destination, source, length, sizeof destination);
    puts(destination);
}

/* A pure virtual call: an object whose table still holds the pure virtual entry, which reports the call and aborts
 * as the C++ runtime's handler does. */
struct base_vtable { void (*method)(void *self); };
struct base { const struct base_vtable *vtable; };

static void pure_virtual_called(void *self)
{
    static const char message[] = "pure virtual method called\n";
    (void)self;
    write(2, message, sizeof message - 1);
    abort();
}

static const struct base_vtable abstract_vtable = {pure_virtual_called};

void TestPureVirtualCall(void)
{
    struct base object = {&abstract_vtable};
    object.vtable->method(&object);
}

/* Runs func on a thread created natively (not by the runtime); returns at once. */
static void *run_func(void *func)
{
    ((void (*)(void))func)();
    return NULL;
}

void TestWin32Thread(void (*func)(void))
{
    pthread_t thread;
    pthread_create(&thread, NULL, run_func, (void *)func);
    pthread_detach(thread);
}
