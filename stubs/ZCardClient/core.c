/*
 * Stand-in for the card maker's native library ZCardClient, written from the calls of the .NET
 * wrapper in 002_Brisaria: reference-counted objects, their types, callbacks and errors.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "zcc.h"

const ztype TObject = {"Object", NULL};
const ztype TCallback = {"Callback", &TObject};
const ztype TError = {"Error", &TObject};
const ztype TCardReaderManager = {"CardReaderManager", &TObject};
const ztype TCardReader = {"CardReader", &TObject};
const ztype TCardReaderContext = {"CardReaderContext", &TObject};
const ztype TAtr = {"Atr", &TObject};
const ztype TCommandApdu = {"CommandApdu", &TObject};
const ztype TResponseApdu = {"ResponseApdu", &TObject};
const ztype TCplc = {"Cplc", &TObject};
const ztype TBioInfo = {"BioInfo", &TObject};
const ztype TEnrollSession = {"EnrollSession", &TObject};
const ztype TRfPower = {"RfPower", &TObject};
const ztype TSensorInfo = {"SensorInfo", &TObject};
const ztype TCard = {"Card", &TObject};
const ztype TIsoCard = {"IsoCard", &TCard};
const ztype TGpCard = {"GpCard", &TIsoCard};
const ztype TBrisariaCard = {"BrisariaCard", &TGpCard};

#define TYPEOF(name, type) \
    EXPORT int name(const ztype **value) { *value = &type; return Ok; }
TYPEOF(ZObjectTypeOf, TObject)
TYPEOF(ZCardReaderManagerTypeOf, TCardReaderManager)
TYPEOF(ZCardReaderTypeOf, TCardReader)
TYPEOF(ZCardReaderContextTypeOf, TCardReaderContext)
TYPEOF(ZAtrTypeOf, TAtr)
TYPEOF(ZCommandApduTypeOf, TCommandApdu)
TYPEOF(ZResponseApduTypeOf, TResponseApdu)
TYPEOF(ZCplcTypeOf, TCplc)
TYPEOF(ZBioInfoTypeOf, TBioInfo)
TYPEOF(ZEnrollSessionTypeOf, TEnrollSession)
TYPEOF(ZRfPowerTypeOf, TRfPower)
TYPEOF(ZSensorInfoTypeOf, TSensorInfo)
TYPEOF(ZCardTypeOf, TCard)
TYPEOF(ZIsoCardTypeOf, TIsoCard)
TYPEOF(ZGpCardTypeOf, TGpCard)
TYPEOF(ZBrisariaCardTypeOf, TBrisariaCard)

pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

void lock(void) { pthread_mutex_lock(&g_lock); }
void unlock(void) { pthread_mutex_unlock(&g_lock); }

/* ---- Objects ---- */

void *obj_new(const ztype *type, size_t size, void (*destroy)(zobj *))
{
    zobj *obj = calloc(1, size);
    obj->type = type;
    obj->refs = 1;
    obj->destroy = destroy;
    return obj;
}

zobj *obj_ref(void *obj)
{
    if (obj)
        __atomic_add_fetch(&((zobj *)obj)->refs, 1, __ATOMIC_SEQ_CST);
    return obj;
}

void obj_release(void *p)
{
    zobj *obj = p;
    if (!obj || __atomic_sub_fetch(&obj->refs, 1, __ATOMIC_SEQ_CST) != 0)
        return;
    if (obj->destroy)
        obj->destroy(obj);
    list_clear(&obj->property_changed);
    free(obj);
}

int obj_is(const void *obj, const ztype *type)
{
    for (const ztype *t = obj ? ((const zobj *)obj)->type : NULL; t; t = t->base)
        if (t == type)
            return 1;
    return 0;
}

int check_obj(const void *obj, const ztype *type)
{
    if (!obj)
        return fail(ErrorArgumentNull, "Handle is null");
    if (!obj_is(obj, type))
        return fail(ErrorArgument, "Handle is not of type %s", type->name);
    return Ok;
}

EXPORT int ZObjectGet(zobj *obj, zobj **value)
{
    CHECK(check_obj(obj, &TObject));
    *value = obj_ref(obj);
    return Ok;
}

EXPORT int ZObjectDispose(zobj *obj)
{
    CHECK(check_obj(obj, &TObject));
    obj_release(obj);
    return Ok;
}

EXPORT int ZObjectGetType(zobj *obj, const ztype **value)
{
    CHECK(check_obj(obj, &TObject));
    *value = obj->type;
    return Ok;
}

