/*
 * Stand-in for the card maker's native library ZCardClient, written from the calls of the .NET
 * wrapper in 002_Brisaria: the simulated card described by a reader folder's file `card`, its
 * session, ISO/IEC 7816-4 APDUs, the ATR and the GlobalPlatform CPLC.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "zcc.h"

static zcardstate *g_states;

int hex_decode(const char *hex, uint8_t *out, size_t max)
{
    size_t n = 0;
    for (const char *p = hex; *p; p += 2) {
        if (!isxdigit((unsigned char)p[0]) || !isxdigit((unsigned char)p[1]) || n == max)
            return -1;
        char pair[3] = {p[0], p[1], 0};
        out[n++] = (uint8_t)strtoul(pair, NULL, 16);
    }
    return (int)n;
}

static void set_hex(const char *key, const char *value, uint8_t *out, size_t *size, size_t max)
{
    int n = hex_decode(value, out, max);
    if (n < 0)
        fprintf(stderr, "ZCardClient: card file: %s is not hex of at most %zu bytes\n", key, max);
    else
        *size = (size_t)n;
}

static void card_destroy(zobj *obj)
{
    zcard *card = (zcard *)obj;
    obj_release(card->reader);
    list_clear(&card->enroll_state);
}

/* Reads the card file; keys that are not given keep their defaults. */
zcard *card_load(zreader *reader, const char *path)
{
    zcard *card = obj_new(&TBrisariaCard, sizeof(zcard), card_destroy);
    zcardstate cfg = {0};
    uint8_t cplc[42] = {0};
    size_t cplc_size = 42;
    card->reader = (zreader *)obj_ref(reader);
    card->card_type = 201;
    card->protocol = 3;
    card->atr_size = (size_t)hex_decode("3B8F8001804F0CA0000003060300030000000068", card->atr, sizeof(card->atr));
    card->aid_size = (size_t)hex_decode("F042524953415249410001", card->aid, sizeof(card->aid));
    card->rf = 3;
    card->rf_raw = 100;
    card->sensor_version[0] = 1;
    card->enroll_api = card->verify_api = 1;
    cfg.passphrase_size = (size_t)hex_decode("30303030", cfg.passphrase, sizeof(cfg.passphrase));
    cfg.puk_size = (size_t)hex_decode("31323334", cfg.puk, sizeof(cfg.puk));
    cfg.passphrase_limit = 3;
    cfg.fingers = 1;
    cfg.samples = 10;
    cfg.bio_limit = 5;

    FILE *f = fopen(path, "r");
    char line[1024];
    while (f && fgets(line, sizeof(line), f)) {
        char *eq = strchr(line, '=');
        if (line[0] == '#' || !eq)
            continue;
        *eq = 0;
        char *key = line, *value = eq + 1;
        value[strcspn(value, "\r\n")] = 0;
        while (*key == ' ')
            key++;
        key[strcspn(key, " ")] = 0;
        while (*value == ' ')
            value++;
        value[strcspn(value, " ")] = 0;
        if (!strcmp(key, "type")) {
            int gp = !strcmp(value, "gp"), iso = !strcmp(value, "iso");
            card->hdr.type = gp ? &TGpCard : iso ? &TIsoCard : &TBrisariaCard;
            card->card_type = gp ? 102 : iso ? 101 : 201;
        } else if (!strcmp(key, "atr")) set_hex(key, value, card->atr, &card->atr_size, sizeof(card->atr));
        else if (!strcmp(key, "protocol")) card->protocol = !strcmp(value, "T0") ? 1 : !strcmp(value, "T1") ? 2 : 3;
        else if (!strcmp(key, "aid")) set_hex(key, value, card->aid, &card->aid_size, sizeof(card->aid));
        else if (!strcmp(key, "cplc")) set_hex(key, value, cplc, &cplc_size, sizeof(cplc));
        else if (!strcmp(key, "passphrase"))
            set_hex(key, value, cfg.passphrase, &cfg.passphrase_size, sizeof(cfg.passphrase));
        else if (!strcmp(key, "puk")) set_hex(key, value, cfg.puk, &cfg.puk_size, sizeof(cfg.puk));
        else if (!strcmp(key, "passphraseTries")) cfg.passphrase_limit = atoi(value);
        else if (!strcmp(key, "fingers")) cfg.fingers = atoi(value);
        else if (!strcmp(key, "samples")) cfg.samples = atoi(value);
        else if (!strcmp(key, "bioTries")) cfg.bio_limit = atoi(value);
        else if (!strcmp(key, "bist")) card->bist = atoi(value);
        else if (!strcmp(key, "sensorUid"))
            set_hex(key, value, card->sensor_uid, &card->sensor_uid_size, sizeof(card->sensor_uid));
        else if (!strcmp(key, "sensorData"))
            set_hex(key, value, card->sensor_data, &card->sensor_data_size, sizeof(card->sensor_data));
        else if (!strcmp(key, "sensorVersion"))
            sscanf(value, "%d.%d.%d.%d", &card->sensor_version[0], &card->sensor_version[1],
                   &card->sensor_version[2], &card->sensor_version[3]);
        else if (!strcmp(key, "rf")) card->rf = atoi(value);
        else if (!strcmp(key, "rfRaw")) card->rf_raw = atoi(value);
    }
    if (f)
        fclose(f);
    if (cfg.fingers < 1 || cfg.fingers > MAX_FINGERS)
        cfg.fingers = 1;
    if (cplc_size != 42) {
        fprintf(stderr, "ZCardClient: card file: cplc must be 42 bytes\n");
        memset(cplc, 0, sizeof(cplc));
    }

    lock();
    zcardstate *state = g_states;
    while (state && memcmp(state->cplc, cplc, 42))
        state = state->next;
    if (!state) {
        state = malloc(sizeof(*state));
        *state = cfg;
        memcpy(state->cplc, cplc, 42);
        state->passphrase_tries = state->passphrase_limit;
        state->bio_tries = state->bio_limit;
        for (int i = 0; i < MAX_FINGERS; i++) {
            state->position[i] = NOT_AVAILABLE;
            state->remaining[i] = state->samples;
        }
        state->next = g_states;
        g_states = state;
    }
    unlock();
    card->state = state;
    return card;
}

