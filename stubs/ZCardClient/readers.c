/*
 * Stand-in for the card maker's native library ZCardClient, written from the calls of the .NET
 * wrapper in 002_Brisaria: the card reader manager and simulated card readers. Each subfolder of
 * $ZCARDCLIENT_DIR (default: ./readers) is a reader; its file `card` is a card in that reader.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#include "zcc.h"

static zlist g_readers, g_reader_added, g_reader_removed;
static char *g_dir;
static int g_initialized;
static volatile int g_stop;
static pthread_t g_thread;

const char *reader_dir(const zreader *reader) { return reader->id; }

static void reader_destroy(zobj *obj)
{
    zreader *r = (zreader *)obj;
    free(r->id);
    free(r->name);
    obj_release(r->card);
    list_clear(&r->card_added);
    list_clear(&r->card_removed);
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static int cmp_names(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

static int call_reader(zcallback *cb, void *reader)
{
    return ((int32_t(*)(void *, void *))cb->proc)(reader, cb->param);
}

static int call_card(zcallback *cb, void *arg)
{
    void **a = arg;
    return ((int32_t(*)(void *, void *, void *))cb->proc)(a[0], a[1], cb->param);
}

/* Pending events of one scan, raised after the lock is let go. */
typedef struct { zlist readers_added, readers_removed, cards_added, cards_removed; } zchanges;

static void take_card_out(zreader *reader, zchanges *changes)
{
    zcard *card = reader->card;
    card->removed = 1;
    list_add(&changes->cards_removed, obj_ref(reader));
    list_add(&changes->cards_removed, card);
    reader->card = NULL;
}

static void scan(void)
{
    zchanges changes = {0};
    char path[4096];
    lock();
    DIR *dir = opendir(g_dir);
    char **names = NULL;
    int count = 0;
    for (struct dirent *e; dir && (e = readdir(dir));) {
        snprintf(path, sizeof(path), "%s/%s", g_dir, e->d_name);
        if (e->d_name[0] != '.' && is_dir(path)) {
            names = realloc(names, sizeof(char *) * (count + 1));
            names[count++] = strdup(e->d_name);
        }
    }
    if (dir)
        closedir(dir);
    qsort(names, count, sizeof(char *), cmp_names);
    for (int i = 0; i < g_readers.count; i++) {
        zreader *r = (zreader *)g_readers.items[i];
        if (bsearch(&r->name, names, count, sizeof(char *), cmp_names))
            continue;
        r->removed = 1;
        if (r->card)
            take_card_out(r, &changes);
        list_add(&changes.readers_removed, r);
        memmove(g_readers.items + i, g_readers.items + i + 1, sizeof(zobj *) * (g_readers.count - i - 1));
        g_readers.count--, i--;
    }
    for (int i = 0; i < count; i++) {
        zreader *found = NULL;
        for (int j = 0; j < g_readers.count && !found; j++)
            if (strcmp(((zreader *)g_readers.items[j])->name, names[i]) == 0)
                found = (zreader *)g_readers.items[j];
        if (!found) {
            found = obj_new(&TCardReader, sizeof(zreader), reader_destroy);
            snprintf(path, sizeof(path), "%s/%s", g_dir, names[i]);
            found->id = strdup(path);
            found->name = strdup(names[i]);
            list_add(&g_readers, found);
            list_add(&changes.readers_added, obj_ref(found));
        }
        snprintf(path, sizeof(path), "%s/card", found->id);
        int present = access(path, F_OK) == 0;
        if (present && !found->card && (found->card = card_load(found, path))) {
            list_add(&changes.cards_added, obj_ref(found));
            list_add(&changes.cards_added, obj_ref(found->card));
        } else if (!present && found->card) {
            take_card_out(found, &changes);
        }
        free(names[i]);
    }
    free(names);
    unlock();

    for (int i = 0; i < changes.readers_added.count; i++)
        raise_callbacks(&g_reader_added, call_reader, changes.readers_added.items[i], 0);
    for (int i = 0; i < changes.cards_removed.count; i += 2) {
        zreader *r = (zreader *)changes.cards_removed.items[i];
        zcard *card = (zcard *)changes.cards_removed.items[i + 1];
        if (card->connected) {
            card->connected = 0;
            raise_property_changed(&card->hdr, "IsConnected");
        }
        raise_property_changed(&card->hdr, "IsRemoved");
        void *arg[] = {r, card};
        raise_callbacks(&r->card_removed, call_card, arg, 0);
    }
    for (int i = 0; i < changes.readers_removed.count; i++)
        raise_callbacks(&g_reader_removed, call_reader, changes.readers_removed.items[i], 0);
    for (int i = 0; i < changes.cards_added.count; i += 2) {
        zreader *r = (zreader *)changes.cards_added.items[i];
        void *arg[] = {r, changes.cards_added.items[i + 1]};
        raise_callbacks(&r->card_added, call_card, arg, 0);
    }
    list_clear(&changes.readers_added);
    list_clear(&changes.readers_removed);
    list_clear(&changes.cards_added);
    list_clear(&changes.cards_removed);
}

