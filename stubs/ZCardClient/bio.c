/*
 * Stand-in for the card maker's native library ZCardClient, written from the calls of the .NET
 * wrapper in 002_Brisaria: the Brisaria card's passphrase, fingerprint enrollment and verification,
 * sensor and RF power. The sensor is the reader folder's file `finger`: present means a finger is
 * on it, its text says which finger, and an empty file is a finger that covers too little.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#include "zcc.h"

enum { PutFinger = 2, HoldFinger = 3, LiftFinger = 4, BadSensorCoverage = 5, LiftFingerTooFast = 6,
       FingerSampleRegistered = 1 };
enum { Match = 0, NoMatch = 1, Timeout = 2, Canceled = 3 };
enum { EnrollTimeout = 1, EnrollCanceled = 2 };
enum { Waited = 0, WaitTimeout = 1, WaitCanceled = 2 };

static int bcard(zcard *card)
{
    CHECK(check_obj(card, &TBrisariaCard));
    return card_command(card);
}

static int check_finger(zcard *card, int n)
{
    if (n < 0 || n >= card->state->fingers)
        return fail(ErrorArgumentOutOfRange, "Finger number %d is not from 0 to %d", n, card->state->fingers - 1);
    return Ok;
}

/* 1 with the finger's name in id when a finger is on the sensor, else 0. */
static int read_finger(zcard *card, char *id, size_t size)
{
    char path[4096];
    snprintf(path, sizeof(path), "%s/finger", reader_dir(card->reader));
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    size_t n = fread(id, 1, size - 1, f);
    fclose(f);
    id[n] = 0;
    char *start = id;
    while (*start == ' ' || *start == '\t' || *start == '\r' || *start == '\n')
        start++;
    memmove(id, start, strlen(start) + 1);
    for (n = strlen(id); n && (id[n - 1] == ' ' || id[n - 1] == '\t' || id[n - 1] == '\r' || id[n - 1] == '\n');)
        id[--n] = 0;
    return 1;
}

/* Polls the sensor until it shows `present`; timeout in ms, -1 without end, 0 no wait. */
static int wait_sensor(zcard *card, int present, int timeout, char *id, size_t size)
{
    for (int waited = 0;; waited += 50) {
        if (card->removed)
            return fail(ErrorIO, "Card is removed from reader %s", card->reader->name);
        if (card->cancel)
            return WaitCanceled;
        if (read_finger(card, id, size) == present)
            return Waited;
        if (timeout >= 0 && waited >= timeout)
            return WaitTimeout;
        usleep(50000);
    }
}

/* ---- Passphrase ---- */

EXPORT int ZBrisariaCardVerifyPassphrase(zcard *card, const uint8_t *passphrase, size_t size)
{
    CHECK(bcard(card));
    zcardstate *s = card->state;
    if (s->passphrase_tries <= 0)
        return fail(ErrorSecurity, "Passphrase is blocked");
    if (size != s->passphrase_size || memcmp(passphrase, s->passphrase, size)) {
        s->passphrase_tries--;
        card->passphrase_verified = 0;
        return fail(ErrorSecurity, "Wrong passphrase, %d tries left", s->passphrase_tries);
    }
    s->passphrase_tries = s->passphrase_limit;
    card->passphrase_verified = 1;
    return Ok;
}

static int need_passphrase(zcard *card)
{
    CHECK(bcard(card));
    return card->passphrase_verified ? Ok : fail(ErrorSecurity, "Passphrase is not verified");
}

EXPORT int ZBrisariaCardUpdatePassphrase(zcard *card, const uint8_t *passphrase, size_t size)
{
    CHECK(need_passphrase(card));
    if (size > sizeof(card->state->passphrase))
        return fail(ErrorArgumentOutOfRange, "Passphrase of %zu bytes is too long", size);
    memcpy(card->state->passphrase, passphrase, size);
    card->state->passphrase_size = size;
    return Ok;
}

EXPORT int ZBrisariaCardBlockPassphrase(zcard *card)
{
    CHECK(bcard(card));
    card->state->passphrase_tries = 0;
    card->passphrase_verified = 0;
    return Ok;
}

EXPORT int ZBrisariaCardUnblockPassphrase(zcard *card, const uint8_t *puk, size_t size)
{
    CHECK(bcard(card));
    zcardstate *s = card->state;
    if (card->unblocked)
        return fail(ErrorInvalidOperation, "Passphrase was already unblocked in this card session");
    if (size != s->puk_size || memcmp(puk, s->puk, size))
        return fail(ErrorSecurity, "Wrong PUK");
    s->passphrase_tries = s->passphrase_limit;
    card->unblocked = 1;
    return Ok;
}