void card_end_session(zcard *card)
{
    card->selected = card->passphrase_verified = card->unblocked = card->bio_matched = 0;
}

int card_command(zcard *card)
{
    if (card->removed)
        return fail(ErrorIO, "Card is removed from reader %s", card->reader->name);
    if (!card->connected)
        return fail(ErrorInvalidOperation, "Card is not connected");
    return Ok;
}

#define CARD_GET(name, expr) \
    EXPORT int name(zcard *card, int32_t *value) { CHECK(check_obj(card, &TCard)); *value = (expr); return Ok; }
CARD_GET(ZCardIsConnected, card->connected)
CARD_GET(ZCardIsRemoved, card->removed)
CARD_GET(ZCardGetProtocol, card->protocol)
CARD_GET(ZCardGetCardType, card->card_type)

EXPORT int ZCardConnect(zcard *card)
{
    CHECK(check_obj(card, &TCard));
    if (card->removed)
        return card_command(card);
    if (card->connected)
        return Ok;
    card->connected = 1;
    return raise_property_changed(&card->hdr, "IsConnected");
}

EXPORT int ZCardConnectWithProtocol(zcard *card, int protocol)
{
    CHECK(check_obj(card, &TCard));
    if (protocol != 0xFF && protocol != card->protocol)
        return fail(ErrorNotSupported, "Protocol %d is not supported by the card", protocol);
    return ZCardConnect(card);
}

EXPORT int ZCardDisconnect(zcard *card)
{
    CHECK(check_obj(card, &TCard));
    card_end_session(card);
    if (!card->connected)
        return Ok;
    card->connected = 0;
    return raise_property_changed(&card->hdr, "IsConnected");
}

