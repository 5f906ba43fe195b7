/*
 * Stand-in for the Steam client library (steam_api64.dll / libsteam_api64.so): the flat functions
 * the plug-in imports (src/Steam/SteamNative.cs, src/Lobby/SteamName.cs), so that processes of this
 * machine can be Steam users to each other.
 *
 * - Each process is one user. Its id comes from the environment variable STEAMSTUB_USER or the
 *   command-line pair "+steamstub_user <id>", else from the process id; its persona name from
 *   STEAMSTUB_NAME or "+steamstub_name <name>", else "User <id>"; its overlay is on unless
 *   STEAMSTUB_OVERLAY or "+steamstub_overlay" says 0.
 * - The users and lobbies live in a registry directory (STEAMSTUB_DIR, default /tmp/steam_api_stub):
 *   users/<id> holds a user's process id, UDP port and name; lobbies/<id> holds a lobby's owner,
 *   type, member limit, members, lobby data and member data, read and written under flock.
 * - Messages between users (ISteamNetworkingMessages) and the notices of lobby changes travel as UDP
 *   datagrams on 127.0.0.1. A message from a peer without a session waits until the session is
 *   accepted or this user sends to that peer, and raises a session request, as Steam does.
 * - Callbacks and call results go out through the manual-dispatch functions, in the byte layout the
 *   plug-in reads (the 64-bit Windows layout, which x86-64 Linux's natural alignment gives too).
 * - The overlay only records: each invite dialog asked for is a line in <registry>/overlay.log.
 * - Socket pairs (ISteamNetworkingSockets) are two connected ends inside this process.
 *
 * Nothing is canned: lobby data, members and messages are what the callers put in.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <pthread.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <sys/types.h>
#include <arpa/inet.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint64_t u64;
typedef uint32_t u32;

/* ------------------------------------------------------------------ ids and layouts */

enum {
    CB_LobbyEnter = 504, CB_LobbyDataUpdate = 505, CB_LobbyChatUpdate = 506, CB_LobbyCreated = 513,
    CB_SteamAPICallCompleted = 703, CB_SessionRequest = 1251, CB_SessionFailed = 1252
};
enum { EResultOK = 1, EResultNoConnection = 3, EResultInvalidParam = 8, EResultLimitExceeded = 25 };
enum { EnterSuccess = 1, EnterDoesntExist = 2, EnterNotAllowed = 3, EnterFull = 4 };
enum { ChatEntered = 1, ChatLeft = 2, ChatDisconnected = 4 };
enum { ConnNone = 0, ConnConnecting = 1, ConnConnected = 3, ConnProblemDetectedLocally = 5 };
enum { IdentitySize = 136, IdentityTypeSteamId = 16, ConnInfoSize = 696, ConnInfoState = 176 };

typedef struct {
    int32_t m_hSteamUser;
    int32_t m_iCallback;
    uint8_t *m_pubParam;
    int32_t m_cubParam;
} CallbackMsg_t;

typedef struct SteamNetworkingMessage {
    void *m_pData;
    int m_cbSize;
    u32 m_conn;
    unsigned char m_identityPeer[IdentitySize];
    int64_t m_nConnUserData;
    int64_t m_usecTimeReceived;
    int64_t m_nMessageNumber;
    void (*m_pfnFreeData)(struct SteamNetworkingMessage *);
    void (*m_pfnRelease)(struct SteamNetworkingMessage *);
    int m_nChannel;
    int m_nFlags;
    int64_t m_nUserData;
    uint16_t m_idxLane;
} SteamNetworkingMessage_t;

_Static_assert(offsetof(CallbackMsg_t, m_pubParam) == 8, "CallbackMsg_t layout");
_Static_assert(offsetof(SteamNetworkingMessage_t, m_cbSize) == 8, "message layout");
_Static_assert(offsetof(SteamNetworkingMessage_t, m_identityPeer) == 16, "message layout");
_Static_assert(offsetof(SteamNetworkingMessage_t, m_nChannel) == 192, "message layout");

/* ------------------------------------------------------------------ process state */

static pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static int g_inited;
static u64 g_me;
static char g_name[128];
static char g_dir[512];
static int g_sock = -1;
static int g_port;
static int g_overlay;
static int g_relay;
static u64 g_next_call;
static int64_t g_next_msgnum = 1;
static time_t g_next_alive_check;

/* dummy objects whose addresses stand for the interfaces */
static char i_user, i_friends, i_utils, i_matchmaking, i_netutils, i_netmsgs, i_sockets;

#define LOCK() pthread_mutex_lock(&g_lock)
#define UNLOCK() pthread_mutex_unlock(&g_lock)

static void ensure_init(void);

/* ------------------------------------------------------------------ small helpers */

static u64 now_usec(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (u64)ts.tv_sec * 1000000u + (u64)ts.tv_nsec / 1000u;
}

static void put_u64(unsigned char *p, u64 v) { memcpy(p, &v, 8); }
static void put_u32(unsigned char *p, u32 v) { memcpy(p, &v, 4); }
static u64 get_u64(const unsigned char *p) { u64 v; memcpy(&v, p, 8); return v; }
static u32 get_u32(const unsigned char *p) { u32 v; memcpy(&v, p, 4); return v; }

/* Strings handed back to callers stay valid for the next 256 returns. */
static char *g_ring[256];
static unsigned g_ring_at;
static const char *keep(const char *s)
{
    unsigned i = g_ring_at++ % 256;
    free(g_ring[i]);
    g_ring[i] = strdup(s ? s : "");
    return g_ring[i];
}

static char *hex_of(const char *s)
{
    size_t n = strlen(s);
    if (n == 0) return strdup("-");
    char *o = malloc(n * 2 + 1);
    for (size_t i = 0; i < n; i++) sprintf(o + i * 2, "%02x", (unsigned char)s[i]);
    o[n * 2] = 0;
    return o;
}

static char *unhex(const char *h)
{
    if (strcmp(h, "-") == 0) return strdup("");
    size_t n = strlen(h) / 2;
    char *o = malloc(n + 1);
    for (size_t i = 0; i < n; i++) {
        unsigned v = 0;
        sscanf(h + i * 2, "%2x", &v);
        o[i] = (char)v;
    }
    o[n] = 0;
    return o;
}

static void mkdirs(const char *path)
{
    char tmp[600];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0777); *p = '/'; }
    mkdir(tmp, 0777);
}

/* ------------------------------------------------------------------ callbacks and call results */

