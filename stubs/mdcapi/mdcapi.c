/*
 * Stand-in for the native market-data library libMDCApi64.dll and the market-data server behind
 * it (neither can be had). Built by gcc as libMDCApi64.dll.so beside the assemblies, where Mono's
 * DllImport("libMDCApi64.dll") finds it. It exports the mdca_* functions that MdcCSApi.MdcSession
 * calls, with the struct layouts that MdcSession.cs marshals, and does the server's work on the
 * text file named by the environment variable MDC_DATA_FILE (format: stubs/mdcapi/sample.txt).
 * Each connection has a worker thread that answers requests and replays the live records; all
 * callbacks come from that thread, as the real library calls back from its own threads.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* ---- layouts shared with 001_MdcCSApi/src/MdcSession.cs ---- */
typedef struct { int32_t date, time; } mtime;   /* yyyymmdd, hhmmssfff */
typedef struct { mtime t; double bid[5], ask[5]; int64_t bidvol[5], askvol[5]; } mbook;
/* Deal_Extra: ask count, bid count, inner volume, outer volume; Depth_Extra: ask count, ask volume, bid count,
   bid volume; open: their values at the day's first record */
typedef struct { mtime t; int64_t v[4], open[4]; } mstat;
typedef struct {
    char exchange[16], commodity[32];
    int64_t exist[5], update[5];                    /* Basic, Deal, Depth, Deal_Extra, Depth_Extra column flags */
    int32_t ts_state, price_in_depth;
    double reference_price;
    mtime deal_time;
    double last, bid, ask, open, high, low, open_interest;
    int64_t volume, amount, total_volume, total_amount, bid_volume, ask_volume;
    mbook depth;
    mstat deal_extra, depth_extra;
} mquot;
typedef struct { mtime t; double price; int64_t volume, amount; int32_t price_in_depth; } mtick;
typedef struct {
    mtime t; double open, high, low, close;
    uint32_t up_ticks, unchanged_ticks, down_ticks;
    int64_t up_volume, unchanged_volume, down_volume, total_volume, total_amount;
    double open_interest;
} mcandle;
typedef struct { int32_t error_code, data_type, count; void *datas; char errmsg[128]; } mhistory;
typedef struct {
    uint32_t request_id; char exchange[16], commodity[32];
    int32_t data_type, dock_mode, realtime; mtime start, end; int32_t dock_value, condition;
} mrequest;
typedef struct { char abbr[16], currency[8]; double multiplier, min_movement, numerator; int32_t denominator; } mroot;
typedef struct { int32_t count; mroot *roots; } mcommodity;
typedef struct { char exchange[16], commodity[32], code[32]; } mcontinuous;
typedef struct { char title[256], text[4096]; int32_t flag; } mannounce;
typedef struct {
    void (*connection_state)(int, int, const char *);
    void (*quotation_change)(int, mquot *, int);
    void (*history_response)(int, mrequest *, mhistory *);
    void (*quotation_response)(int, uint32_t, void *);
    void (*commodity_response)(int, uint32_t, mcommodity *);
    void (*continuous_response)(int, uint32_t, mcontinuous *);
    void (*announce_login)(int, int, mannounce *, int, mannounce *);
    void (*announce_common)(int, int, mannounce *);
} mlistener;

/* enum values of 001_MdcCSApi/src/Enums.cs */
enum { OK = 0, FAIL = 1, INVALID_HANDLE = 2 };
enum { CS_CONNECTED = 2, CS_LOGINOK = 3, CS_LOGINFAIL = 4, CS_CONNECTERROR = 7 };
enum { QS_INIT = 1, QS_UPDATE = 2 };
enum { TS_NORMAL = 2 };
enum { DT_TICK = 1, DT_MIN = 2, DT_DAY = 3, DT_QUOT = 4, DT_DEPTH = 5 };
enum { RDT_TICK = 1, RDT_CANDLE = 2, RDT_DEPTH = 3 };
enum { PID_NODATA, PID_BID, PID_ASK, PID_BETWEEN, PID_ABOVEASK, PID_BELOWBID };
enum { B_STATE = 1, B_REF = 2 };
enum { D_TIME = 1, D_LAST = 2, D_BID = 4, D_ASK = 8, D_OPEN = 0x10, D_HIGH = 0x20, D_LOW = 0x40, D_VOL = 0x80,
       D_AMT = 0x100, D_TVOL = 0x200, D_TAMT = 0x400, D_BIDVOL = 0x800, D_ASKVOL = 0x1000, D_AVG = 0x2000, D_PID = 0x8000 };