/* ---- ATR and CPLC: bytes ---- */

static void bytes_destroy(zobj *obj) { free(((zbytes *)obj)->data); }

static zbytes *bytes_new(const ztype *type, const uint8_t *data, size_t size)
{
    zbytes *b = obj_new(type, sizeof(zbytes), bytes_destroy);
    b->data = malloc(size + 1);
    memcpy(b->data, data, size);
    b->size = size;
    return b;
}

EXPORT int ZAtrCreate(const uint8_t *data, size_t size, zobj **value)
{
    if (!data || !size)
        return fail(ErrorArgument, "ATR is empty");
    *value = &bytes_new(&TAtr, data, size)->hdr;
    return Ok;
}

EXPORT int ZAtrGetData(zbytes *atr, void *buffer, size_t buffer_size, size_t *size)
{
    CHECK(check_obj(atr, &TAtr));
    return put_data(atr->data, atr->size, buffer, buffer_size, size);
}

EXPORT int ZCardGetAtr(zcard *card, zobj **value)
{
    CHECK(check_obj(card, &TCard));
    *value = &bytes_new(&TAtr, card->atr, card->atr_size)->hdr;
    return Ok;
}

EXPORT int ZCardReset(zcard *card, int cold, zobj **value)
{
    (void)cold;
    CHECK(check_obj(card, &TCard));
    CHECK(card_command(card));
    card_end_session(card);
    return ZCardGetAtr(card, value);
}

EXPORT int ZCplcGetData(zbytes *c, void *buffer, size_t buffer_size, size_t *size)
{
    CHECK(check_obj(c, &TCplc));
    return put_data(c->data, c->size, buffer, buffer_size, size);
}

/* Fields of the CPLC value (after its tag 9F7F and length), in the GlobalPlatform layout. */
#define CPLC_FIELD(name, offset, length) \
    EXPORT int name(zbytes *c, void *buffer, size_t buffer_size, size_t *size) \
    { CHECK(check_obj(c, &TCplc)); return put_data(c->data + 3 + (offset), (length), buffer, buffer_size, size); }
CPLC_FIELD(ZCplcGetValue, 0, 42)
CPLC_FIELD(ZCplcGetIcFabricator, 0, 2)
CPLC_FIELD(ZCplcGetIcType, 2, 2)
CPLC_FIELD(ZCplcGetOperatingSystemId, 4, 2)
CPLC_FIELD(ZCplcGetOperatingSystemReleaseDate, 6, 2)
CPLC_FIELD(ZCplcGetOperatingSystemReleaseLevel, 8, 2)
CPLC_FIELD(ZCplcGetIcFabricationDate, 10, 2)
CPLC_FIELD(ZCplcGetIcSerialNumber, 12, 4)
CPLC_FIELD(ZCplcGetIcBatchIdentifier, 16, 2)
CPLC_FIELD(ZCplcGetIcModuleFabricator, 18, 2)
CPLC_FIELD(ZCplcGetIcModulePackagingDate, 20, 2)
CPLC_FIELD(ZCplcGetIccManufacturer, 22, 2)
CPLC_FIELD(ZCplcGetIcEmbeddingDate, 24, 2)
CPLC_FIELD(ZCplcGetIcPrePersonalizer, 26, 2)
CPLC_FIELD(ZCplcGetIcPrePersonalizationEquipmentDate, 28, 2)
CPLC_FIELD(ZCplcGetIcPrePersonalizationEquipmentId, 30, 4)
CPLC_FIELD(ZCplcGetIcPersonalizer, 34, 2)
CPLC_FIELD(ZCplcGetIcPersonalizationDate, 36, 2)
CPLC_FIELD(ZCplcGetIcPersonalizationEquipmentId, 38, 4)

/* ---- Response APDU ---- */

static void response_destroy(zobj *obj) { free(((zresponse *)obj)->data); }