typedef struct cb { struct cb *next; int id; unsigned char *data; int size; } cb_t;
static cb_t *cb_head, *cb_tail;

static void post_callback(int id, const void *data, int size)
{
    cb_t *c = calloc(1, sizeof *c);
    c->id = id;
    c->size = size;
    c->data = calloc(1, size > 0 ? size : 1);
    if (size > 0) memcpy(c->data, data, size);
    if (cb_tail) cb_tail->next = c; else cb_head = c;
    cb_tail = c;
}

typedef struct cr { struct cr *next; u64 call; int id; unsigned char *data; int size; int failed; } cr_t;
static cr_t *cr_head;

static u64 new_call(void) { return g_next_call++; }

/* A finished call: its result is kept for GetAPICallResult and SteamAPICallCompleted_t is posted. */
static void post_call_result(u64 call, int id, const void *data, int size, int failed)
{
    cr_t *r = calloc(1, sizeof *r);
    r->call = call;
    r->id = id;
    r->size = size;
    r->failed = failed;
    r->data = calloc(1, size);
    memcpy(r->data, data, size);
    r->next = cr_head;
    cr_head = r;
    unsigned char done[16] = {0};
    put_u64(done, call);
    put_u32(done + 8, (u32)id);
    put_u32(done + 12, (u32)size);
    post_callback(CB_SteamAPICallCompleted, done, sizeof done);
}

/* ------------------------------------------------------------------ users */

static void user_path(char *out, size_t n, u64 id) { snprintf(out, n, "%s/users/%llu", g_dir, (unsigned long long)id); }

/* Reads a user's entry; 0 when there is none. */
static int user_read(u64 id, int *pid, int *port, char *name, size_t name_n)
{
    char path[700], line[400];
    user_path(path, sizeof path, id);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = 0, p = 0, po = 0;
    if (fgets(line, sizeof line, f) && sscanf(line, "%d %d", &p, &po) == 2) {
        ok = 1;
        if (pid) *pid = p;
        if (port) *port = po;
        if (name) {
            name[0] = 0;
            if (fgets(line, sizeof line, f)) {
                size_t len = strcspn(line, "\n");
                if (len >= name_n) len = name_n - 1;
                memcpy(name, line, len);
                name[len] = 0;
            }
        }
    }
    fclose(f);
    return ok;
}

static int user_alive(u64 id)
{
    int pid = 0;
    if (!user_read(id, &pid, NULL, NULL, 0)) return 0;
    if (kill(pid, 0) == -1 && errno == ESRCH) return 0;
    /* A process that ended but was not yet reaped by its parent is gone too. */
    char path[64], stat[512];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 1;
    size_t n = fread(stat, 1, sizeof stat - 1, f);
    fclose(f);
    stat[n] = 0;
    const char *close_paren = strrchr(stat, ')');
    return !(close_paren && close_paren[1] == ' ' && (close_paren[2] == 'Z' || close_paren[2] == 'X'));
}

/* ------------------------------------------------------------------ lobbies */

typedef struct { char *k, *v; } kv_t;
typedef struct { u64 user; char *k, *v; } mkv_t;
#define MAXMEM 64
typedef struct {
    u64 id, owner;
    int type, max, joinable;
    int nmem;
    u64 mem[MAXMEM];
    int nkv, ckv;
    kv_t *kv;
    int nmkv, cmkv;
    mkv_t *mkv;
} lobby_t;

static void lobby_free(lobby_t *l)
{
    for (int i = 0; i < l->nkv; i++) { free(l->kv[i].k); free(l->kv[i].v); }
    for (int i = 0; i < l->nmkv; i++) { free(l->mkv[i].k); free(l->mkv[i].v); }
    free(l->kv);
    free(l->mkv);
    memset(l, 0, sizeof *l);
}

static void lobby_path(char *out, size_t n, u64 id) { snprintf(out, n, "%s/lobbies/%llu", g_dir, (unsigned long long)id); }

/* Opens a lobby's file locked (LOCK_SH or LOCK_EX) and reads it; -1 when the lobby does not exist. */
static int lobby_open(u64 id, int lock, lobby_t *l, int create)
{
    char path[700];
    lobby_path(path, sizeof path, id);
    int fd = open(path, O_RDWR | (create ? O_CREAT : 0), 0666);
    if (fd < 0) return -1;
    flock(fd, lock);
    memset(l, 0, sizeof *l);
    l->id = id;
    struct stat st;
    if (fstat(fd, &st) == 0 && st.st_nlink == 0 && !create) { close(fd); return -1; }   /* removed meanwhile */
    off_t size = lseek(fd, 0, SEEK_END);
    lseek(fd, 0, SEEK_SET);
    if (size <= 0) {
        if (!create) { close(fd); return -1; }
        return fd;
    }
    char *buf = malloc(size + 1);
    ssize_t got = 0;
    while (got < size) {
        ssize_t r = read(fd, buf + got, size - got);
        if (r <= 0) break;
        got += r;
    }
    buf[got] = 0;
    char *save = NULL;
    for (char *line = strtok_r(buf, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        unsigned long long a = 0;
        char k[20000], v[20000];
        int n = 0;
        if (sscanf(line, "owner %llu", &a) == 1) l->owner = a;
        else if (sscanf(line, "type %d", &n) == 1) l->type = n;
        else if (sscanf(line, "max %d", &n) == 1) l->max = n;
        else if (sscanf(line, "joinable %d", &n) == 1) l->joinable = n;
        else if (sscanf(line, "member %llu", &a) == 1) { if (l->nmem < MAXMEM) l->mem[l->nmem++] = a; }
        else if (sscanf(line, "data %19999s %19999s", k, v) == 2) {
            if (l->nkv == l->ckv) { l->ckv = l->ckv ? l->ckv * 2 : 16; l->kv = realloc(l->kv, l->ckv * sizeof(kv_t)); }
            l->kv[l->nkv].k = unhex(k);
            l->kv[l->nkv].v = unhex(v);
            l->nkv++;
        }
        else if (sscanf(line, "mdata %llu %19999s %19999s", &a, k, v) == 3) {
            if (l->nmkv == l->cmkv) { l->cmkv = l->cmkv ? l->cmkv * 2 : 16; l->mkv = realloc(l->mkv, l->cmkv * sizeof(mkv_t)); }
            l->mkv[l->nmkv].user = a;
            l->mkv[l->nmkv].k = unhex(k);
            l->mkv[l->nmkv].v = unhex(v);
            l->nmkv++;
        }
    }
    free(buf);
    return fd;
}

static void lobby_save(int fd, const lobby_t *l)
{
    size_t cap = 4096, len = 0;
    char *out = malloc(cap);
#define EMIT(...) do { \
        int need = snprintf(NULL, 0, __VA_ARGS__); \
        while (len + need + 1 > cap) { cap *= 2; out = realloc(out, cap); } \
        len += sprintf(out + len, __VA_ARGS__); } while (0)
    EMIT("owner %llu\ntype %d\nmax %d\njoinable %d\n", (unsigned long long)l->owner, l->type, l->max, l->joinable);
    for (int i = 0; i < l->nmem; i++) EMIT("member %llu\n", (unsigned long long)l->mem[i]);
    for (int i = 0; i < l->nkv; i++) {
        char *k = hex_of(l->kv[i].k), *v = hex_of(l->kv[i].v);
        EMIT("data %s %s\n", k, v);
        free(k); free(v);
    }
    for (int i = 0; i < l->nmkv; i++) {
        char *k = hex_of(l->mkv[i].k), *v = hex_of(l->mkv[i].v);
        EMIT("mdata %llu %s %s\n", (unsigned long long)l->mkv[i].user, k, v);
        free(k); free(v);
    }
#undef EMIT
    if (ftruncate(fd, 0) == 0) {
        lseek(fd, 0, SEEK_SET);
        size_t done = 0;
        while (done < len) {
            ssize_t w = write(fd, out + done, len - done);
            if (w <= 0) break;
            done += w;
        }
    }
    free(out);
}