static void *scan_thread(void *arg)
{
    (void)arg;
    while (!g_stop) {
        for (int i = 0; i < 10 && !g_stop; i++)
            usleep(20000);
        if (!g_stop)
            scan();
    }
    return NULL;
}

EXPORT int ZCardReaderManagerInitialize(void)
{
    if (g_initialized)
        return Ok;
    const char *dir = getenv("ZCARDCLIENT_DIR");
    free(g_dir);
    g_dir = strdup(dir && *dir ? dir : "readers");
    g_initialized = 1;
    g_stop = 0;
    scan();
    pthread_create(&g_thread, NULL, scan_thread, NULL);
    return Ok;
}

EXPORT int ZCardReaderManagerTerminate(void)
{
    if (!g_initialized)
        return Ok;
    g_stop = 1;
    pthread_join(g_thread, NULL);
    lock();
    for (int i = 0; i < g_readers.count; i++) {
        zreader *r = (zreader *)g_readers.items[i];
        obj_release(r->card);
        r->card = NULL;
    }
    list_clear(&g_readers);
    g_initialized = 0;
    unlock();
    return Ok;
}

EXPORT int ZCardReaderManagerIsInitialized(int32_t *value)
{
    *value = g_initialized;
    return Ok;
}

EXPORT int ZCardReaderManagerGetReadersCount(int32_t *value)
{
    lock();
    *value = g_readers.count;
    unlock();
    return Ok;
}

EXPORT int ZCardReaderManagerGetReader(int index, zobj **value)
{
    lock();
    int ok = index >= 0 && index < g_readers.count;
    *value = ok ? obj_ref(g_readers.items[index]) : NULL;
    unlock();
    return ok ? Ok : fail(ErrorArgumentOutOfRange, "Card reader index %d is out of range", index);
}

EXPORT int ZCardReaderManagerGetReaders(zobj **values, int length)
{
    lock();
    int count = values ? (length < g_readers.count ? length : g_readers.count) : g_readers.count;
    for (int i = 0; values && i < count; i++)
        values[i] = obj_ref(g_readers.items[i]);
    unlock();
    return count;
}

EXPORT int ZCardReaderManagerAddCardReaderAdded(zobj *cb) { return list_add_callback(&g_reader_added, cb); }
EXPORT int ZCardReaderManagerRemoveCardReaderAdded(zobj *cb) { return list_remove_callback(&g_reader_added, cb); }
EXPORT int ZCardReaderManagerAddCardReaderRemoved(zobj *cb) { return list_add_callback(&g_reader_removed, cb); }
EXPORT int ZCardReaderManagerRemoveCardReaderRemoved(zobj *cb) { return list_remove_callback(&g_reader_removed, cb); }

/* ---- Reader ---- */

#define READER_GET(name, expr) \
    EXPORT int name(zreader *r, int32_t *value) { CHECK(check_obj(r, &TCardReader)); *value = (expr); return Ok; }