enum { P_SYMBOL = 1, P_TIME = 2 };                  /* level n: bid bit 4 << 2n, ask bit 8 << 2n */
/* Deal_Extra/Depth_Extra columns: Symbol 1, DateTime 2, and what a change of each value flags: Deal_Extra's counts
   Price 0x10, inner/outer volume InnVolume 4/OutVolume 8 and Volume 0x20; Depth_Extra's counts Price 4, volumes Volume 8 */
static const int64_t x_cols[2][4] = { { 0x10, 0x10, 0x4 | 0x20, 0x8 | 0x20 }, { 4, 8, 4, 8 } };

/* ---- the server's data, read from MDC_DATA_FILE at each sign-in ---- */
enum { R_TICK, R_DEPTH, R_STATE, R_ANN, R_DEALX, R_DEPTHX };
typedef struct {
    int kind, live; char exch[16], comm[32]; mtime t;
    double price; int64_t vol, amt, x[4]; int state; mbook book; mannounce ann;
} rec;
typedef struct { char exch[16]; mroot r; } root_rec;
typedef struct { char exch[16], comm[32], code[32]; } cont_rec;
typedef struct {
    rec *recs; int nrecs; root_rec *roots; int nroots; cont_rec *conts; int nconts;
    mannounce *logins; int nlogins; long delay_ms;
} data;

typedef struct sub { char exch[16], comm[32], code[32]; int mask, next; mquot q; struct sub *link; } sub;   /* code: the contract followed */
enum { J_LOGIN, J_SUB, J_UNSUB, J_HIST, J_COMM, J_CONT };
typedef struct job { int kind, mask; uint32_t rid; mrequest req; char a[64], b[64], c[4096]; struct job *link; } job;
typedef struct {
    int handle, stop, logged, ann_next; mlistener *l;
    pthread_t th; pthread_mutex_t mu; pthread_cond_t cv;
    job *jobs; sub *subs; data d; char errmsg[256], code[32];
} conn;

#define MAXCONN 64
static conn *conns[MAXCONN];
static int next_handle = 1;
static pthread_mutex_t gmu = PTHREAD_MUTEX_INITIALIZER;

static void cpy(char *dst, const char *src, size_t n) { snprintf(dst, n, "%s", src ? src : ""); }
static int64_t key(mtime t) { return (int64_t)t.date * 1000000000LL + t.time; }

/* "yyyyMMddHHmmss" or "yyyyMMddHHmmssfff" */
static mtime parse_time(const char *s)
{
    mtime t = { 0, 0 };
    int hms = 0, ms = 0;
    sscanf(s, "%8d%6d%3d", &t.date, &hms, &ms);
    t.time = hms * 1000 + ms;
    return t;
}

static int split(char *line, char **f, int max)
{
    int n = 0;
    f[n++] = line;
    for (char *p = line; *p && n < max; p++)
        if (*p == '|') { *p = 0; f[n++] = p + 1; }
    return n;
}

static void *grow(void *arr, int n, size_t size) { return (n & (n - 1)) ? arr : realloc(arr, (n ? n * 2 : 1) * size); }

static void free_data(data *d)
{
    free(d->recs); free(d->roots); free(d->conts); free(d->logins);
    memset(d, 0, sizeof *d);
}