static void lobby_close(int fd, lobby_t *l)
{
    if (fd >= 0) { flock(fd, LOCK_UN); close(fd); }
    lobby_free(l);
}

static int lobby_has(const lobby_t *l, u64 user)
{
    for (int i = 0; i < l->nmem; i++) if (l->mem[i] == user) return 1;
    return 0;
}

static void lobby_remove(lobby_t *l, u64 user)
{
    int j = 0;
    for (int i = 0; i < l->nmem; i++) if (l->mem[i] != user) l->mem[j++] = l->mem[i];
    l->nmem = j;
    j = 0;
    for (int i = 0; i < l->nmkv; i++) {
        if (l->mkv[i].user == user) { free(l->mkv[i].k); free(l->mkv[i].v); }
        else l->mkv[j++] = l->mkv[i];
    }
    l->nmkv = j;
    /* The owner's place passes to the longest-standing member left. */
    if (l->owner == user) l->owner = l->nmem > 0 ? l->mem[0] : 0;
}

static const char *lobby_get(const lobby_t *l, const char *key)
{
    for (int i = 0; i < l->nkv; i++) if (strcmp(l->kv[i].k, key) == 0) return l->kv[i].v;
    return "";
}

static void lobby_set(lobby_t *l, const char *key, const char *value)
{
    for (int i = 0; i < l->nkv; i++)
        if (strcmp(l->kv[i].k, key) == 0) { free(l->kv[i].v); l->kv[i].v = strdup(value); return; }
    if (l->nkv == l->ckv) { l->ckv = l->ckv ? l->ckv * 2 : 16; l->kv = realloc(l->kv, l->ckv * sizeof(kv_t)); }
    l->kv[l->nkv].k = strdup(key);
    l->kv[l->nkv].v = strdup(value);
    l->nkv++;
}

static const char *lobby_mget(const lobby_t *l, u64 user, const char *key)
{
    for (int i = 0; i < l->nmkv; i++)
        if (l->mkv[i].user == user && strcmp(l->mkv[i].k, key) == 0) return l->mkv[i].v;
    return "";
}

static void lobby_mset(lobby_t *l, u64 user, const char *key, const char *value)
{
    for (int i = 0; i < l->nmkv; i++)
        if (l->mkv[i].user == user && strcmp(l->mkv[i].k, key) == 0) { free(l->mkv[i].v); l->mkv[i].v = strdup(value); return; }
    if (l->nmkv == l->cmkv) { l->cmkv = l->cmkv ? l->cmkv * 2 : 16; l->mkv = realloc(l->mkv, l->cmkv * sizeof(mkv_t)); }
    l->mkv[l->nmkv].user = user;
    l->mkv[l->nmkv].k = strdup(key);
    l->mkv[l->nmkv].v = strdup(value);
    l->nmkv++;
}

/* The lobbies this user is in, for the liveness check and for leaving at exit. */
static u64 g_my_lobbies[32];
static int g_n_my_lobbies;

static void mine_add(u64 id)
{
    for (int i = 0; i < g_n_my_lobbies; i++) if (g_my_lobbies[i] == id) return;
    if (g_n_my_lobbies < 32) g_my_lobbies[g_n_my_lobbies++] = id;
}

static void mine_remove(u64 id)
{
    int j = 0;
    for (int i = 0; i < g_n_my_lobbies; i++) if (g_my_lobbies[i] != id) g_my_lobbies[j++] = g_my_lobbies[i];
    g_n_my_lobbies = j;
}

/* ------------------------------------------------------------------ datagrams */

enum { PktMessage = 1, PktChatUpdate = 2, PktDataUpdate = 3 };
#define MAGIC 0x42545353u /* "SSTB" */
typedef struct { u32 magic; uint8_t kind, pad[3]; u64 from; int32_t channel, flags; } pkt_hdr;
_Static_assert(sizeof(pkt_hdr) == 24, "header");
#define MAX_PAYLOAD (65507 - (int)sizeof(pkt_hdr))

static int send_pkt(u64 to, int kind, int channel, int flags, const void *data, int size)
{
    int port = 0;
    if (!user_read(to, NULL, &port, NULL, 0) || port <= 0) return 0;
    unsigned char buf[65536];
    pkt_hdr h = { MAGIC, (uint8_t)kind, {0}, g_me, channel, flags };
    memcpy(buf, &h, sizeof h);
    if (size > 0) memcpy(buf + sizeof h, data, size);
    struct sockaddr_in a = {0};
    a.sin_family = AF_INET;
    a.sin_port = htons((uint16_t)port);
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    return sendto(g_sock, buf, sizeof h + size, 0, (struct sockaddr *)&a, sizeof a) >= 0;
}

static void handle_pkt(const pkt_hdr *h, const unsigned char *payload, int size);