EXPORT int ZBrisariaCardIsPassphraseVerified(zcard *card, int32_t *value)
{
    CHECK(check_obj(card, &TBrisariaCard));
    *value = card->passphrase_verified;
    return Ok;
}

EXPORT int ZBrisariaCardGetPassphraseTryCounter(zcard *card, int32_t *value)
{
    CHECK(check_obj(card, &TBrisariaCard));
    *value = card->state->passphrase_tries;
    return Ok;
}

/* ---- Settings of this card object ---- */

#define SETTING(get, set, field) \
    EXPORT int get(zcard *card, int32_t *value) { CHECK(check_obj(card, &TBrisariaCard)); *value = card->field; return Ok; } \
    EXPORT int set(zcard *card, int value) { CHECK(check_obj(card, &TBrisariaCard)); card->field = value != 0; return Ok; }
SETTING(ZBrisariaCardIsEnrollApiEnabled, ZBrisariaCardSetEnrollApiEnabled, enroll_api)
SETTING(ZBrisariaCardIsVerifyApiEnabled, ZBrisariaCardSetVerifyApiEnabled, verify_api)
SETTING(ZBrisariaCardIsEnrollSleeveEnabled, ZBrisariaCardSetEnrollSleeveEnabled, enroll_sleeve)

/* ---- Enrollment ---- */

typedef struct {
    zobj hdr;
    zcard *card;
    int finger, position;
} zsession;

static void session_destroy(zobj *obj) { obj_release(((zsession *)obj)->card); }

#define SESSION_GET(name, expr) \
    EXPORT int name(zsession *s, int32_t *value) { CHECK(check_obj(s, &TEnrollSession)); *value = (expr); return Ok; }
SESSION_GET(ZEnrollSessionGetFingerNumber, s->finger)
SESSION_GET(ZEnrollSessionGetFingerPosition, s->position)
SESSION_GET(ZEnrollSessionGetFingerSamplesCount, s->card->state->samples)
SESSION_GET(ZEnrollSessionGetFingerSamplesRemainingCount, s->card->state->remaining[s->finger])
SESSION_GET(ZEnrollSessionIsCompleted, s->card->state->remaining[s->finger] == 0)

static int call_enroll_state(zcallback *cb, void *arg)
{
    void **a = arg;
    return ((int32_t(*)(void *, void *, int32_t, void *))cb->proc)(a[0], a[1], *(int *)a[2], cb->param);
}

static int raise_state(zsession *s, int state)
{
    void *arg[] = {s->card, s, &state};
    return raise_callbacks(&s->card->enroll_state, call_enroll_state, arg, 1);
}

EXPORT int ZBrisariaCardAddEnrollState(zcard *card, zobj *cb)
{
    CHECK(check_obj(card, &TBrisariaCard));
    return list_add_callback(&card->enroll_state, cb);
}

EXPORT int ZBrisariaCardRemoveEnrollState(zcard *card, zobj *cb)
{
    CHECK(check_obj(card, &TBrisariaCard));
    return list_remove_callback(&card->enroll_state, cb);
}

/* Takes the samples still missing; returns a wait outcome or a negative code. */
static int take_samples(zsession *s, int timeout)
{
    zcard *card = s->card;
    zcardstate *st = card->state;
    char id[256], held[256];
    int r;
    while (st->remaining[s->finger] > 0) {
        CHECK(raise_state(s, PutFinger));
        if ((r = wait_sensor(card, 1, timeout, id, sizeof(id))) != Waited)
            return r;
        if (*id) {
            CHECK(raise_state(s, HoldFinger));
            for (int i = 0; i < 6 && !card->cancel; i++)
                usleep(50000);
            if (card->cancel)
                return WaitCanceled;
            if (!read_finger(card, held, sizeof(held))) {
                CHECK(raise_state(s, LiftFingerTooFast));
                continue;
            }
            const char *source = st->source[s->finger];
            if (*held && (!*source || !strcmp(source, held))) {
                strcpy(st->source[s->finger], held);
                st->remaining[s->finger]--;
                CHECK(raise_state(s, FingerSampleRegistered));
                CHECK(raise_state(s, LiftFinger));
                if ((r = wait_sensor(card, 0, -1, id, sizeof(id))) != Waited)
                    return r;
                continue;
            }
        }
        CHECK(raise_state(s, BadSensorCoverage));
        if ((r = wait_sensor(card, 0, -1, id, sizeof(id))) != Waited)
            return r;
    }
    return Waited;
}