static int load_data(data *d, const char *path)
{
    FILE *fp = path ? fopen(path, "r") : NULL;
    if (!fp) return 0;
    char line[8192], *f[32];
    int live = 0;
    d->delay_ms = 200;
    while (fgets(line, sizeof line, fp)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0] || line[0] == '#') continue;
        int n = split(line, f, 32);
        if (!strcmp(f[0], "LIVE")) live = 1;
        else if (!strcmp(f[0], "DELAY") && n > 1) d->delay_ms = atol(f[1]);
        else if (!strcmp(f[0], "ROOT") && n > 7) {
            d->roots = grow(d->roots, d->nroots, sizeof(root_rec));
            root_rec *r = &d->roots[d->nroots++];
            memset(r, 0, sizeof *r);
            cpy(r->exch, f[1], 16); cpy(r->r.abbr, f[2], 16); cpy(r->r.currency, f[3], 8);
            r->r.multiplier = atof(f[4]); r->r.min_movement = atof(f[5]);
            r->r.numerator = atof(f[6]); r->r.denominator = atoi(f[7]);
        }
        else if (!strcmp(f[0], "CONT") && n > 3) {
            d->conts = grow(d->conts, d->nconts, sizeof(cont_rec));
            cont_rec *c = &d->conts[d->nconts++];
            cpy(c->exch, f[1], 16); cpy(c->comm, f[2], 32); cpy(c->code, f[3], 32);
        }
        else if (!strcmp(f[0], "AL") && n > 3) {
            d->logins = grow(d->logins, d->nlogins, sizeof(mannounce));
            mannounce *a = &d->logins[d->nlogins++];
            cpy(a->title, f[1], 256); cpy(a->text, f[2], 4096); a->flag = atoi(f[3]);
        }
        else if ((!strcmp(f[0], "T") && n > 5) || (!strcmp(f[0], "D") && n > 7) ||
                 (!strcmp(f[0], "S") && n > 4) || (!strcmp(f[0], "AC") && n > 3) ||
                 (!strcmp(f[0], "TX") && n > 7) || (!strcmp(f[0], "DX") && n > 7)) {
            d->recs = grow(d->recs, d->nrecs, sizeof(rec));
            rec *r = &d->recs[d->nrecs++];
            memset(r, 0, sizeof *r);
            r->live = live;
            if (f[0][0] == 'A') {
                r->kind = R_ANN;
                cpy(r->ann.title, f[1], 256); cpy(r->ann.text, f[2], 4096); r->ann.flag = atoi(f[3]);
                continue;
            }
            cpy(r->exch, f[1], 16); cpy(r->comm, f[2], 32); r->t = parse_time(f[3]);
            if (f[0][1] == 'X') {
                r->kind = f[0][0] == 'T' ? R_DEALX : R_DEPTHX;
                for (int i = 0; i < 4; i++) r->x[i] = atoll(f[4 + i]);
            } else if (f[0][0] == 'T') {
                r->kind = R_TICK; r->price = atof(f[4]); r->vol = atoll(f[5]);
                r->amt = n > 6 ? atoll(f[6]) : (int64_t)(r->price * r->vol + 0.5);
            } else if (f[0][0] == 'S') {
                r->kind = R_STATE; r->state = atoi(f[4]);
            } else {
                r->kind = R_DEPTH; r->book.t = r->t;
                for (int i = 0; i < 5 && 4 + i * 4 + 3 < n; i++) {
                    r->book.bid[i] = atof(f[4 + i * 4]); r->book.bidvol[i] = atoll(f[5 + i * 4]);
                    r->book.ask[i] = atof(f[6 + i * 4]); r->book.askvol[i] = atoll(f[7 + i * 4]);
                }
            }
        }
    }
    fclose(fp);
    return 1;
}

static int same(const rec *r, const char *exch, const char *comm) { return !strcmp(r->exch, exch) && !strcmp(r->comm, comm); }

/* The contract a continuous code stands for; an ordinary contract stands for itself; NULL for neither. */
static const char *find_code(data *d, const char *exch, const char *comm)
{
    for (int i = 0; i < d->nconts; i++)
        if (!strcmp(d->conts[i].exch, exch) && !strcmp(d->conts[i].comm, comm)) return d->conts[i].code;
    for (int i = 0; i < d->nrecs; i++)
        if (same(&d->recs[i], exch, comm)) return d->recs[i].comm;
    return NULL;
}

static int price_in_depth(double p, const mbook *b)
{
    if (b->bid[0] <= 0 && b->ask[0] <= 0) return PID_NODATA;
    if (p == b->bid[0]) return PID_BID;
    if (p == b->ask[0]) return PID_ASK;
    if (b->ask[0] > 0 && p > b->ask[0]) return PID_ABOVEASK;
    if (b->bid[0] > 0 && p < b->bid[0]) return PID_BELOWBID;
    return PID_BETWEEN;
}