/* A lobby change goes to every member; this user's own notice is posted here directly. */
static void notify_members(const lobby_t *l, int kind, const unsigned char *payload, int size, int include_me)
{
    for (int i = 0; i < l->nmem; i++) {
        if (l->mem[i] == g_me) {
            if (include_me) {
                pkt_hdr h = { MAGIC, (uint8_t)kind, {0}, g_me, 0, 0 };
                handle_pkt(&h, payload, size);
            }
        }
        else send_pkt(l->mem[i], kind, 0, 0, payload, size);
    }
}

static void notify_chat(const lobby_t *l, u64 changed, u64 making, u32 state, int include_me)
{
    unsigned char p[28];
    put_u64(p, l->id);
    put_u64(p + 8, changed);
    put_u64(p + 16, making);
    put_u32(p + 24, state);
    notify_members(l, PktChatUpdate, p, sizeof p, include_me);
}

static void notify_data(const lobby_t *l, u64 member)
{
    unsigned char p[16];
    put_u64(p, l->id);
    put_u64(p + 8, member);
    notify_members(l, PktDataUpdate, p, sizeof p, 1);
}

/* ------------------------------------------------------------------ P2P sessions and messages */

typedef struct qmsg { struct qmsg *next; u64 from; int channel, flags, size; unsigned char data[]; } qmsg_t;
static qmsg_t *in_head, *in_tail;       /* received, readable */
static qmsg_t *held_head, *held_tail;   /* from peers whose session is not open yet */

typedef struct sess { struct sess *next; u64 peer; int accepted, initiated, requested, failed; } sess_t;
static sess_t *sessions;

static sess_t *sess_find(u64 peer, int create)
{
    for (sess_t *s = sessions; s; s = s->next) if (s->peer == peer) return s;
    if (!create) return NULL;
    sess_t *s = calloc(1, sizeof *s);
    s->peer = peer;
    s->next = sessions;
    sessions = s;
    return s;
}

static void sess_drop(u64 peer)
{
    for (sess_t **p = &sessions; *p; p = &(*p)->next)
        if ((*p)->peer == peer) { sess_t *s = *p; *p = s->next; free(s); return; }
}

static void q_append(qmsg_t **head, qmsg_t **tail, qmsg_t *m)
{
    m->next = NULL;
    if (*tail) (*tail)->next = m; else *head = m;
    *tail = m;
}

/* Moves (or, with drop, frees) the held messages of one peer, keeping their order. */
static void release_held(u64 peer, int drop)
{
    qmsg_t *keep_head = NULL, *keep_tail = NULL;
    qmsg_t *m = held_head;
    while (m) {
        qmsg_t *next = m->next;
        if (m->from == peer) {
            if (drop) free(m); else q_append(&in_head, &in_tail, m);
        }
        else q_append(&keep_head, &keep_tail, m);
        m = next;
    }
    held_head = keep_head;
    held_tail = keep_tail;
}

static void make_identity(unsigned char *id, u64 steamid)
{
    memset(id, 0, IdentitySize);
    put_u32(id, IdentityTypeSteamId);
    put_u32(id + 4, 8);
    put_u64(id + 8, steamid);
}

static u64 identity_steamid(const unsigned char *id)
{
    if (!id || (int)get_u32(id) != IdentityTypeSteamId) return 0;
    return get_u64(id + 8);
}

static void handle_pkt(const pkt_hdr *h, const unsigned char *payload, int size)
{
    if (h->kind == PktMessage) {
        qmsg_t *m = malloc(sizeof *m + (size > 0 ? size : 0));
        m->from = h->from;
        m->channel = h->channel;
        m->flags = h->flags;
        m->size = size;
        if (size > 0) memcpy(m->data, payload, size);
        sess_t *s = sess_find(h->from, 1);
        if (s->accepted || s->initiated) { q_append(&in_head, &in_tail, m); return; }
        q_append(&held_head, &held_tail, m);
        if (!s->requested) {
            s->requested = 1;
            unsigned char id[IdentitySize];
            make_identity(id, h->from);
            post_callback(CB_SessionRequest, id, IdentitySize);
        }
    }
    else if (h->kind == PktChatUpdate && size >= 28) {
        /* LobbyChatUpdate_t: lobby, user changed, user making the change, state change flags. */
        unsigned char cb[32] = {0};
        memcpy(cb, payload, 28);
        post_callback(CB_LobbyChatUpdate, cb, sizeof cb);
    }
    else if (h->kind == PktDataUpdate && size >= 16) {
        /* LobbyDataUpdate_t: lobby, member (the lobby itself for lobby data), success. */
        unsigned char cb[24] = {0};
        memcpy(cb, payload, 16);
        cb[16] = 1;
        post_callback(CB_LobbyDataUpdate, cb, sizeof cb);
    }
}

static void poll_socket(void)
{
    unsigned char buf[65536];
    for (;;) {
        ssize_t n = recv(g_sock, buf, sizeof buf, MSG_DONTWAIT);
        if (n < 0) break;
        if (n < (ssize_t)sizeof(pkt_hdr)) continue;
        pkt_hdr h;
        memcpy(&h, buf, sizeof h);
        if (h.magic != MAGIC) continue;
        handle_pkt(&h, buf + sizeof h, (int)(n - sizeof h));
    }
}

/* Members whose process is gone are taken out of this user's lobbies, as Steam does with a
   dropped connection; the remaining members hear of it as a disconnect. */
static void check_alive(void)
{
    time_t now = time(NULL);
    if (now < g_next_alive_check) return;
    g_next_alive_check = now + 1;
    for (int i = 0; i < g_n_my_lobbies; i++) {
        lobby_t l;
        int fd = lobby_open(g_my_lobbies[i], LOCK_EX, &l, 0);
        if (fd < 0) continue;
        u64 gone[MAXMEM];
        int ngone = 0;
        for (int m = 0; m < l.nmem; m++)
            if (l.mem[m] != g_me && !user_alive(l.mem[m])) gone[ngone++] = l.mem[m];
        for (int g = 0; g < ngone; g++) lobby_remove(&l, gone[g]);
        if (ngone > 0) lobby_save(fd, &l);
        for (int g = 0; g < ngone; g++) notify_chat(&l, gone[g], gone[g], ChatDisconnected, 1);
        lobby_close(fd, &l);
    }
}

/* ------------------------------------------------------------------ start and end */