EXPORT int ZDravaVex(zcard *card, int finger, int position, int do_continue, int timeout, uint32_t flags,
                     int32_t *result)
{
    (void)flags;
    CHECK(bcard(card));
    if (!card->enroll_api)
        return fail(ErrorInvalidOperation, "Enrollment API is disabled");
    CHECK(check_finger(card, finger));
    CHECK(need_passphrase(card));
    zcardstate *st = card->state;
    if (!do_continue) {
        st->remaining[finger] = st->samples;
        st->source[finger][0] = 0;
        st->enrolled[finger] = 0;
        st->position[finger] = NOT_AVAILABLE;
    }
    zsession *s = obj_new(&TEnrollSession, sizeof(zsession), session_destroy);
    s->card = (zcard *)obj_ref(card);
    s->finger = finger;
    s->position = position;
    card->cancel = 0;
    card->waiting = 1;
    int r = take_samples(s, timeout);
    card->waiting = 0;
    card->cancel = 0;
    obj_release(s);
    if (r < 0)
        return r;
    *result = r == WaitTimeout ? EnrollTimeout : r == WaitCanceled ? EnrollCanceled : 0;
    if (r == Waited) {
        st->enrolled[finger] = 1;
        st->position[finger] = position;
        if (card->enroll_sleeve)
            st->sleeve_counter++;
    }
    return Ok;
}

EXPORT int ZBrisariaCardCancel(zcard *card)
{
    CHECK(check_obj(card, &TBrisariaCard));
    if (card->waiting)
        card->cancel = 1;
    return Ok;
}

EXPORT int ZBrisariaCardDeleteEnrolled(zcard *card, int finger)
{
    CHECK(check_obj(card, &TBrisariaCard));
    CHECK(check_finger(card, finger));
    CHECK(need_passphrase(card));
    zcardstate *st = card->state;
    st->enrolled[finger] = 0;
    st->remaining[finger] = st->samples;
    st->position[finger] = NOT_AVAILABLE;
    st->source[finger][0] = 0;
    return Ok;
}

EXPORT int ZBrisariaCardDeleteEnrolledAll(zcard *card)
{
    CHECK(need_passphrase(card));
    for (int i = 0; i < card->state->fingers; i++)
        ZBrisariaCardDeleteEnrolled(card, i);
    return Ok;
}

/* ---- Verification ---- */

EXPORT int ZBrisariaCardVerify(zcard *card, int timeout, uint32_t flags, int32_t *result)
{
    (void)flags;
    char id[256];
    CHECK(bcard(card));
    zcardstate *st = card->state;
    if (!card->verify_api)
        return fail(ErrorInvalidOperation, "Verification API is disabled");
    int enrolled = 0;
    for (int i = 0; i < st->fingers; i++)
        enrolled |= st->enrolled[i];
    if (!enrolled)
        return fail(ErrorInvalidOperation, "No finger is enrolled");
    if (st->bio_tries <= 0)
        return fail(ErrorSecurity, "Biometric verification is blocked");
    if (card->bio_matched)
        return fail(ErrorSecurity, "Security status not satisfied (69 82)");
    card->cancel = 0;
    card->waiting = 1;
    int r = wait_sensor(card, 1, timeout, id, sizeof(id));
    card->waiting = 0;
    card->cancel = 0;
    if (r < 0)
        return r;
    if (r != Waited) {
        *result = r == WaitTimeout ? Timeout : Canceled;
        return Ok;
    }
    int match = 0;
    for (int i = 0; i < st->fingers; i++)
        match |= st->enrolled[i] && *id && !strcmp(st->source[i], id);
    if (match) {
        st->bio_tries = st->bio_limit;
        card->bio_matched = 1;
    } else {
        st->bio_tries--;
    }
    *result = match ? Match : NoMatch;
    return Ok;
}

EXPORT int ZBrisariaCardIsFingerPresent(zcard *card, int32_t *value)
{
    char id[256];
    CHECK(bcard(card));
    *value = read_finger(card, id, sizeof(id));
    return Ok;
}

EXPORT int ZBrisariaCardGetBioTryCounter(zcard *card, int32_t *value)
{
    CHECK(check_obj(card, &TBrisariaCard));
    *value = card->state->bio_tries;
    return Ok;
}

/* ---- Bio info: a live view of the card ---- */

typedef struct {
    zobj hdr;
    zcard *card;
} zbioinfo;

static void bioinfo_destroy(zobj *obj) { obj_release(((zbioinfo *)obj)->card); }