/* ---- the running quotation of a commodity: every record changes it and flags what changed ---- */
static void apply(mquot *q, const rec *r)
{
    if (r->kind == R_STATE) {
        q->ts_state = r->state;
        q->update[0] |= B_STATE;
    } else if (r->kind == R_TICK) {
        int64_t u = D_TIME | D_LAST | D_VOL | D_AMT | D_TVOL | D_TAMT | D_AVG | D_PID;
        if (q->deal_time.date && q->deal_time.date != r->t.date) {   /* a new trading day */
            q->reference_price = q->last;
            q->exist[0] |= B_REF; q->update[0] |= B_REF;
            q->open = 0; q->total_volume = q->total_amount = 0;
        }
        if (q->open == 0) { q->open = q->high = q->low = r->price; u |= D_OPEN | D_HIGH | D_LOW; }
        if (r->price > q->high) { q->high = r->price; u |= D_HIGH; }
        if (r->price < q->low) { q->low = r->price; u |= D_LOW; }
        q->deal_time = r->t; q->last = r->price; q->volume = r->vol; q->amount = r->amt;
        q->total_volume += r->vol; q->total_amount += r->amt;
        q->price_in_depth = price_in_depth(r->price, &q->depth);
        q->exist[1] |= u; q->update[1] |= u;
    } else if (r->kind == R_DEPTH) {
        int64_t e = P_SYMBOL | P_TIME, u = P_TIME;
        for (int i = 0; i < 5; i++) {
            if (r->book.bid[i] > 0) e |= 4LL << (2 * i);
            if (r->book.ask[i] > 0) e |= 8LL << (2 * i);
            if (r->book.bid[i] != q->depth.bid[i] || r->book.bidvol[i] != q->depth.bidvol[i]) u |= 4LL << (2 * i);
            if (r->book.ask[i] != q->depth.ask[i] || r->book.askvol[i] != q->depth.askvol[i]) u |= 8LL << (2 * i);
        }
        q->depth = r->book;
        q->exist[2] = e; q->update[2] |= u;
        q->bid = r->book.bid[0]; q->ask = r->book.ask[0];
        q->bid_volume = r->book.bidvol[0]; q->ask_volume = r->book.askvol[0];
        q->exist[1] |= D_BID | D_ASK | D_BIDVOL | D_ASKVOL;
        q->update[1] |= D_BID | D_ASK | D_BIDVOL | D_ASKVOL;
    } else if (r->kind == R_DEALX || r->kind == R_DEPTHX) {
        int k = r->kind == R_DEALX ? 0 : 1;
        mstat *st = k ? &q->depth_extra : &q->deal_extra;
        int64_t u = P_TIME;
        if (st->t.date != r->t.date) memcpy(st->open, r->x, sizeof st->open);   /* the day's first: the open values */
        for (int i = 0; i < 4; i++) {
            if (r->x[i] != st->v[i]) u |= x_cols[k][i];
            q->exist[3 + k] |= P_SYMBOL | P_TIME | x_cols[k][i];
        }
        st->t = r->t;
        memcpy(st->v, r->x, sizeof st->v);
        q->update[3 + k] |= u;
    }
}

/* Sends q with only the subscribed sections (mask bits 2 Deal, 4 Depth, 8 Deal_Extra, 16 Depth_Extra); nothing
   when none changed. */
static void deliver(conn *c, sub *s, int state)
{
    mquot q = s->q;
    int64_t any = q.update[0];
    for (int i = 1; i < 5; i++) {
        if (!(s->mask & 1 << i)) q.exist[i] = q.update[i] = 0;
        any |= q.update[i];
    }
    if (any && c->l->quotation_change)
        c->l->quotation_change(c->handle, &q, state);
}