zresponse *response_new(uint16_t sw, const uint8_t *data, size_t size)
{
    zresponse *r = obj_new(&TResponseApdu, sizeof(zresponse), response_destroy);
    r->sw = sw;
    r->data = malloc(size + 1);
    if (size)
        memcpy(r->data, data, size);
    r->size = size;
    return r;
}

EXPORT int ZResponseApduCreate(int sw, zobj **value)
{
    *value = &response_new((uint16_t)sw, NULL, 0)->hdr;
    return Ok;
}

EXPORT int ZResponseApduCreateWithData(int sw, const uint8_t *data, size_t size, zobj **value)
{
    if (!data && size)
        return fail(ErrorArgumentNull, "Data is null");
    *value = &response_new((uint16_t)sw, data, size)->hdr;
    return Ok;
}

EXPORT int ZResponseApduGetStatusWord(zresponse *r, uint16_t *value)
{
    CHECK(check_obj(r, &TResponseApdu));
    *value = r->sw;
    return Ok;
}

EXPORT int ZResponseApduIsSuccess(zresponse *r, int32_t *value)
{
    CHECK(check_obj(r, &TResponseApdu));
    *value = r->sw == 0x9000 || (r->sw >> 8) == 0x61;
    return Ok;
}

EXPORT int ZResponseApduGetData(zresponse *r, void *buffer, size_t buffer_size, size_t *size)
{
    CHECK(check_obj(r, &TResponseApdu));
    return put_data(r->data, r->size, buffer, buffer_size, size);
}

/* ---- Command APDU (ISO/IEC 7816-4, cases 1 to 4, short and extended) ---- */

static void command_destroy(zobj *obj) { free(((zcommand *)obj)->data); }

zcommand *command_new(void) { return obj_new(&TCommandApdu, sizeof(zcommand), command_destroy); }

int command_check(zcommand *c)
{
    size_t max_nc = c->extended ? 65535 : 255, max_ne = c->extended ? 65536 : 256;
    if (c->nc > max_nc)
        return fail(ErrorArgumentOutOfRange, "Nc %zu is more than %zu", c->nc, max_nc);
    if (c->ne > max_ne)
        return fail(ErrorArgumentOutOfRange, "Ne %zu is more than %zu", c->ne, max_ne);
    return Ok;
}

EXPORT int ZCommandApduCreate(int cla, int ins, int p1, int p2, int extended, const uint8_t *data,
                              size_t data_size, size_t nc, size_t ne, zobj **value)
{
    if (nc > data_size)
        return fail(ErrorArgumentOutOfRange, "Nc %zu is more than the %zu data bytes", nc, data_size);
    zcommand *c = command_new();
    c->cla = (uint8_t)cla, c->ins = (uint8_t)ins, c->p1 = (uint8_t)p1, c->p2 = (uint8_t)p2;
    c->extended = extended != 0;
    c->nc = nc;
    c->ne = ne;
    c->data = malloc(nc + 1);
    if (nc)
        memcpy(c->data, data, nc);
    int r = command_check(c);
    if (r < 0) {
        obj_release(c);
        return r;
    }
    *value = &c->hdr;
    return Ok;
}

static size_t length2(const uint8_t *p, size_t zero) { size_t n = (size_t)p[0] << 8 | p[1]; return n ? n : zero; }