static void read_command_line(char *user, size_t user_n, char *name, size_t name_n, char *overlay, size_t overlay_n)
{
    FILE *f = fopen("/proc/self/cmdline", "r");
    if (!f) return;
    char buf[65536];
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    const char *prev = NULL;
    for (size_t i = 0; i < n; i += strlen(buf + i) + 1) {
        const char *arg = buf + i;
        if (prev && strcmp(prev, "+steamstub_user") == 0) snprintf(user, user_n, "%s", arg);
        if (prev && strcmp(prev, "+steamstub_name") == 0) snprintf(name, name_n, "%s", arg);
        if (prev && strcmp(prev, "+steamstub_overlay") == 0) snprintf(overlay, overlay_n, "%s", arg);
        prev = arg;
    }
}

static void leave_all(void);

__attribute__((destructor)) static void at_exit(void)
{
    /* Skipped when another thread still holds the lock, rather than hang the exit. */
    if (!g_inited || pthread_mutex_trylock(&g_lock) != 0) return;
    leave_all();
    /* The entry stays, so others still know the name, but with no port: nothing reaches this
       user any more. Only this process's own entry is changed, not a later process's. */
    char path[700];
    user_path(path, sizeof path, g_me);
    int pid = 0;
    if (user_read(g_me, &pid, NULL, NULL, 0) && pid == getpid()) {
        FILE *f = fopen(path, "w");
        if (f) { fprintf(f, "%d 0\n%s\n", (int)getpid(), g_name); fclose(f); }
    }
    UNLOCK();
}

static void ensure_init(void)
{
    if (g_inited) return;
    g_inited = 1;
    const char *dir = getenv("STEAMSTUB_DIR");
    snprintf(g_dir, sizeof g_dir, "%s", dir && *dir ? dir : "/tmp/steam_api_stub");
    char path[700];
    mkdirs(g_dir);
    snprintf(path, sizeof path, "%s/users", g_dir);
    mkdir(path, 0777);
    snprintf(path, sizeof path, "%s/lobbies", g_dir);
    mkdir(path, 0777);

    char user[64] = "", name[128] = "", overlay[8] = "";
    const char *e = getenv("STEAMSTUB_USER");
    if (e && *e) snprintf(user, sizeof user, "%s", e);
    e = getenv("STEAMSTUB_NAME");
    if (e && *e) snprintf(name, sizeof name, "%s", e);
    e = getenv("STEAMSTUB_OVERLAY");
    if (e && *e) snprintf(overlay, sizeof overlay, "%s", e);
    read_command_line(user, sizeof user, name, sizeof name, overlay, sizeof overlay);
    g_overlay = strcmp(overlay, "0") != 0;
    g_me = user[0] ? strtoull(user, NULL, 10) : 0;
    /* Without a given id, the individual-account base plus the process id. */
    if (g_me == 0) g_me = 76561197960265728ull + (u64)getpid();
    if (name[0]) snprintf(g_name, sizeof g_name, "%s", name);
    else snprintf(g_name, sizeof g_name, "User %llu", (unsigned long long)(g_me & 0xFFFFFFFFu));
    g_next_call = ((u64)(getpid() & 0xFFFF) << 32) | 1;

    g_sock = socket(AF_INET, SOCK_DGRAM, 0);
    int rcv = 4 << 20;
    setsockopt(g_sock, SOL_SOCKET, SO_RCVBUF, &rcv, sizeof rcv);
    struct sockaddr_in a = {0};
    a.sin_family = AF_INET;
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    bind(g_sock, (struct sockaddr *)&a, sizeof a);
    socklen_t al = sizeof a;
    getsockname(g_sock, (struct sockaddr *)&a, &al);
    g_port = ntohs(a.sin_port);
    fcntl(g_sock, F_SETFD, FD_CLOEXEC);

    user_path(path, sizeof path, g_me);
    char tmp[720];
    snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (f) {
        fprintf(f, "%d %d\n%s\n", (int)getpid(), g_port, g_name);
        fclose(f);
        rename(tmp, path);
    }
}

#define ENTER() LOCK(); ensure_init()

/* ------------------------------------------------------------------ SteamAPI, manual dispatch */

EXPORT int SteamAPI_GetHSteamPipe(void) { ENTER(); UNLOCK(); return 1; }

EXPORT void SteamAPI_ManualDispatch_RunFrame(int pipe)
{
    (void)pipe;
    ENTER();
    poll_socket();
    check_alive();
    UNLOCK();
}

EXPORT uint8_t SteamAPI_ManualDispatch_GetNextCallback(int pipe, CallbackMsg_t *msg)
{
    (void)pipe;
    ENTER();
    int have = cb_head != NULL;
    if (have && msg) {
        msg->m_hSteamUser = 1;
        msg->m_iCallback = cb_head->id;
        msg->m_pubParam = cb_head->data;
        msg->m_cubParam = cb_head->size;
    }
    UNLOCK();
    return (uint8_t)have;
}

EXPORT void SteamAPI_ManualDispatch_FreeLastCallback(int pipe)
{
    (void)pipe;
    ENTER();
    cb_t *c = cb_head;
    if (c) {
        cb_head = c->next;
        if (!cb_head) cb_tail = NULL;
        free(c->data);
        free(c);
    }
    UNLOCK();
}

EXPORT uint8_t SteamAPI_ManualDispatch_GetAPICallResult(int pipe, u64 call, void *buffer, int size, int expected, uint8_t *failed)
{
    (void)pipe;
    ENTER();
    uint8_t ok = 0;
    if (failed) *failed = 1;
    for (cr_t **p = &cr_head; *p; p = &(*p)->next) {
        cr_t *r = *p;
        if (r->call != call) continue;
        if (r->id == expected && r->size == size) {
            if (buffer) memcpy(buffer, r->data, size);
            if (failed) *failed = (uint8_t)r->failed;
            *p = r->next;
            free(r->data);
            free(r);
            ok = 1;
        }
        break;
    }
    UNLOCK();
    return ok;
}

/* ------------------------------------------------------------------ interface accessors */

EXPORT void *SteamAPI_SteamUser_v021(void) { ENTER(); UNLOCK(); return &i_user; }
EXPORT void *SteamAPI_SteamFriends_v017(void) { ENTER(); UNLOCK(); return &i_friends; }
EXPORT void *SteamAPI_SteamUtils_v010(void) { ENTER(); UNLOCK(); return &i_utils; }
EXPORT void *SteamAPI_SteamMatchmaking_v009(void) { ENTER(); UNLOCK(); return &i_matchmaking; }
EXPORT void *SteamAPI_SteamNetworkingUtils_SteamAPI_v004(void) { ENTER(); UNLOCK(); return &i_netutils; }
EXPORT void *SteamAPI_SteamNetworkingMessages_SteamAPI_v002(void) { ENTER(); UNLOCK(); return &i_netmsgs; }
EXPORT void *SteamAPI_SteamNetworkingSockets_SteamAPI_v012(void) { ENTER(); UNLOCK(); return &i_sockets; }