/* A continuous code follows its contract's records; its quotes carry the subscribed code. */
static void subscribe(conn *c, const char *exch, const char *comm, int mask)
{
    sub *s = c->subs;
    while (s && (strcmp(s->exch, exch) || strcmp(s->comm, comm))) s = s->link;
    if (!s) {
        const char *code = find_code(&c->d, exch, comm);
        if (!code) return;                           /* the server has no such commodity */
        s = calloc(1, sizeof *s);
        cpy(s->exch, exch, 16); cpy(s->comm, comm, 32); cpy(s->code, code, 32);
        cpy(s->q.exchange, exch, 16); cpy(s->q.commodity, comm, 32);
        s->q.ts_state = TS_NORMAL;
        s->q.exist[0] = B_STATE;
        for (int i = 0; i < c->d.nrecs; i++)         /* the day so far: the history records */
            if (!c->d.recs[i].live && same(&c->d.recs[i], exch, s->code)) apply(&s->q, &c->d.recs[i]);
        s->link = c->subs; c->subs = s;
    }
    s->mask |= mask;
    memcpy(s->q.update, s->q.exist, sizeof s->q.update);
    deliver(c, s, QS_INIT);
}

static void unsubscribe(conn *c, const char *exch, const char *comm, int mask)
{
    for (sub **p = &c->subs; *p; p = &(*p)->link)
        if (!strcmp((*p)->exch, exch) && !strcmp((*p)->comm, comm)) {
            (*p)->mask &= ~mask;
            if (((*p)->mask & ~1) == 0) { sub *s = *p; *p = s->link; free(s); }
            return;
        }
}

/* ---- history: ticks, bars aggregated from the ticks, depth records over the asked range ---- */
static int next_date(int ymd)
{
    struct tm tm = { 0 };
    tm.tm_year = ymd / 10000 - 1900; tm.tm_mon = ymd / 100 % 100 - 1; tm.tm_mday = ymd % 100 + 1; tm.tm_hour = 12;
    time_t tt = timegm(&tm);
    gmtime_r(&tt, &tm);
    return (tm.tm_year + 1900) * 10000 + (tm.tm_mon + 1) * 100 + tm.tm_mday;
}

/* The bar a trade belongs to. End (DM_TW) bars carry their start, which the plug-in docks to the end:
   09:15:00-09:15:59 in 09:15; EndStrict (DM_US) bars carry their end: 09:15:00 in 09:15, 09:15:30 in 09:16. */
static mtime bar_time(mtime t, int type, int dock_mode, int minutes)
{
    mtime b = { t.date, 0 };
    if (type == DT_DAY) return b;
    int width = (minutes > 0 ? minutes : 1) * 60;
    int secs = t.time / 10000000 * 3600 + t.time / 100000 % 100 * 60 + t.time / 1000 % 100;
    int end = secs / width * width;
    if (dock_mode == 1 && secs % width) end += width;
    if (end >= 86400) { b.date = next_date(b.date); end -= 86400; }
    b.time = (end / 3600 * 10000 + end / 60 % 60 * 100) * 1000;
    return b;
}

static void history(conn *c, mrequest *req)
{
    mhistory h = { 0 };
    char exch[17], comm[33];
    cpy(exch, req->exchange, sizeof exch); cpy(comm, req->commodity, sizeof comm);
    const char *code = find_code(&c->d, exch, comm);     /* a continuous code: its contract's history */
    if (code) cpy(comm, code, sizeof comm);
    int type = req->data_type, known = 0, n = 0;
    int64_t from = key(req->start), to = key(req->end);
    if (type == DT_DAY) { from = (int64_t)req->start.date * 1000000000LL; to = (int64_t)req->end.date * 1000000000LL + 999999999; }
    for (int i = 0; i < c->d.nrecs; i++) known |= same(&c->d.recs[i], exch, comm);
    if (!c->logged) { h.error_code = 1; cpy(h.errmsg, "not signed in", 128); }
    else if (!known) { h.error_code = 2; snprintf(h.errmsg, 128, "unknown commodity %s.%s", exch, comm); }
    else if (type < DT_TICK || type > DT_DEPTH) { h.error_code = 3; snprintf(h.errmsg, 128, "unsupported data type %d", type); }
    else {
        size_t size = type == DT_TICK ? sizeof(mtick) : type <= DT_DAY ? sizeof(mcandle) : sizeof(mbook);
        char *out = calloc(c->d.nrecs + 1, size);
        mbook book = { 0 };
        double prev = 0;
        h.data_type = type == DT_TICK ? RDT_TICK : type <= DT_DAY ? RDT_CANDLE : RDT_DEPTH;
        for (int i = 0; i < c->d.nrecs; i++) {
            rec *r = &c->d.recs[i];
            if (r->live || !same(r, exch, comm)) continue;
            int in = key(r->t) >= from && key(r->t) <= to;
            if (r->kind == R_DEPTH) {
                book = r->book;
                if (in && h.data_type == RDT_DEPTH) ((mbook *)out)[n++] = r->book;
                continue;
            }
            if (r->kind != R_TICK) continue;
            double last = prev ? prev : r->price;
            prev = r->price;
            if (!in || h.data_type == RDT_DEPTH) continue;
            if (h.data_type == RDT_TICK) {
                mtick *t = &((mtick *)out)[n++];
                t->t = r->t; t->price = r->price; t->volume = r->vol; t->amount = r->amt;
                t->price_in_depth = price_in_depth(r->price, &book);
                continue;
            }
            mtime bt = bar_time(r->t, type, req->dock_mode, req->dock_value);
            mcandle *b = n ? &((mcandle *)out)[n - 1] : NULL;
            if (!b || key(b->t) != key(bt)) {
                b = &((mcandle *)out)[n++];
                b->t = bt; b->open = b->high = b->low = r->price;
            }
            if (r->price > b->high) b->high = r->price;
            if (r->price < b->low) b->low = r->price;
            b->close = r->price;
            if (r->price > last) { b->up_ticks++; b->up_volume += r->vol; }
            else if (r->price < last) { b->down_ticks++; b->down_volume += r->vol; }
            else { b->unchanged_ticks++; b->unchanged_volume += r->vol; }
            b->total_volume += r->vol; b->total_amount += r->amt;
        }
        h.datas = out;
    }
    h.count = n;
    if (c->l->history_response) c->l->history_response(c->handle, req, &h);
    free(h.datas);
}

