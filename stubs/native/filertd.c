/*
 * Stand-in for an installed RTD add-in: a plain local real-time-data server that ole32's stand-in
 * creates for its class id, registered by the README's command as Stub.FileRtd. It implements
 * IRtdServer over the IUnknown and IDispatch slots (IDispatch answers E_NOTIMPL). The first topic
 * names a text file; the value is that file's text, trimmed, as a double when it reads as a number,
 * else as text, and #N/A when the file cannot be read. A thread re-reads the connected files once a
 * second and calls UpdateNotify when a value changes; RefreshData hands over the changed topics.
 */
#define _GNU_SOURCE
#include <locale.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "ole.h"

const GUID FileRtdClass = { 0x537e1ce3, 0x9401, 0x42f3, { 0xa4, 0x58, 0xf9, 0xd2, 0x03, 0x1a, 0x09, 0x62 } };
static const GUID IUnknownId = { 0x00000000, 0x0000, 0x0000, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IDispatchId = { 0x00020400, 0x0000, 0x0000, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IRtdServerId = { 0xec0e6191, 0xdb51, 0x11d3, { 0x8f, 0x3e, 0x00, 0xc0, 0x4f, 0x36, 0x51, 0xb8 } };

typedef struct Topic { int32_t id; char *path, *text; int changed; struct Topic *next; } Topic;
typedef struct
{
    void *const *methods;
    int references;
    volatile int running;
    pthread_t thread;
    pthread_mutex_t lock;
    void *callback;
    Topic *topics;
} Server;

/** Calls a method without arguments of a COM object: 1 AddRef, 2 Release, 7 UpdateNotify for IRTDUpdateEvent. */
static void Call(void *object, int slot) { ((HRESULT (*)(void *))(*(void ***)object)[slot])(object); }

static locale_t utf8;

/** The file's text, trimmed, or NULL when it cannot be read. */
static char *Read(const char *path)
{
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file) return NULL;
    char *text = NULL, buffer[4096];
    size_t size = 0, count;
    FILE *out = open_memstream(&text, &size);
    while ((count = fread(buffer, 1, sizeof buffer, file)) > 0) fwrite(buffer, 1, count, out);
    int failed = ferror(file);
    fclose(file);
    fclose(out);
    if (failed) { free(text); return NULL; }
    const char *space = " \t\r\n\f\v";
    size_t start = strspn(text, space);
    while (size > start && strchr(space, text[size - 1])) size--;
    memmove(text, text + start, size - start);
    text[size - start] = 0;
    return text;
}

/** The value of a topic's text: a number, text, or #N/A (xlErrNA) for no text. */
static void Value(const char *text, VARIANT *value)
{
    memset(value, 0, sizeof *value);
    locale_t was = uselocale(utf8);
    char *end;
    double number = text && *text ? strtod(text, &end) : 0;
    size_t length = text ? mbstowcs(NULL, text, 0) : (size_t)-1;
    if (text && *text && !*end) { value->vt = VT_R8; value->dblVal = number; }
    else if (length != (size_t)-1 && (value->bstrVal = SysAllocStringLen(NULL, length))) { value->vt = VT_BSTR; mbstowcs(value->bstrVal, text, length + 1); }
    else { value->vt = VT_ERROR; value->scode = (int32_t)0x800A07FA; }
    uselocale(was);
}

static void *Watch(void *state)
{
    Server *server = state;
    while (server->running)
    {
        for (int i = 0; i < 10 && server->running; i++) usleep(100000);
        int changed = 0;
        pthread_mutex_lock(&server->lock);
        for (Topic *topic = server->topics; topic; topic = topic->next)
        {
            char *text = Read(topic->path);
            if (text == topic->text || (text && topic->text && !strcmp(text, topic->text))) { free(text); continue; }
            free(topic->text);
            topic->text = text;
            topic->changed = changed = 1;
        }
        pthread_mutex_unlock(&server->lock);
        if (changed && server->running) Call(server->callback, 7);
    }
    return NULL;
}

static HRESULT QueryInterface(Server *server, const GUID *iid, void **object)
{
    if (memcmp(iid, &IUnknownId, sizeof(GUID)) && memcmp(iid, &IDispatchId, sizeof(GUID)) && memcmp(iid, &IRtdServerId, sizeof(GUID)))
    {
        *object = NULL;
        return E_NOINTERFACE;
    }
    __atomic_add_fetch(&server->references, 1, __ATOMIC_SEQ_CST);
    *object = server;
    return S_OK;
}

static uint32_t AddRef(Server *server) { return __atomic_add_fetch(&server->references, 1, __ATOMIC_SEQ_CST); }

/** Stops the thread and lets go of the callback. */
static HRESULT ServerTerminate(Server *server)
{
    if (!server->running) return S_OK;
    server->running = 0;
    pthread_join(server->thread, NULL);
    Call(server->callback, 2);
    server->callback = NULL;
    return S_OK;
}

static uint32_t Release(Server *server)
{
    int left = __atomic_sub_fetch(&server->references, 1, __ATOMIC_SEQ_CST);
    if (left > 0) return left;
    ServerTerminate(server);
    for (Topic *topic = server->topics, *next; topic; topic = next) { next = topic->next; free(topic->path); free(topic->text); free(topic); }
    pthread_mutex_destroy(&server->lock);
    free(server);
    return 0;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static HRESULT ServerStart(Server *server, void *callback, int32_t *result)
{
    if (!callback) return E_POINTER;
    if (server->running) { *result = 1; return S_OK; }
    Call(callback, 1);
    server->callback = callback;
    server->running = 1;
    if (pthread_create(&server->thread, NULL, Watch, server)) { server->running = 0; Call(callback, 2); server->callback = NULL; return E_OUTOFMEMORY; }
    *result = 1;
    return S_OK;
}

static HRESULT ConnectData(Server *server, int32_t id, SAFEARRAY **topics, int16_t *getNewValues, VARIANT *value)
{
    long first, last;
    VARIANT *name;
    if (!topics || SafeArrayGetLBound(*topics, 1, &first) < 0 || SafeArrayGetUBound(*topics, 1, &last) < 0 || last < first) return E_INVALIDARG;
    int32_t at = (int32_t)first;
    if (SafeArrayPtrOfIndex(*topics, &at, (void **)&name) < 0 || name->vt != VT_BSTR || !name->bstrVal) return E_INVALIDARG;
    Topic *topic = calloc(1, sizeof *topic);
    if (!topic) return E_OUTOFMEMORY;
    topic->id = id;
    locale_t was = uselocale(utf8);
    size_t size = wcstombs(NULL, name->bstrVal, 0);
    if (size != (size_t)-1 && (topic->path = malloc(size + 1))) wcstombs(topic->path, name->bstrVal, size + 1);
    uselocale(was);
    topic->text = Read(topic->path);
    Value(topic->text, value);
    pthread_mutex_lock(&server->lock);
    topic->next = server->topics;
    server->topics = topic;
    pthread_mutex_unlock(&server->lock);
    return S_OK;
}

/** The changed topics as a 2×N array: row 0 the topic ids, row 1 their values. */
static HRESULT RefreshData(Server *server, int32_t *count, SAFEARRAY **values)
{
    pthread_mutex_lock(&server->lock);
    uint32_t changed = 0;
    for (Topic *topic = server->topics; topic; topic = topic->next) changed += topic->changed;
    SAFEARRAYBOUND bounds[2] = { { 2, 0 }, { changed, 0 } };
    SAFEARRAY *array = SafeArrayCreate(VT_VARIANT, 2, bounds);
    int32_t column = 0;
    for (Topic *topic = server->topics; array && topic; topic = topic->next)
    {
        if (!topic->changed) continue;
        VARIANT value = { .vt = VT_I4, .lVal = topic->id };
        SafeArrayPutElement(array, (int32_t[]){ 0, column }, &value);
        Value(topic->text, &value);
        SafeArrayPutElement(array, (int32_t[]){ 1, column++ }, &value);
        if (value.vt == VT_BSTR) SysFreeString(value.bstrVal);
        topic->changed = 0;
    }
    pthread_mutex_unlock(&server->lock);
    if (!array) return E_OUTOFMEMORY;
    *count = column;
    *values = array;
    return S_OK;
}

static HRESULT DisconnectData(Server *server, int32_t id)
{
    pthread_mutex_lock(&server->lock);
    for (Topic **link = &server->topics; *link; link = &(*link)->next)
        if ((*link)->id == id)
        {
            Topic *topic = *link;
            *link = topic->next;
            free(topic->path); free(topic->text); free(topic);
            break;
        }
    pthread_mutex_unlock(&server->lock);
    return S_OK;
}

static HRESULT Heartbeat(Server *server, int32_t *result) { *result = 1; return S_OK; }

static void *const Methods[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    ServerStart, ConnectData, RefreshData, DisconnectData, Heartbeat, ServerTerminate };

HRESULT FileRtdCreate(const GUID *iid, void **object)
{
    if (!utf8 && !(utf8 = newlocale(LC_ALL_MASK, "C.UTF-8", (locale_t)0))) return E_OUTOFMEMORY;
    Server *server = calloc(1, sizeof *server);
    if (!server) return E_OUTOFMEMORY;
    server->methods = Methods;
    pthread_mutex_init(&server->lock, NULL);
    HRESULT result = QueryInterface(server, iid, object);
    if (result < 0) { pthread_mutex_destroy(&server->lock); free(server); }
    return result;
}