/* ------------------------------------------------------------------ ISteamUser, ISteamFriends, ISteamUtils */

EXPORT u64 SteamAPI_ISteamUser_GetSteamID(void *self) { (void)self; ENTER(); u64 id = g_me; UNLOCK(); return id; }

EXPORT const char *SteamAPI_ISteamFriends_GetPersonaName(void *self)
{
    (void)self;
    ENTER();
    const char *r = keep(g_name);
    UNLOCK();
    return r;
}

EXPORT const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *self, u64 id)
{
    (void)self;
    ENTER();
    char name[128];
    const char *r;
    if (id == g_me) r = keep(g_name);
    else if (user_read(id, NULL, NULL, name, sizeof name)) r = keep(name);
    else r = keep("[unknown]");   /* what Steam answers for a user it doesn't know */
    UNLOCK();
    return r;
}

EXPORT void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(void *self, u64 lobby)
{
    (void)self;
    ENTER();
    char path[600];
    snprintf(path, sizeof path, "%s/overlay.log", g_dir);
    FILE *f = fopen(path, "a");
    if (f) {
        fprintf(f, "%llu ActivateGameOverlayInviteDialog %llu\n", (unsigned long long)g_me, (unsigned long long)lobby);
        fclose(f);
    }
    UNLOCK();
}

EXPORT uint8_t SteamAPI_ISteamFriends_SetRichPresence(void *self, const char *key, const char *value)
{
    (void)self;
    (void)value;
    if (!key) return 0;
    ENTER();
    UNLOCK();
    return 1;
}

EXPORT void SteamAPI_ISteamFriends_ClearRichPresence(void *self)
{
    (void)self;
    ENTER();
    UNLOCK();
}

/* The overlay is there, as a recorder. */
EXPORT uint8_t SteamAPI_ISteamUtils_IsOverlayEnabled(void *self) { (void)self; ENTER(); UNLOCK(); return (uint8_t)g_overlay; }

/* ------------------------------------------------------------------ ISteamMatchmaking */

static void post_enter(u64 call, u64 lobby, u32 response)
{
    /* LobbyEnter_t: lobby, chat permissions, locked, response. */
    unsigned char e[24] = {0};
    put_u64(e, lobby);
    put_u32(e + 16, response);
    if (call) post_call_result(call, CB_LobbyEnter, e, sizeof e, 0);
    post_callback(CB_LobbyEnter, e, sizeof e);
}

static u64 next_lobby_id(void)
{
    char path[600];
    snprintf(path, sizeof path, "%s/next_lobby", g_dir);
    int fd = open(path, O_RDWR | O_CREAT, 0666);
    if (fd < 0) return 0;
    flock(fd, LOCK_EX);
    char buf[32] = {0};
    ssize_t n = read(fd, buf, sizeof buf - 1);
    unsigned long long next = n > 0 ? strtoull(buf, NULL, 10) : 0;
    if (next == 0) next = 1;
    int len = snprintf(buf, sizeof buf, "%llu\n", next + 1);
    if (ftruncate(fd, 0) == 0) { lseek(fd, 0, SEEK_SET); if (write(fd, buf, len) < 0) { } }
    flock(fd, LOCK_UN);
    close(fd);
    /* A chat-room id of the public universe, as Steam gives lobbies. */
    return 0x0186000000000000ull | (next & 0xFFFFFFFFull);
}

EXPORT u64 SteamAPI_ISteamMatchmaking_CreateLobby(void *self, int type, int maxMembers)
{
    (void)self;
    ENTER();
    u64 call = new_call();
    u64 id = next_lobby_id();
    lobby_t l;
    int fd = id ? lobby_open(id, LOCK_EX, &l, 1) : -1;
    unsigned char created[16] = {0};
    if (fd < 0) {
        put_u32(created, 2);   /* k_EResultFail */
        post_call_result(call, CB_LobbyCreated, created, sizeof created, 0);
        UNLOCK();
        return call;
    }
    l.owner = g_me;
    l.type = type;
    l.max = maxMembers > 0 ? maxMembers : 1;
    l.joinable = 1;
    l.nmem = 1;
    l.mem[0] = g_me;
    lobby_save(fd, &l);
    lobby_close(fd, &l);
    mine_add(id);
    /* LobbyCreated_t: result, lobby. The creator enters its lobby too. */
    put_u32(created, EResultOK);
    put_u64(created + 8, id);
    post_call_result(call, CB_LobbyCreated, created, sizeof created, 0);
    post_enter(0, id, EnterSuccess);
    UNLOCK();
    return call;
}

EXPORT u64 SteamAPI_ISteamMatchmaking_JoinLobby(void *self, u64 lobby)
{
    (void)self;
    ENTER();
    u64 call = new_call();
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_EX, &l, 0);
    u32 response;
    if (fd < 0 || l.nmem == 0) response = EnterDoesntExist;
    else if (lobby_has(&l, g_me)) response = EnterSuccess;
    else if (!l.joinable) response = EnterNotAllowed;
    else if (l.nmem >= l.max || l.nmem >= MAXMEM) response = EnterFull;
    else {
        l.mem[l.nmem++] = g_me;
        lobby_save(fd, &l);
        notify_chat(&l, g_me, g_me, ChatEntered, 0);
        response = EnterSuccess;
    }
    if (fd >= 0) lobby_close(fd, &l);
    if (response == EnterSuccess) mine_add(lobby);
    post_enter(call, lobby, response);
    UNLOCK();
    return call;
}

static void leave(u64 lobby)
{
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_EX, &l, 0);
    mine_remove(lobby);
    if (fd < 0) return;
    if (lobby_has(&l, g_me)) {
        lobby_remove(&l, g_me);
        if (l.nmem == 0) {
            char path[700];
            lobby_path(path, sizeof path, lobby);
            unlink(path);
        }
        else {
            lobby_save(fd, &l);
            notify_chat(&l, g_me, g_me, ChatLeft, 0);
        }
    }
    lobby_close(fd, &l);
}

static void leave_all(void)
{
    while (g_n_my_lobbies > 0) leave(g_my_lobbies[0]);
}

EXPORT void SteamAPI_ISteamMatchmaking_LeaveLobby(void *self, u64 lobby)
{
    (void)self;
    ENTER();
    leave(lobby);
    UNLOCK();
}