static void commodities(conn *c, uint32_t rid, const char *exch, const char *root, const char *comm)
{
    mcommodity resp = { 0, calloc(c->d.nroots + 1, sizeof(mroot)) };
    for (int i = 0; i < c->d.nroots; i++) {
        root_rec *r = &c->d.roots[i];
        if ((*exch && strcmp(r->exch, exch)) || (*root && strcmp(r->r.abbr, root)) ||
            (*comm && strncmp(comm, r->r.abbr, strlen(r->r.abbr))))
            continue;
        resp.roots[resp.count++] = r->r;
    }
    if (c->l->commodity_response) c->l->commodity_response(c->handle, rid, &resp);
    free(resp.roots);
}

static void login(conn *c, const char *domain, const char *id)
{
    data d = { 0 };
    c->logged = 0;
    const char *path = getenv("MDC_DATA_FILE");
    if (!load_data(&d, path)) {
        snprintf(c->errmsg, sizeof c->errmsg, "無法連線: 讀不到資料檔 %s", path ? path : "(MDC_DATA_FILE 未設定)");
        if (c->l->connection_state) c->l->connection_state(c->handle, CS_CONNECTERROR, c->errmsg);
        return;
    }
    pthread_mutex_lock(&c->mu);
    free_data(&c->d);
    c->d = d;
    c->logged = *id != 0;
    c->ann_next = 0;
    pthread_mutex_unlock(&c->mu);
    if (c->l->connection_state) c->l->connection_state(c->handle, CS_CONNECTED, domain);
    if (!c->logged) {
        cpy(c->errmsg, "登入失敗: 帳號不可空白", sizeof c->errmsg);
        if (c->l->connection_state) c->l->connection_state(c->handle, CS_LOGINFAIL, c->errmsg);
        return;
    }
    if (c->l->connection_state) c->l->connection_state(c->handle, CS_LOGINOK, "登入成功");
    /* the announcements posted now: the login ones and the common ones above LIVE */
    mannounce *comms = calloc(d.nrecs + 1, sizeof(mannounce));
    int nc = 0;
    for (int i = 0; i < d.nrecs; i++)
        if (d.recs[i].kind == R_ANN && !d.recs[i].live) comms[nc++] = d.recs[i].ann;
    if ((d.nlogins || nc) && c->l->announce_login) c->l->announce_login(c->handle, d.nlogins, d.logins, nc, comms);
    free(comms);
}

/* One step of the live records: the next common announcement, the next record of each subscription.
   Returns whether anything is left to replay. */