EXPORT int ZCommandApduCreateFromMemory(const uint8_t *b, size_t n, zobj **value)
{
    size_t lc = 0, le = 0, data = 0;
    int extended = 0;
    if (!b || n < 4)
        return fail(ErrorFormat, "Command APDU is shorter than its 4 header bytes");
    if (n == 5) {
        le = b[4] ? b[4] : 256;
    } else if (n > 5 && b[4]) {
        lc = b[4], data = 5;
        if (n == 6 + lc)
            le = b[n - 1] ? b[n - 1] : 256;
        else if (n != 5 + lc)
            return fail(ErrorFormat, "Command APDU of %zu bytes does not match Lc %zu", n, lc);
    } else if (n == 7) {
        extended = 1, le = length2(b + 5, 65536);
    } else if (n > 7) {
        extended = 1, lc = length2(b + 5, 0), data = 7;
        if (lc && n == 9 + lc)
            le = length2(b + n - 2, 65536);
        else if (lc == 0 || n != 7 + lc)
            return fail(ErrorFormat, "Command APDU of %zu bytes does not match extended Lc %zu", n, lc);
    } else if (n != 4) {
        return fail(ErrorFormat, "Command APDU of %zu bytes is malformed", n);
    }
    return ZCommandApduCreate(b[0], b[1], b[2], b[3], extended, b + data, lc, lc, le, value);
}

/* The encoding; the caller frees it. */
static uint8_t *command_encode(const zcommand *c, size_t *size)
{
    uint8_t *out = malloc(c->nc + 9), *p = out;
    *p++ = c->cla, *p++ = c->ins, *p++ = c->p1, *p++ = c->p2;
    if (c->extended && (c->nc || c->ne)) {
        *p++ = 0;
        if (c->nc) {
            *p++ = (uint8_t)(c->nc >> 8), *p++ = (uint8_t)c->nc;
            memcpy(p, c->data, c->nc), p += c->nc;
        }
        if (c->ne)
            *p++ = (uint8_t)(c->ne >> 8), *p++ = (uint8_t)c->ne;
    } else {
        if (c->nc) {
            *p++ = (uint8_t)c->nc;
            memcpy(p, c->data, c->nc), p += c->nc;
        }
        if (c->ne)
            *p++ = (uint8_t)c->ne;
    }
    *size = (size_t)(p - out);
    return out;
}

#define COMMAND_GET(name, type, expr) \
    EXPORT int name(zcommand *c, type *value) { CHECK(check_obj(c, &TCommandApdu)); *value = (expr); return Ok; }
COMMAND_GET(ZCommandApduIsExtended, int32_t, c->extended)
COMMAND_GET(ZCommandApduGetCla, uint8_t, c->cla)
COMMAND_GET(ZCommandApduGetIns, uint8_t, c->ins)
COMMAND_GET(ZCommandApduGetP1, uint8_t, c->p1)
COMMAND_GET(ZCommandApduGetP2, uint8_t, c->p2)
COMMAND_GET(ZCommandApduGetNc, size_t, c->nc)
COMMAND_GET(ZCommandApduGetNe, size_t, c->ne)

EXPORT int ZCommandApduGetData(zcommand *c, void *buffer, size_t buffer_size, size_t *size)
{
    CHECK(check_obj(c, &TCommandApdu));
    return put_data(c->data, c->nc, buffer, buffer_size, size);
}

EXPORT int ZCommandApduToMemory(zcommand *c, void *buffer, size_t buffer_size, size_t *size)
{
    size_t n;
    CHECK(check_obj(c, &TCommandApdu));
    uint8_t *bytes = command_encode(c, &n);
    int r = put_data(bytes, n, buffer, buffer_size, size);
    free(bytes);
    return r;
}

/* ---- Values compared, hashed and cloned by content ---- */

int value_bytes(const zobj *obj, uint8_t **out, size_t *size)
{
    if (obj->type == &TAtr || obj->type == &TCplc) {
        const zbytes *b = (const zbytes *)obj;
        *out = malloc(b->size + 1);
        memcpy(*out, b->data, b->size);
        *size = b->size;
    } else if (obj->type == &TResponseApdu) {
        const zresponse *r = (const zresponse *)obj;
        *out = malloc(r->size + 2);
        memcpy(*out, r->data, r->size);
        (*out)[r->size] = (uint8_t)(r->sw >> 8), (*out)[r->size + 1] = (uint8_t)r->sw;
        *size = r->size + 2;
    } else if (obj->type == &TCommandApdu) {
        *out = command_encode((const zcommand *)obj, size);
    } else {
        return -1;
    }
    return 0;
}