EXPORT uint8_t SteamAPI_ISteamMatchmaking_SetLobbyData(void *self, u64 lobby, const char *key, const char *value)
{
    (void)self;
    if (!key) return 0;
    ENTER();
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_EX, &l, 0);
    uint8_t ok = 0;
    /* Only the owner writes the lobby's data. */
    if (fd >= 0 && l.owner == g_me) {
        lobby_set(&l, key, value ? value : "");
        lobby_save(fd, &l);
        notify_data(&l, lobby);
        ok = 1;
    }
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
    return ok;
}

EXPORT const char *SteamAPI_ISteamMatchmaking_GetLobbyData(void *self, u64 lobby, const char *key)
{
    (void)self;
    ENTER();
    lobby_t l;
    int fd = key ? lobby_open(lobby, LOCK_SH, &l, 0) : -1;
    const char *r = keep(fd >= 0 ? lobby_get(&l, key) : "");
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
    return r;
}

EXPORT void SteamAPI_ISteamMatchmaking_SetLobbyMemberData(void *self, u64 lobby, const char *key, const char *value)
{
    (void)self;
    if (!key) return;
    ENTER();
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_EX, &l, 0);
    /* A member writes only its own data. */
    if (fd >= 0 && lobby_has(&l, g_me)) {
        lobby_mset(&l, g_me, key, value ? value : "");
        lobby_save(fd, &l);
        notify_data(&l, g_me);
    }
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
}

EXPORT const char *SteamAPI_ISteamMatchmaking_GetLobbyMemberData(void *self, u64 lobby, u64 user, const char *key)
{
    (void)self;
    ENTER();
    lobby_t l;
    int fd = key ? lobby_open(lobby, LOCK_SH, &l, 0) : -1;
    const char *r = keep(fd >= 0 ? lobby_mget(&l, user, key) : "");
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
    return r;
}

/* Owner and members are known only to members, as in Steam. */
EXPORT u64 SteamAPI_ISteamMatchmaking_GetLobbyOwner(void *self, u64 lobby)
{
    (void)self;
    ENTER();
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_SH, &l, 0);
    u64 owner = fd >= 0 && lobby_has(&l, g_me) ? l.owner : 0;
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
    return owner;
}

EXPORT int SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(void *self, u64 lobby)
{
    (void)self;
    ENTER();
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_SH, &l, 0);
    int n = fd >= 0 && lobby_has(&l, g_me) ? l.nmem : 0;
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
    return n;
}

EXPORT u64 SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(void *self, u64 lobby, int index)
{
    (void)self;
    ENTER();
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_SH, &l, 0);
    u64 id = fd >= 0 && lobby_has(&l, g_me) && index >= 0 && index < l.nmem ? l.mem[index] : 0;
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
    return id;
}

EXPORT uint8_t SteamAPI_ISteamMatchmaking_SetLobbyJoinable(void *self, u64 lobby, uint8_t joinable)
{
    (void)self;
    ENTER();
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_EX, &l, 0);
    uint8_t ok = 0;
    if (fd >= 0 && l.owner == g_me) {
        l.joinable = joinable != 0;
        lobby_save(fd, &l);
        ok = 1;
    }
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
    return ok;
}

EXPORT uint8_t SteamAPI_ISteamMatchmaking_SetLobbyMemberLimit(void *self, u64 lobby, int max)
{
    (void)self;
    ENTER();
    lobby_t l;
    int fd = lobby_open(lobby, LOCK_EX, &l, 0);
    uint8_t ok = 0;
    if (fd >= 0 && l.owner == g_me && max > 0) {
        l.max = max;
        lobby_save(fd, &l);
        ok = 1;
    }
    if (fd >= 0) lobby_close(fd, &l);
    UNLOCK();
    return ok;
}

/* ------------------------------------------------------------------ ISteamNetworkingUtils */

EXPORT void SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(void *self) { (void)self; ENTER(); g_relay = 1; UNLOCK(); }

/* 100 (current) once relay access was asked for, 1 (never tried) before. */
EXPORT int SteamAPI_ISteamNetworkingUtils_GetRelayNetworkStatus(void *self, void *details)
{
    (void)self;
    (void)details;
    ENTER();
    int status = g_relay ? 100 : 1;
    UNLOCK();
    return status;
}

/* ------------------------------------------------------------------ SteamNetworkingIdentity */

EXPORT void SteamAPI_SteamNetworkingIdentity_Clear(void *identity) { if (identity) memset(identity, 0, IdentitySize); }

EXPORT void SteamAPI_SteamNetworkingIdentity_SetSteamID64(void *identity, u64 steamId)
{
    if (identity) make_identity(identity, steamId);
}

/* ------------------------------------------------------------------ ISteamNetworkingMessages */

static void msg_free(SteamNetworkingMessage_t *m) { free(m->m_pData); m->m_pData = NULL; }
static void msg_release(SteamNetworkingMessage_t *m)
{
    if (m->m_pfnFreeData) m->m_pfnFreeData(m);
    free(m);
}

static SteamNetworkingMessage_t *msg_make(u64 from, u32 conn, int channel, int flags, const void *data, int size)
{
    SteamNetworkingMessage_t *m = calloc(1, sizeof *m);
    m->m_pData = malloc(size > 0 ? size : 1);
    if (size > 0) memcpy(m->m_pData, data, size);
    m->m_cbSize = size;
    m->m_conn = conn;
    if (from) make_identity(m->m_identityPeer, from);
    m->m_usecTimeReceived = (int64_t)now_usec();
    m->m_nMessageNumber = g_next_msgnum++;
    m->m_pfnFreeData = msg_free;
    m->m_pfnRelease = msg_release;
    m->m_nChannel = channel;
    m->m_nFlags = flags;
    return m;
}

EXPORT void SteamAPI_SteamNetworkingMessage_t_Release(SteamNetworkingMessage_t *m)
{
    if (m && m->m_pfnRelease) m->m_pfnRelease(m);
}