EXPORT int ZBrisariaCardGetBioInfo(zcard *card, zobj **value)
{
    CHECK(bcard(card));
    zbioinfo *b = obj_new(&TBioInfo, sizeof(zbioinfo), bioinfo_destroy);
    b->card = (zcard *)obj_ref(card);
    *value = &b->hdr;
    return Ok;
}

#define BIO_GET(name, expr) \
    EXPORT int name(zbioinfo *b, int32_t *value) \
    { CHECK(check_obj(b, &TBioInfo)); zcardstate *st = b->card->state; *value = (expr); return Ok; }
BIO_GET(ZBioInfoGetBioTryCounter, st->bio_tries)
BIO_GET(ZBioInfoGetBioTryLimit, st->bio_limit)
BIO_GET(ZBioInfoGetSleeveEnrollCounter, st->sleeve_counter)
BIO_GET(ZBioInfoGetEnrollFingerCount, st->fingers)
BIO_GET(ZBioInfoGetEnrollFingerSamplesCount, st->samples)

EXPORT int ZBioInfoIsEnrolled(zbioinfo *b, int32_t *value)
{
    CHECK(check_obj(b, &TBioInfo));
    *value = 1;
    for (int i = 0; i < b->card->state->fingers; i++)
        *value &= b->card->state->enrolled[i];
    return Ok;
}

#define BIO_FINGER(name, expr) \
    EXPORT int name(zbioinfo *b, int n, int32_t *value) \
    { CHECK(check_obj(b, &TBioInfo)); CHECK(check_finger(b->card, n)); zcardstate *st = b->card->state; \
      *value = (expr); return Ok; }
BIO_FINGER(ZBioInfoIsFingerEnrolled, st->enrolled[n])
BIO_FINGER(ZBioInfoGetFingerPosition, st->enrolled[n] ? st->position[n] : NOT_AVAILABLE)
BIO_FINGER(ZBioInfoGetFingerSamplesRemainingCount, st->remaining[n])

/* ---- Sensor and RF power ---- */

typedef struct {
    zobj hdr;
    int bist, version[4];
    uint8_t uid[64], data[256];
    size_t uid_size, data_size;
} zsensor;

EXPORT int ZBrisariaCardGetSensorInfo(zcard *card, zobj **value)
{
    CHECK(bcard(card));
    zsensor *s = obj_new(&TSensorInfo, sizeof(zsensor), NULL);
    s->bist = card->bist;
    memcpy(s->version, card->sensor_version, sizeof(s->version));
    memcpy(s->uid, card->sensor_uid, s->uid_size = card->sensor_uid_size);
    memcpy(s->data, card->sensor_data, s->data_size = card->sensor_data_size);
    *value = &s->hdr;
    return Ok;
}

EXPORT int ZSensorInfoGetBistResult(zsensor *s, int32_t *value)
{
    CHECK(check_obj(s, &TSensorInfo));
    *value = s->bist;
    return Ok;
}

EXPORT int ZSensorInfoGetVersion(zsensor *s, int32_t value[4])
{
    CHECK(check_obj(s, &TSensorInfo));
    memcpy(value, s->version, sizeof(s->version));
    return Ok;
}

EXPORT int ZSensorInfoGetUid(zsensor *s, void *buffer, size_t buffer_size, size_t *size)
{
    CHECK(check_obj(s, &TSensorInfo));
    return put_data(s->uid, s->uid_size, buffer, buffer_size, size);
}

EXPORT int ZSensorInfoGetRawData(zsensor *s, void *buffer, size_t buffer_size, size_t *size)
{
    CHECK(check_obj(s, &TSensorInfo));
    return put_data(s->data, s->data_size, buffer, buffer_size, size);
}

typedef struct {
    zobj hdr;
    int level, raw;
} zrfpower;

EXPORT int ZBrisariaCardGetRfPower(zcard *card, zobj **value)
{
    CHECK(bcard(card));
    zrfpower *p = obj_new(&TRfPower, sizeof(zrfpower), NULL);
    p->level = card->rf;
    p->raw = card->rf_raw;
    *value = &p->hdr;
    return Ok;
}

EXPORT int ZRfPowerGetLevel(zrfpower *p, int32_t *value)
{
    CHECK(check_obj(p, &TRfPower));
    *value = p->level;
    return Ok;
}

EXPORT int ZRfPowerGetRawValue(zrfpower *p, int32_t *value)
{
    CHECK(check_obj(p, &TRfPower));
    *value = p->raw;
    return Ok;
}