READER_GET(ZCardReaderIsEnabled, r->enabled)
READER_GET(ZCardReaderIsNative, 0)
READER_GET(ZCardReaderIsRemoved, r->removed)

EXPORT int ZCardReaderGetId(zreader *r, char *buffer, int size)
{
    CHECK(check_obj(r, &TCardReader));
    return put_string(r->id, buffer, size);
}

EXPORT int ZCardReaderGetName(zreader *r, char *buffer, int size)
{
    CHECK(check_obj(r, &TCardReader));
    return put_string(r->name, buffer, size);
}

static int set_enabled(zreader *r, int enabled)
{
    CHECK(check_obj(r, &TCardReader));
    lock();
    int changed = r->enabled != enabled;
    r->enabled = enabled;
    zcard *card = enabled ? NULL : (zcard *)obj_ref(r->card);
    unlock();
    /* A disabled reader lets its card go, which ends the card session. */
    if (card && card->connected) {
        card_end_session(card);
        card->connected = 0;
        raise_property_changed(&card->hdr, "IsConnected");
    }
    obj_release(card);
    return changed ? raise_property_changed(&r->hdr, "IsEnabled") : Ok;
}

EXPORT int ZCardReaderEnable(zreader *r) { return set_enabled(r, 1); }
EXPORT int ZCardReaderDisable(zreader *r) { return set_enabled(r, 0); }

EXPORT int ZCardReaderGetCard(zreader *r, zobj **value)
{
    CHECK(check_obj(r, &TCardReader));
    if (!r->enabled)
        return fail(ErrorInvalidOperation, "Card reader is not enabled");
    lock();
    zcard *card = (zcard *)obj_ref(r->card);
    unlock();
    if (card && !card->connected) {
        card->connected = 1;
        raise_property_changed(&card->hdr, "IsConnected");
    }
    *value = &card->hdr;
    return Ok;
}

EXPORT int ZCardReaderAddCardAdded(zreader *r, zobj *cb)
{
    CHECK(check_obj(r, &TCardReader));
    return list_add_callback(&r->card_added, cb);
}

EXPORT int ZCardReaderRemoveCardAdded(zreader *r, zobj *cb)
{
    CHECK(check_obj(r, &TCardReader));
    return list_remove_callback(&r->card_added, cb);
}

EXPORT int ZCardReaderAddCardRemoved(zreader *r, zobj *cb)
{
    CHECK(check_obj(r, &TCardReader));
    return list_add_callback(&r->card_removed, cb);
}

EXPORT int ZCardReaderRemoveCardRemoved(zreader *r, zobj *cb)
{
    CHECK(check_obj(r, &TCardReader));
    return list_remove_callback(&r->card_removed, cb);
}

/* ---- Reader context: the reader's display is the file `message` in its folder ---- */

typedef struct {
    zobj hdr;
    zreader *reader;
} zcontext;

static void context_destroy(zobj *obj) { obj_release(((zcontext *)obj)->reader); }

EXPORT int ZCardGetCardReaderContext(zcard *card, zobj **value)
{
    CHECK(check_obj(card, &TCard));
    zcontext *c = obj_new(&TCardReaderContext, sizeof(zcontext), context_destroy);
    c->reader = (zreader *)obj_ref(card->reader);
    *value = &c->hdr;
    return Ok;
}

EXPORT int ZCardReaderContextSetMessage(zcontext *c, const char *message)
{
    char path[4096];
    CHECK(check_obj(c, &TCardReaderContext));
    snprintf(path, sizeof(path), "%s/message", reader_dir(c->reader));
    FILE *f = fopen(path, "w");
    if (!f)
        return fail(ErrorIO, "Cannot write the reader's message to %s", path);
    fputs(message ? message : "", f);
    fclose(f);
    return Ok;
}

EXPORT int ZCardGetCardReader(zcard *card, zobj **value)
{
    CHECK(check_obj(card, &TCard));
    *value = obj_ref(card->reader);
    return Ok;
}