static int replay(conn *c)
{
    int more = 0;
    if (c->logged) {
        while (c->ann_next < c->d.nrecs && !(c->d.recs[c->ann_next].live && c->d.recs[c->ann_next].kind == R_ANN)) c->ann_next++;
        if (c->ann_next < c->d.nrecs) {
            if (c->l->announce_common) c->l->announce_common(c->handle, 1, &c->d.recs[c->ann_next].ann);
            c->ann_next++;
            more = 1;
        }
    }
    for (sub *s = c->subs; s; s = s->link) {
        while (s->next < c->d.nrecs && !(c->d.recs[s->next].live && same(&c->d.recs[s->next], s->exch, s->code))) s->next++;
        if (s->next >= c->d.nrecs) continue;
        memset(s->q.update, 0, sizeof s->q.update);
        apply(&s->q, &c->d.recs[s->next++]);
        deliver(c, s, QS_UPDATE);
        more = 1;
    }
    return more;
}

static void run_job(conn *c, job *j)
{
    char *p, *save = NULL;
    switch (j->kind) {
    case J_LOGIN: login(c, j->a, j->b); break;
    case J_SUB:
    case J_UNSUB:
        if (!c->logged) break;
        for (p = strtok_r(j->c, ",", &save); p; p = strtok_r(NULL, ",", &save))
            j->kind == J_SUB ? subscribe(c, j->a, p, j->mask) : unsubscribe(c, j->a, p, j->mask);
        break;
    case J_HIST: history(c, &j->req); break;
    case J_COMM: commodities(c, j->rid, j->a, j->b, j->c); break;
    case J_CONT: {
        mcontinuous r;
        memset(&r, 0, sizeof r);
        cpy(r.exchange, j->a, 16); cpy(r.commodity, j->b, 32);
        const char *code = c->logged ? find_code(&c->d, j->a, j->b) : NULL;
        cpy(r.code, code, 32);
        if (c->l->continuous_response) c->l->continuous_response(c->handle, j->rid, &r);
        break;
    }
    }
}

static void *worker(void *arg)
{
    conn *c = arg;
    struct timespec due;
    int more = 0;
    clock_gettime(CLOCK_REALTIME, &due);
    pthread_mutex_lock(&c->mu);
    while (!c->stop) {
        if (!c->jobs) {
            if (!more) { pthread_cond_wait(&c->cv, &c->mu); }
            else if (pthread_cond_timedwait(&c->cv, &c->mu, &due) != 0) {
                pthread_mutex_unlock(&c->mu);
                more = replay(c);
                long ms = c->d.delay_ms;
                clock_gettime(CLOCK_REALTIME, &due);
                due.tv_sec += ms / 1000 + (due.tv_nsec + ms % 1000 * 1000000) / 1000000000;
                due.tv_nsec = (due.tv_nsec + ms % 1000 * 1000000) % 1000000000;
                pthread_mutex_lock(&c->mu);
            }
            continue;
        }
        job *j = c->jobs;
        c->jobs = j->link;
        pthread_mutex_unlock(&c->mu);
        run_job(c, j);
        more = 1;                                    /* a sign-in or a subscription may start a replay */
        free(j);
        pthread_mutex_lock(&c->mu);
    }
    pthread_mutex_unlock(&c->mu);
    return NULL;
}

static conn *get(int handle)
{
    pthread_mutex_lock(&gmu);
    conn *c = NULL;
    for (int i = 0; i < MAXCONN; i++)
        if (conns[i] && conns[i]->handle == handle) c = conns[i];
    pthread_mutex_unlock(&gmu);
    return c;
}

static int post(int handle, job *j)
{
    conn *c = get(handle);
    if (!c) { free(j); return INVALID_HANDLE; }
    pthread_mutex_lock(&c->mu);
    job **p = &c->jobs;
    while (*p) p = &(*p)->link;
    *p = j;
    pthread_cond_signal(&c->cv);
    pthread_mutex_unlock(&c->mu);
    return OK;
}

static job *new_job(int kind, uint32_t rid, const char *a, const char *b, const char *cc)
{
    job *j = calloc(1, sizeof *j);
    j->kind = kind; j->rid = rid;
    cpy(j->a, a, sizeof j->a); cpy(j->b, b, sizeof j->b); cpy(j->c, cc, sizeof j->c);
    return j;
}

