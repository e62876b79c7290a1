/*
 * Stand-in for the card maker's native library ZCardClient and for the card readers and cards it
 * talks to, written from the calls of the .NET wrapper in 002_Brisaria. Readers and cards are
 * simulated from a folder (see README.md). Shared declarations of the stand-in.
 */
#ifndef ZCC_H
#define ZCC_H

#include <pthread.h>
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

/* Result codes, as ZResult numbers them. */
enum {
    Ok = 0,
    ErrorFailed = -100,
    ErrorArgument = -200,
    ErrorArgumentNull = -201,
    ErrorArgumentOutOfRange = -202,
    ErrorFormat = -300,
    ErrorOperation = -600,
    ErrorNotSupported = -601,
    ErrorInvalidOperation = -603,
    ErrorSecurity = -606,
    ErrorIO = -700,
};

typedef struct ztype {
    const char *name;
    const struct ztype *base;
} ztype;

extern const ztype TObject, TCallback, TError, TCardReaderManager, TCardReader, TCardReaderContext, TAtr,
    TCommandApdu, TResponseApdu, TCplc, TCard, TIsoCard, TGpCard, TBrisariaCard, TBioInfo, TEnrollSession,
    TRfPower, TSensorInfo;

typedef struct zlist {
    struct zobj **items;
    int count, capacity;
} zlist;

/* Every handle points to one of these at the start of its object. */
typedef struct zobj {
    const ztype *type;
    int refs;
    void (*destroy)(struct zobj *);
    zlist property_changed;
} zobj;

typedef struct zcallback {
    zobj hdr;
    void *proc, *param;
    int32_t (*free_proc)(void *ptr, void *param);
    int32_t (*equals_proc)(void *ptr, void *other, int32_t *result, void *param);
    int32_t (*hash_proc)(void *ptr, int32_t *value, void *param);
} zcallback;

typedef struct zbytes {
    zobj hdr;
    uint8_t *data;
    size_t size;
} zbytes; /* ATR and CPLC (the whole GET DATA TLV) */

typedef struct zresponse {
    zobj hdr;
    uint16_t sw;
    uint8_t *data;
    size_t size;
} zresponse;

typedef struct zcommand {
    zobj hdr;
    uint8_t cla, ins, p1, p2;
    int extended;
    uint8_t *data;
    size_t nc, ne;
} zcommand;

#define MAX_FINGERS 10
#define NOT_AVAILABLE 0xFFFF

/* What lives on the card beyond a session; kept by CPLC for the life of the process. */
typedef struct zcardstate {
    struct zcardstate *next;
    uint8_t cplc[42];
    uint8_t passphrase[256], puk[256];
    size_t passphrase_size, puk_size;
    int passphrase_tries, passphrase_limit;
    int bio_tries, bio_limit;
    int fingers, samples, sleeve_counter;
    int enrolled[MAX_FINGERS], position[MAX_FINGERS], remaining[MAX_FINGERS];
    char source[MAX_FINGERS][256];
} zcardstate;

typedef struct zreader zreader;

typedef struct zcard {
    zobj hdr;
    zreader *reader;
    zcardstate *state;
    int card_type, protocol, connected, removed;
    uint8_t atr[64], aid[16];
    size_t atr_size, aid_size;
    int bist, rf, rf_raw, sensor_version[4];
    uint8_t sensor_uid[64], sensor_data[256];
    size_t sensor_uid_size, sensor_data_size;
    /* card session */
    int selected, passphrase_verified, unblocked, bio_matched;
    /* settings of this card object */
    int enroll_api, verify_api, enroll_sleeve;
    volatile int waiting, cancel;
    zlist enroll_state;
} zcard;

struct zreader {
    zobj hdr;
    char *id, *name;
    int enabled, removed;
    zcard *card;
    zlist card_added, card_removed;
};

/* core.c */
#define CHECK(expr) do { int r_ = (expr); if (r_ < 0) return r_; } while (0)
extern pthread_mutex_t g_lock;
void lock(void);
void unlock(void);
void *obj_new(const ztype *type, size_t size, void (*destroy)(zobj *));
zobj *obj_ref(void *obj);
void obj_release(void *obj);
int obj_is(const void *obj, const ztype *type);
int fail(int code, const char *format, ...);
int check_obj(const void *obj, const ztype *type);
int put_data(const void *src, size_t len, void *buffer, size_t buffer_size, size_t *size);
int put_string(const char *s, char *buffer, int buffer_size);
void list_add(zlist *list, void *obj);
int list_add_callback(zlist *list, zobj *hcallback);
int list_remove_callback(zlist *list, zobj *hcallback);
void list_clear(zlist *list);
zobj **list_snapshot(zlist *list, int *count);
void snapshot_release(zobj **items, int count);
int raise_property_changed(zobj *obj, const char *name);
int raise_callbacks(zlist *list, int (*call)(zcallback *cb, void *arg), void *arg, int stop_on_error);

/* readers.c */
const char *reader_dir(const zreader *reader);

/* card.c */
zcard *card_load(zreader *reader, const char *path);
int card_command(zcard *card);
zresponse *card_process(zcard *card, const zcommand *command);
zresponse *response_new(uint16_t sw, const uint8_t *data, size_t size);
zcommand *command_new(void);
int command_check(zcommand *c);
void card_end_session(zcard *card);
int hex_decode(const char *hex, uint8_t *out, size_t max);
int value_bytes(const zobj *obj, uint8_t **out, size_t *size);
zobj *value_clone(const zobj *obj);

#endif