/* ATR, APDUs and CPLC compare, hash and clone by content (card.c gives their bytes). */
static int compare(zobj *a, zobj *b)
{
    uint8_t *x, *y;
    size_t nx, ny;
    if (a == b)
        return 0;
    if (a->type == b->type && value_bytes(a, &x, &nx) == 0) {
        value_bytes(b, &y, &ny);
        int r = memcmp(x, y, nx < ny ? nx : ny);
        if (r == 0)
            r = nx < ny ? -1 : nx > ny;
        free(x);
        free(y);
        return r < 0 ? -1 : r > 0;
    }
    return a < b ? -1 : 1;
}

EXPORT int ZObjectEquals(zobj *obj, zobj *other, int32_t *result)
{
    CHECK(check_obj(obj, &TObject));
    *result = other && compare(obj, other) == 0;
    return Ok;
}

EXPORT int ZObjectCompareTo(zobj *obj, zobj *other, int32_t *value)
{
    CHECK(check_obj(obj, &TObject));
    CHECK(check_obj(other, &TObject));
    *value = compare(obj, other);
    return Ok;
}

EXPORT int ZObjectGetHashCode(zobj *obj, int32_t *value)
{
    uint8_t *bytes;
    size_t size;
    CHECK(check_obj(obj, &TObject));
    uint32_t hash = 2166136261u;
    if (value_bytes(obj, &bytes, &size) == 0) {
        for (size_t i = 0; i < size; i++)
            hash = (hash ^ bytes[i]) * 16777619u;
        free(bytes);
    } else {
        hash = (uint32_t)((uintptr_t)obj >> 4);
    }
    *value = (int32_t)hash;
    return Ok;
}

EXPORT int ZObjectClone(zobj *obj, zobj **value)
{
    CHECK(check_obj(obj, &TObject));
    *value = value_clone(obj);
    return *value ? Ok : fail(ErrorNotSupported, "%s objects cannot be cloned", obj->type->name);
}

EXPORT int ZObjectAddPropertyChanged(zobj *obj, zobj *callback)
{
    CHECK(check_obj(obj, &TObject));
    return list_add_callback(&obj->property_changed, callback);
}

EXPORT int ZObjectRemovePropertyChanged(zobj *obj, zobj *callback)
{
    CHECK(check_obj(obj, &TObject));
    return list_remove_callback(&obj->property_changed, callback);
}

static int call_property_changed(zcallback *cb, void *arg)
{
    void **a = arg;
    return ((int32_t(*)(zobj *, const char *, void *))cb->proc)(a[0], a[1], cb->param);
}

int raise_property_changed(zobj *obj, const char *name)
{
    void *arg[] = {obj, (void *)name};
    return raise_callbacks(&obj->property_changed, call_property_changed, arg, 1);
}

/* ---- Types: static, so their references cost nothing ---- */

EXPORT int ZTypeGet(const ztype *type, const ztype **value)
{
    if (!type)
        return fail(ErrorArgumentNull, "Type handle is null");
    *value = type;
    return Ok;
}

EXPORT int ZTypeDispose(const ztype *type)
{
    return type ? Ok : fail(ErrorArgumentNull, "Type handle is null");
}

EXPORT int ZTypeGetBaseType(const ztype *type, const ztype **value)
{
    CHECK(ZTypeGet(type, value));
    *value = type->base;
    return Ok;
}

EXPORT int ZTypeEquals(const ztype *type, const ztype *other, int32_t *result)
{
    CHECK(ZTypeDispose(type));
    *result = type == other;
    return Ok;
}

EXPORT int ZTypeGetHashCode(const ztype *type, int32_t *value)
{
    CHECK(ZTypeDispose(type));
    *value = (int32_t)((uintptr_t)type >> 3);
    return Ok;
}

/* ---- Callbacks and event lists ---- */

static void callback_destroy(zobj *obj)
{
    zcallback *cb = (zcallback *)obj;
    if (cb->free_proc)
        cb->free_proc(cb->param, NULL);
}

EXPORT int ZCallbackCreateExternal(void *proc, void *param, void *free_proc, void *equals_proc, void *hash_proc,
                                   zobj **value)
{
    if (!proc)
        return fail(ErrorArgumentNull, "Callback procedure is null");
    zcallback *cb = obj_new(&TCallback, sizeof(zcallback), callback_destroy);
    cb->proc = proc;
    cb->param = param;
    cb->free_proc = free_proc;
    cb->equals_proc = equals_proc;
    cb->hash_proc = hash_proc;
    *value = &cb->hdr;
    return Ok;
}