zobj *value_clone(const zobj *obj)
{
    if (obj->type == &TAtr || obj->type == &TCplc)
        return &bytes_new(obj->type, ((const zbytes *)obj)->data, ((const zbytes *)obj)->size)->hdr;
    if (obj->type == &TResponseApdu) {
        const zresponse *r = (const zresponse *)obj;
        return &response_new(r->sw, r->data, r->size)->hdr;
    }
    if (obj->type == &TCommandApdu) {
        const zcommand *c = (const zcommand *)obj;
        zobj *copy = NULL;
        ZCommandApduCreate(c->cla, c->ins, c->p1, c->p2, c->extended, c->data, c->nc, c->nc, c->ne, &copy);
        return copy;
    }
    return NULL;
}

/* ---- What the simulated card answers ---- */

zresponse *card_process(zcard *card, const zcommand *c)
{
    if (c->cla == 0x00 && c->ins == 0xA4 && c->p1 == 0x04 && c->p2 == 0x00) {
        card->selected = c->nc == 0 || (c->nc == card->aid_size && !memcmp(c->data, card->aid, c->nc));
        return response_new(card->selected ? 0x9000 : 0x6A82, NULL, 0);
    }
    if (c->cla == 0x80 && c->ins == 0xCA && c->p1 == 0x9F && c->p2 == 0x7F) {
        uint8_t tlv[45] = {0x9F, 0x7F, 0x2A};
        memcpy(tlv + 3, card->state->cplc, 42);
        return response_new(0x9000, tlv, sizeof(tlv));
    }
    return response_new(0x6D00, NULL, 0);
}

EXPORT int ZCardTransceiveEx(zcard *card, zcommand *command, zobj **value)
{
    CHECK(check_obj(card, &TCard));
    CHECK(check_obj(command, &TCommandApdu));
    CHECK(card_command(card));
    *value = &card_process(card, command)->hdr;
    return Ok;
}

EXPORT int ZCardTransceive(zcard *card, const uint8_t *bytes, size_t size, zobj **value)
{
    zobj *command;
    CHECK(check_obj(card, &TCard));
    CHECK(card_command(card));
    CHECK(ZCommandApduCreateFromMemory(bytes, size, &command));
    int r = ZCardTransceiveEx(card, (zcommand *)command, value);
    obj_release(command);
    return r;
}

static int select_aid(zcard *card, const uint8_t *aid, size_t size)
{
    CHECK(check_obj(card, &TIsoCard));
    CHECK(card_command(card));
    zcommand c = {.cla = 0x00, .ins = 0xA4, .p1 = 0x04, .p2 = 0x00, .data = (uint8_t *)aid, .nc = size};
    zresponse *r = card_process(card, &c);
    uint16_t sw = r->sw;
    obj_release(r);
    return sw == 0x9000 ? Ok : fail(ErrorOperation, "SELECT failed with status word %04X", sw);
}

EXPORT int ZIsoCardSelect(zcard *card) { return select_aid(card, NULL, 0); }

EXPORT int ZIsoCardSelectWithAid(zcard *card, const uint8_t *aid, size_t size) { return select_aid(card, aid, size); }

EXPORT int ZGpCardGetCplc(zcard *card, zobj **value)
{
    CHECK(check_obj(card, &TGpCard));
    CHECK(card_command(card));
    zcommand c = {.cla = 0x80, .ins = 0xCA, .p1 = 0x9F, .p2 = 0x7F, .ne = 256};
    zresponse *r = card_process(card, &c);
    int ok = r->sw == 0x9000 && r->size == 45 && r->data[0] == 0x9F && r->data[1] == 0x7F && r->data[2] == 42;
    if (ok)
        *value = &bytes_new(&TCplc, r->data, r->size)->hdr;
    else
        fail(ErrorOperation, "GET DATA for the CPLC failed with status word %04X", r->sw);
    obj_release(r);
    return ok ? Ok : ErrorOperation;
}