/* ---- exports ---- */
int64_t mdca_version(void) { return 0x00010000; }
int mdca_initial(void) { return 1; }
int mdca_terminal(void) { return 1; }

int mdca_connection_create(mlistener *listener, int auto_reconnect, int keep_subscribe)
{
    (void)auto_reconnect; (void)keep_subscribe;
    conn *c = calloc(1, sizeof *c);
    c->l = listener;
    pthread_mutex_init(&c->mu, NULL);
    pthread_cond_init(&c->cv, NULL);
    pthread_mutex_lock(&gmu);
    int i = 0;
    while (i < MAXCONN && conns[i]) i++;
    if (i == MAXCONN) { pthread_mutex_unlock(&gmu); free(c); return 0; }
    c->handle = next_handle++;
    conns[i] = c;
    pthread_mutex_unlock(&gmu);
    pthread_create(&c->th, NULL, worker, c);
    return c->handle;
}

int mdca_connection_start(int handle, const char *domain, const char *id, const char *password, const char *svcid, const char *ver)
{
    (void)password; (void)svcid; (void)ver;
    return post(handle, new_job(J_LOGIN, 0, domain, id, ""));
}

int mdca_connection_close(int handle)
{
    conn *c = NULL;
    pthread_mutex_lock(&gmu);
    for (int i = 0; i < MAXCONN; i++)
        if (conns[i] && conns[i]->handle == handle) { c = conns[i]; conns[i] = NULL; }
    pthread_mutex_unlock(&gmu);
    if (!c) return INVALID_HANDLE;
    pthread_mutex_lock(&c->mu);
    c->stop = 1;
    pthread_cond_signal(&c->cv);
    pthread_mutex_unlock(&c->mu);
    if (pthread_equal(pthread_self(), c->th)) { pthread_detach(c->th); return OK; }   /* closed from a callback */
    pthread_join(c->th, NULL);
    while (c->jobs) { job *j = c->jobs; c->jobs = j->link; free(j); }
    while (c->subs) { sub *s = c->subs; c->subs = s->link; free(s); }
    free_data(&c->d);
    free(c);
    return OK;
}

const char *mdca_get_last_errmsg(int handle)
{
    conn *c = get(handle);
    return c ? c->errmsg : NULL;
}

int mdca_quotation_subscribe(int handle, const char *exchange, const char *list, int type)
{
    job *j = new_job(J_SUB, 0, exchange, "", list);
    j->mask = type;
    return post(handle, j);
}

int mdca_quotation_unsubscribe(int handle, const char *exchange, const char *list, int type)
{
    job *j = new_job(J_UNSUB, 0, exchange, "", list);
    j->mask = type;
    return post(handle, j);
}

int mdca_history_request(int handle, const mrequest *req)
{
    job *j = new_job(J_HIST, req->request_id, "", "", "");
    j->req = *req;
    return post(handle, j);
}

/* Drops a request not answered yet. */
int mdca_history_unsubscribe(int handle, uint32_t rid)
{
    conn *c = get(handle);
    if (!c) return INVALID_HANDLE;
    int rc = FAIL;
    pthread_mutex_lock(&c->mu);
    for (job **p = &c->jobs; *p; p = &(*p)->link)
        if ((*p)->kind == J_HIST && (*p)->rid == rid) { job *j = *p; *p = j->link; free(j); rc = OK; break; }
    pthread_mutex_unlock(&c->mu);
    return rc;
}

int mdca_commodity_request(int handle, uint32_t rid, const char *exchange, const char *root, const char *commodity)
{
    return post(handle, new_job(J_COMM, rid, exchange, root, commodity));
}

int mdca_continuous_request(int handle, uint32_t rid, const char *exchange, const char *commodity)
{
    return post(handle, new_job(J_CONT, rid, exchange, commodity, ""));
}

/* The contract a continuous code stands for, NULL when the server has none. */
const char *mdca_continuous_code_get(int handle, const char *exchange, const char *commodity)
{
    conn *c = get(handle);
    if (!c) return NULL;
    pthread_mutex_lock(&c->mu);
    const char *code = c->logged ? find_code(&c->d, exchange, commodity) : NULL;
    if (code) cpy(c->code, code, sizeof c->code);
    pthread_mutex_unlock(&c->mu);
    return code ? c->code : NULL;
}