EXPORT int ZCallbackCreate(void *proc, void *param, zobj **value)
{
    return ZCallbackCreateExternal(proc, param, NULL, NULL, NULL, value);
}

void list_add(zlist *list, void *obj)
{
    if (list->count == list->capacity) {
        list->capacity = list->capacity ? list->capacity * 2 : 4;
        list->items = realloc(list->items, sizeof(zobj *) * list->capacity);
    }
    list->items[list->count++] = obj;
}

int list_add_callback(zlist *list, zobj *hcallback)
{
    CHECK(check_obj(hcallback, &TCallback));
    lock();
    list_add(list, obj_ref(hcallback));
    unlock();
    return Ok;
}

static int same_callback(zcallback *a, zcallback *b)
{
    int32_t equal = 0;
    if (a->proc != b->proc)
        return 0;
    if (a->param == b->param)
        return 1;
    return a->equals_proc && b->param && a->equals_proc(a->param, b->param, &equal, NULL) >= 0 && equal;
}

int list_remove_callback(zlist *list, zobj *hcallback)
{
    zobj *found = NULL;
    CHECK(check_obj(hcallback, &TCallback));
    lock();
    for (int i = 0; i < list->count && !found; i++) {
        if (same_callback((zcallback *)list->items[i], (zcallback *)hcallback)) {
            found = list->items[i];
            memmove(list->items + i, list->items + i + 1, sizeof(zobj *) * (list->count - i - 1));
            list->count--;
        }
    }
    unlock();
    obj_release(found);
    return Ok;
}

void list_clear(zlist *list)
{
    for (int i = 0; i < list->count; i++)
        obj_release(list->items[i]);
    free(list->items);
    memset(list, 0, sizeof(*list));
}

/* Handlers run on a copy of the list and without the lock, so they may call back in freely. */
zobj **list_snapshot(zlist *list, int *count)
{
    lock();
    zobj **items = malloc(sizeof(zobj *) * (list->count + 1));
    for (int i = 0; i < list->count; i++)
        items[i] = obj_ref(list->items[i]);
    *count = list->count;
    unlock();
    return items;
}

void snapshot_release(zobj **items, int count)
{
    for (int i = 0; i < count; i++)
        obj_release(items[i]);
    free(items);
}

/* A handler's negative code stops the raise and is handed back to the native call that raised it;
   events that no call raised (the reader scan's) reach every handler. */
int raise_callbacks(zlist *list, int (*call)(zcallback *cb, void *arg), void *arg, int stop_on_error)
{
    int count, result = Ok;
    zobj **items = list_snapshot(list, &count);
    for (int i = 0; i < count && (result >= 0 || !stop_on_error); i++)
        result = call((zcallback *)items[i], arg);
    snapshot_release(items, count);
    return result < 0 ? result : Ok;
}

/* ---- Errors ---- */

typedef struct zerror {
    zobj hdr;
    int code, external;
    char *message, *call_stack;
    zlist inner;
} zerror;

static __thread zobj *t_last;
static zlist g_suppressed;

static void error_destroy(zobj *obj)
{
    zerror *e = (zerror *)obj;
    free(e->message);
    free(e->call_stack);
    list_clear(&e->inner);
}

static zerror *error_new(int code, const char *message, int external, const char *call_stack)
{
    zerror *e = obj_new(&TError, sizeof(zerror), error_destroy);
    e->code = code;
    e->external = external;
    e->message = strdup(message ? message : "");
    e->call_stack = strdup(call_stack ? call_stack : "");
    return e;
}

static void set_last(zobj *error)
{
    zobj *old = t_last;
    t_last = error;
    obj_release(old);
}

int fail(int code, const char *format, ...)
{
    char message[512];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof(message), format, args);
    va_end(args);
    set_last(&error_new(code, message, 0, NULL)->hdr);
    return code;
}

EXPORT int ZErrorCreate(int code, const char *message, int external, const char *call_stack, zobj **inner,
                        int inner_count, zobj **value)
{
    zerror *e = error_new(code, message, external, call_stack);
    for (int i = 0; i < inner_count; i++)
        if (inner[i])
            list_add(&e->inner, obj_ref(inner[i]));
    *value = &e->hdr;
    return Ok;
}

EXPORT int ZErrorGetCode(zerror *e, int32_t *value)
{
    CHECK(check_obj(e, &TError));
    *value = e->code;
    return Ok;
}

