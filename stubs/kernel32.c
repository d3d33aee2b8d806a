/*
 * Stand-in for the activation-context calls of Windows' Kernel32.dll, which ActivationContextHelper
 * imports: CreateActCtx, ActivateActCtx, DeactivateActCtx, ReleaseActCtx and GetCurrentThreadId.
 * It is not Windows' side-by-side loader: a context is a live handle on a manifest file that could be
 * opened, and activation is a per-thread stack of cookies. Errors go out through errno, which Mono
 * hands on as Marshal.GetLastWin32Error() for a DllImport with SetLastError=true.
 * Built into libKernel32.so by the Makefile beside it; BradeNo.AspManifestHelpers.dll.config maps
 * Kernel32.dll to it for Mono.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET 14011
#define ERROR_SXS_INVALID_DEACTIVATION 14034
#define ACTCTX_FLAG_SET_PROCESS_DEFAULT 0x010
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* The layout that ActivationContextHelper declares; Mono marshals its strings as UTF-8. */
typedef struct
{
    int32_t cbSize;
    uint32_t dwFlags;
    const char *lpSource;
    uint16_t wProcessorArchitecture;
    uint16_t wLangId;
    const char *lpAssemblyDirectory;
    const char *lpResourceName;
    const char *lpApplicationName;
} ACTCTX;

static pthread_mutex_t m_lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char *m_live;       /* m_live[h - 1] is non-zero while handle h is live */
static size_t m_count;              /* handles given out so far */
static int m_processDefaultSet;
static uintptr_t m_lastCookie;
static __thread uintptr_t *m_stack; /* the calling thread's activations, latest last */
static __thread size_t m_depth, m_capacity;

static int fail(int error)
{
    errno = error;
    return 0;
}

void *CreateActCtx(ACTCTX *actctx)
{
    FILE *file;
    void *handle = INVALID_HANDLE_VALUE;
    unsigned char *live;

    if (actctx == NULL || actctx->cbSize != (int32_t)sizeof(ACTCTX) || actctx->lpSource == NULL)
    {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }
    if ((file = fopen(actctx->lpSource, "r")) == NULL)
    {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    fclose(file);

    pthread_mutex_lock(&m_lock);
    if ((actctx->dwFlags & ACTCTX_FLAG_SET_PROCESS_DEFAULT) && m_processDefaultSet)
        errno = ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET;
    else if ((live = realloc(m_live, m_count + 1)) == NULL)
        errno = ENOMEM;
    else
    {
        m_live = live;
        m_live[m_count++] = 1;
        handle = (void *)(uintptr_t)m_count;
        if (actctx->dwFlags & ACTCTX_FLAG_SET_PROCESS_DEFAULT)
            m_processDefaultSet = 1;
    }
    pthread_mutex_unlock(&m_lock);
    return handle;
}

static int IsLive(void *hActCtx)
{
    uintptr_t h = (uintptr_t)hActCtx;
    int live;

    pthread_mutex_lock(&m_lock);
    live = h != 0 && h <= m_count && m_live[h - 1];
    pthread_mutex_unlock(&m_lock);
    return live;
}

int ActivateActCtx(void *hActCtx, uintptr_t *cookie)
{
    uintptr_t *stack;

    if (!IsLive(hActCtx))
        return fail(ERROR_INVALID_HANDLE);
    if (m_depth == m_capacity)
    {
        if ((stack = realloc(m_stack, (m_capacity + 16) * sizeof(*stack))) == NULL)
            return fail(ENOMEM);
        m_stack = stack;
        m_capacity += 16;
    }
    *cookie = __atomic_add_fetch(&m_lastCookie, 1, __ATOMIC_SEQ_CST);
    m_stack[m_depth++] = *cookie;
    return 1;
}

int DeactivateActCtx(uint32_t dwFlags, uintptr_t cookie)
{
    (void)dwFlags;
    if (m_depth == 0 || m_stack[m_depth - 1] != cookie)
        return fail(ERROR_SXS_INVALID_DEACTIVATION);
    m_depth--;
    return 1;
}

void ReleaseActCtx(void *hActCtx)
{
    uintptr_t h = (uintptr_t)hActCtx;

    pthread_mutex_lock(&m_lock);
    if (h != 0 && h <= m_count)
        m_live[h - 1] = 0;
    pthread_mutex_unlock(&m_lock);
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}