EXPORT int SteamAPI_ISteamNetworkingMessages_SendMessageToUser(void *self, const void *identity, const void *data, u32 size, int flags, int channel)
{
    (void)self;
    u64 to = identity_steamid(identity);
    if (to == 0 || (size > 0 && !data)) return EResultInvalidParam;
    if ((int)size > MAX_PAYLOAD) return EResultLimitExceeded;
    ENTER();
    int r = EResultOK;
    /* Sending opens the session from this side, which also lets the peer's messages in. */
    sess_t *s = sess_find(to, 1);
    s->initiated = 1;
    release_held(to, 0);
    if (to == g_me) {
        pkt_hdr h = { MAGIC, PktMessage, {0}, g_me, channel, flags };
        handle_pkt(&h, data, (int)size);
    }
    else if (!send_pkt(to, PktMessage, channel, flags, data, (int)size)) {
        r = EResultNoConnection;
        if (!s->failed) {
            s->failed = 1;
            /* SteamNetworkingMessagesSessionFailed_t: the connection info, the peer's identity first. */
            unsigned char info[ConnInfoSize] = {0};
            make_identity(info, to);
            put_u32(info + ConnInfoState, ConnProblemDetectedLocally);
            post_callback(CB_SessionFailed, info, sizeof info);
        }
    }
    else s->failed = 0;
    UNLOCK();
    return r;
}

EXPORT int SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(void *self, int channel, SteamNetworkingMessage_t **out, int max)
{
    (void)self;
    if (!out || max <= 0) return 0;
    ENTER();
    poll_socket();
    int n = 0;
    qmsg_t *keep_head = NULL, *keep_tail = NULL;
    qmsg_t *m = in_head;
    while (m) {
        qmsg_t *next = m->next;
        if (m->channel == channel && n < max) {
            out[n++] = msg_make(m->from, 0, m->channel, m->flags, m->data, m->size);
            free(m);
        }
        else q_append(&keep_head, &keep_tail, m);
        m = next;
    }
    in_head = keep_head;
    in_tail = keep_tail;
    UNLOCK();
    return n;
}

EXPORT uint8_t SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(void *self, const void *identity)
{
    (void)self;
    u64 peer = identity_steamid(identity);
    ENTER();
    sess_t *s = peer ? sess_find(peer, 0) : NULL;
    /* Only a session the peer asked for can be accepted. */
    uint8_t ok = s && s->requested;
    if (ok) {
        s->accepted = 1;
        release_held(peer, 0);
    }
    UNLOCK();
    return ok;
}

EXPORT uint8_t SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(void *self, const void *identity)
{
    (void)self;
    u64 peer = identity_steamid(identity);
    ENTER();
    uint8_t ok = peer && sess_find(peer, 0) != NULL;
    /* Whatever the peer sends later asks for a new session. */
    release_held(peer, 1);
    sess_drop(peer);
    UNLOCK();
    return ok;
}

EXPORT int SteamAPI_ISteamNetworkingMessages_GetSessionConnectionInfo(void *self, const void *identity, void *info, void *quickStatus)
{
    (void)self;
    (void)info;
    (void)quickStatus;
    u64 peer = identity_steamid(identity);
    ENTER();
    sess_t *s = peer ? sess_find(peer, 0) : NULL;
    int state = ConnNone;
    if (s) {
        if (s->failed) state = ConnProblemDetectedLocally;
        else if (s->accepted || s->initiated) state = user_alive(peer) ? ConnConnected : ConnProblemDetectedLocally;
        else state = ConnConnecting;
    }
    UNLOCK();
    return state;
}

/* ------------------------------------------------------------------ ISteamNetworkingSockets: socket pairs */

typedef struct conn { struct conn *next; u32 id, peer; int open; u64 identity; qmsg_t *head, *tail; } conn_t;
static conn_t *g_conns;
static u32 g_next_conn = 1;

static conn_t *conn_find(u32 id)
{
    for (conn_t *c = g_conns; c; c = c->next) if (c->id == id) return c;
    return NULL;
}

EXPORT uint8_t SteamAPI_ISteamNetworkingSockets_CreateSocketPair(void *self, u32 *conn1, u32 *conn2, uint8_t useNetworkLoopback, const void *identity1, const void *identity2)
{
    (void)self;
    (void)useNetworkLoopback;
    if (!conn1 || !conn2) return 0;
    ENTER();
    conn_t *a = calloc(1, sizeof *a), *b = calloc(1, sizeof *b);
    a->id = g_next_conn++;
    b->id = g_next_conn++;
    a->peer = b->id;
    b->peer = a->id;
    a->open = b->open = 1;
    /* Each end's remote identity is the other end's. */
    a->identity = identity2 ? identity_steamid(identity2) : g_me;
    b->identity = identity1 ? identity_steamid(identity1) : g_me;
    a->next = b;
    b->next = g_conns;
    g_conns = a;
    *conn1 = a->id;
    *conn2 = b->id;
    UNLOCK();
    return 1;
}

EXPORT int SteamAPI_ISteamNetworkingSockets_SendMessageToConnection(void *self, u32 conn, const void *data, u32 size, int flags, int64_t *messageNumber)
{
    (void)self;
    ENTER();
    conn_t *c = conn_find(conn);
    conn_t *p = c ? conn_find(c->peer) : NULL;
    int r;
    if (!c || !c->open || !p || !p->open) r = EResultInvalidParam;
    else if (size > 0 && !data) r = EResultInvalidParam;
    else {
        qmsg_t *m = malloc(sizeof *m + size);
        m->from = c->identity;
        m->channel = 0;
        m->flags = flags;
        m->size = (int)size;
        if (size > 0) memcpy(m->data, data, size);
        q_append(&p->head, &p->tail, m);
        if (messageNumber) *messageNumber = g_next_msgnum;
        r = EResultOK;
    }
    UNLOCK();
    return r;
}

EXPORT int SteamAPI_ISteamNetworkingSockets_ReceiveMessagesOnConnection(void *self, u32 conn, SteamNetworkingMessage_t **out, int max)
{
    (void)self;
    ENTER();
    conn_t *c = conn_find(conn);
    int n = -1;
    if (c && out) {
        n = 0;
        while (c->head && n < max) {
            qmsg_t *m = c->head;
            c->head = m->next;
            if (!c->head) c->tail = NULL;
            out[n++] = msg_make(m->from, conn, 0, m->flags, m->data, m->size);
            free(m);
        }
    }
    UNLOCK();
    return n;
}

EXPORT uint8_t SteamAPI_ISteamNetworkingSockets_CloseConnection(void *self, u32 conn, int reason, const char *debug, uint8_t linger)
{
    (void)self;
    (void)reason;
    (void)debug;
    (void)linger;
    ENTER();
    conn_t *c = conn_find(conn);
    uint8_t ok = c && c->open;
    if (c) {
        c->open = 0;
        while (c->head) { qmsg_t *m = c->head; c->head = m->next; free(m); }
        c->tail = NULL;
    }
    UNLOCK();
    return ok;
}