EXPORT int ZErrorGetExternalErrorCode(zerror *e, int32_t *value)
{
    CHECK(check_obj(e, &TError));
    *value = e->external;
    return Ok;
}

EXPORT int ZErrorGetMessage(zerror *e, char *buffer, int size)
{
    CHECK(check_obj(e, &TError));
    return put_string(e->message, buffer, size);
}

EXPORT int ZErrorGetCallStack(zerror *e, char *buffer, int size)
{
    CHECK(check_obj(e, &TError));
    return put_string(e->call_stack, buffer, size);
}

EXPORT int ZErrorGetInnerErrorCount(zerror *e, int32_t *value)
{
    CHECK(check_obj(e, &TError));
    *value = e->inner.count;
    return Ok;
}

EXPORT int ZErrorGetInnerErrorAt(zerror *e, int index, zobj **value)
{
    CHECK(check_obj(e, &TError));
    if (index < 0 || index >= e->inner.count)
        return fail(ErrorArgumentOutOfRange, "Inner error index %d is out of range", index);
    *value = obj_ref(e->inner.items[index]);
    return Ok;
}

EXPORT int ZErrorsGetLast(uint32_t flags, zobj **value)
{
    (void)flags;
    *value = obj_ref(t_last);
    return Ok;
}

EXPORT int ZErrorsSetLastEx(zobj *error, uint32_t flags)
{
    (void)flags;
    if (error)
        CHECK(check_obj(error, &TError));
    set_last(obj_ref(error));
    return Ok;
}

static int call_suppressed(zcallback *cb, void *arg)
{
    void **a = arg;
    return ((int32_t(*)(int32_t, void *, void *))cb->proc)(*(int *)a[0], a[1], cb->param);
}

EXPORT void ZErrorsSuppress(int code)
{
    zobj *error = obj_ref(t_last);
    void *arg[] = {&code, error};
    raise_callbacks(&g_suppressed, call_suppressed, arg, 0);
    obj_release(error);
}

EXPORT int ZErrorsAddErrorSuppressed(zobj *callback)
{
    return list_add_callback(&g_suppressed, callback);
}

EXPORT int ZErrorsRemoveErrorSuppressed(zobj *callback)
{
    return list_remove_callback(&g_suppressed, callback);
}

EXPORT int ZErrorsGetDefaultMessage(int code, char *buffer, int size)
{
    static const struct { int code; const char *text; } texts[] = {
        {-100, "Operation failed"}, {-200, "Argument is invalid"}, {-201, "Argument is null"},
        {-202, "Argument is out of range"}, {-203, "Enum argument is invalid"}, {-204, "Index is out of range"},
        {-300, "Format is invalid"}, {-400, "Insufficient memory"}, {-401, "Out of memory"},
        {-500, "Arithmetic error"}, {-501, "Overflow"}, {-600, "Operation error"},
        {-601, "Operation is not supported"}, {-602, "Operation is not implemented"},
        {-603, "Operation is not valid due to the current state of the object"}, {-604, "Operation canceled"},
        {-605, "Operation timed out"}, {-606, "Security error"}, {-700, "I/O error"}, {-800, "External error"},
        {-801, "System error"}, {-802, "Win32 error"}, {-803, "COM error"}, {-804, "Java VM error"},
        {-805, ".NET error"}, {-806, "Objective-C error"},
    };
    for (size_t i = 0; i < sizeof(texts) / sizeof(texts[0]); i++)
        if (texts[i].code == code)
            return put_string(texts[i].text, buffer, size);
    return put_string(code < 0 ? "Unknown error" : "Success", buffer, size);
}

/* ---- Getters of strings and data: a null buffer asks for the length ---- */

int put_string(const char *s, char *buffer, int buffer_size)
{
    int length = (int)strlen(s);
    if (!buffer)
        return length;
    if (buffer_size < length + 1)
        return fail(ErrorArgumentOutOfRange, "Buffer of %d characters is too small for %d", buffer_size, length + 1);
    memcpy(buffer, s, length + 1);
    return length;
}

int put_data(const void *src, size_t len, void *buffer, size_t buffer_size, size_t *size)
{
    if (!size)
        return fail(ErrorArgumentNull, "Size is null");
    *size = len;
    if (!buffer)
        return Ok;
    if (buffer_size < len)
        return fail(ErrorArgumentOutOfRange, "Buffer of %zu bytes is too small for %zu", buffer_size, len);
    if (len)
        memcpy(buffer, src, len);
    return Ok;
}
