/* Stand-in for libcbfsstorage, the native container-file storage library that the .NET wrapper in
   001_CBFSStorage/src imports (DllImport "libcbfsstorage", functions Storage6*). Written from the
   wrapper's calls only; it keeps a whole tree of folders, files, links and tags in one container file
   (or in the bytes the wrapper's OnFile* handlers keep) in a plain format of its own. No licence
   logic: Storage6SetLicenseKey refuses every key with -34 and everything else runs without one.

   Container format (little-endian): "CBSTUB01", u32 version 1, header fields (page size, part size,
   name length, storage id, fixed flag, auto-compact, separator, case sensitivity, encryption, fixed /
   max / reserved size, last write, next id, logo, salt, password check, body length, body CRC32),
   header CRC32, then the body, then zero padding up to the fixed or reserved size. The body is the
   root data stream and the folder tree; when the storage is encrypted it is a 16-byte nonce plus the
   body encrypted as a whole. A file's data is kept compressed in units of pagesPerCluster pages
   (ZLib by zlib, RLE, or the OnDataCompress/OnDataDecompress handlers; a unit that does not shrink is
   kept raw) and then encrypted with the file's own key.
   Encryption: methods 1/2 are AES-256 (CTR mode, libcrypto) under a PBKDF2-HMAC-SHA256 key; the custom
   methods encrypt through OnDataEncrypt/OnDataDecrypt with a key from PBKDF2 (3-5), OnKeyDerive
   (35-37) or the password bytes (67-69); OnHashCalculate gives the password check value (an all-zero
   hash falls back to PBKDF2). Choices: a file created with an empty password is not encrypted; link
   destinations are full paths inside the container and may dangle; SetFileTag overwrites; a wrong tag
   type gives -24; seeking past the end is allowed; Reopen with a new name saves to that file from then
   on; CheckAndRepair ignores its flags, rewrites the container with fresh checksums, and empties a
   built-in-compressed file whose data cannot be decoded.

   Query language of Storage6FindByQueryFirst (over named tags, keywords in any case):
     expr := and { OR and }      and := unary { AND unary }      unary := NOT unary | ( expr ) | cmp
     cmp  := tag [ op value ]    op  := = == != <> < <= > >=
     tag  := name of letters, digits, _ . -   or "any name"
     value:= number | 'text' ('' inside for ') | true | false
   A tag alone is true when the entry has it. Numbers compare with Number, DateTime (FILETIME) and
   Bool tags, texts with String and AnsiString tags (case-insensitive unless the storage is case
   sensitive), true/false with Bool tags. Example:  author = 'example' AND NOT draft               */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include <sys/statvfs.h>
#include <sys/stat.h>
#include <errno.h>
#include <zlib.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef uint8_t u8; typedef uint16_t u16; typedef uint32_t u32; typedef uint64_t u64;
typedef int32_t i32; typedef int64_t i64; typedef uintptr_t uptr;
#define EXP __attribute__((visibility("default")))

enum { A_FILE = 1, A_DIR = 2, A_COMPR = 8, A_ENC = 16, A_LINK = 32, A_RDONLY = 64, A_SECRET = 4096, A_USER = 0x1FC0 };
enum { T_CRE, T_MOD, T_ACC, T_CHG, T_ARC };
#define MAGIC "CBSTUB01"
#define ITER 10000

typedef void (*ProgressFn)(void*, u32, u32, u32, u8, u8*);
typedef i32 (*ParentFn)(void*, const u16*, uptr, u64*, u64*);
typedef i32 (*CompactFn)(void*, u8*);
typedef i32 (*HashFn)(void*, const u8*, u32, const u8*, u32, u8*, u32);
typedef i32 (*CryptFn)(void*, const u8*, u32, const u8*, u32, const u8*, u32, u8*, u32);
typedef i32 (*CompFn)(void*, const u8*, u32, u8*, u32*, u32);
typedef i32 (*DecompFn)(void*, const u8*, u32, u8*, u32*);
typedef i32 (*FCreateFn)(void*, const u16*, uptr*, u8);
typedef i32 (*FOpenFn)(void*, const u16*, uptr*, u8*);
typedef i32 (*FCloseFn)(void*, uptr*);
typedef i32 (*FFlushFn)(void*, uptr);
typedef i32 (*FGetSizeFn)(void*, uptr, u64*);
typedef i32 (*FSetSizeFn)(void*, uptr, u64);
typedef i32 (*FReadFn)(void*, uptr, i64, u8*, u32);
typedef i32 (*FWriteFn)(void*, uptr, i64, const u8*, u32);
typedef i32 (*FDeleteFn)(void*, const u16*);
typedef struct { void *ud; FCreateFn cr; FOpenFn op; FCloseFn cl; FFlushFn fl; FGetSizeFn gs; FSetSizeFn ss; FReadFn rd; FWriteFn wr; FDeleteFn de; } FCB;
#define FCB_ARGS void *ud, FCreateFn cr, FOpenFn op, FCloseFn cl, FFlushFn fl, FGetSizeFn gs, FSetSizeFn ss, FReadFn rd, FWriteFn wr, FDeleteFn de
#define FCB_MAKE { ud, cr, op, cl, fl, gs, ss, rd, wr, de }

typedef struct {  /* TStorageSearch, 160 bytes */
  void *h; u16 *full; char *fulla; u16 *name; char *namea;
  u32 id, attrs, mode, owner, group, pad; i64 t[5]; u16 *link; char *linka;
  u64 size, alloc, csize, msize; u16 enc, comp, level, ppc;
} SRec;
_Static_assert(sizeof(SRec) == 160, "search record");

typedef struct Tag { struct Tag *next; u8 named, type; u16 id; u16 *name; u32 nlen; u8 *d; u32 len; } Tag;
typedef struct Node {
  struct Node *parent, *kids, *next;
  u16 *name; u32 nlen; u32 attrs, mode, owner, group, id; i64 t[5];
  u16 *link; u32 llen;
  u8 enc, comp, haskey; u32 level, ppc; u8 salt[16], check[32], key[128];
  u8 *data; u64 size, cap; int loaded;  /* plain data, once decoded */
  u8 *blob; u32 blen; u64 stored;       /* encoded data, while not decoded */
  Tag *tags;
} Node;
typedef struct {
  void *h; char *path; u16 *wname; int cb; FCB f; uptr tok; int tokopen;
  u32 page, part, ntl, sid, autoc, nextid, maxtrans; u16 sep; int cs, hcs, ro, trans, atime, sysc;
  u16 *logo; u32 llen; u64 fixed, max, reserve, phys, used; i64 lastw;
  u8 enc, salt[16], check[32], key[128]; int locked, corrupt, dirty; u8 *lbody; u32 lblen;
  Node *root, *rd;
  void *cud; HashFn ch; HashFn ck; CryptFn ce, cd; void *zud; CompFn zc; DecompFn zd;
  int upar; void *pud; ParentFn pf;
} Sto;
typedef struct { void *h; Sto *s; Node *n; u64 pos; int r, w, dr, dw; } Fh;
typedef struct { void *h; Sto *s; u16 **paths; u32 *plen; u32 cnt, cur, fl; } Srch;

static pthread_mutex_t g_mx = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
#define BEGIN i32 r_ = 0; pthread_mutex_lock(&g_mx);
#define END goto out_; out_: pthread_mutex_unlock(&g_mx); return r_;
#define RET(x) do { r_ = (x); goto out_; } while (0)
#define TRY(x) do { i32 t_ = (x); if (t_) RET(t_); } while (0)
#define GETS Sto *s = hget(HS, st); if (!s) RET(-15);
#define OPENS GETS if (s->locked) RET(-16);
#define WRS if (s->ro) RET(-17);

/* ---------- handles: resolved through a table, never dereferenced ---------- */
enum { HS = 1, HF, HQ };
#define MAXH 8192
static void *hobj[MAXH]; static uptr hval[MAXH]; static u8 hkind[MAXH]; static uptr hnext = 0x10000;
static void *hnew(int k, void *o) {
  for (int i = 0; i < MAXH; i++) if (!hobj[i]) { hobj[i] = o; hkind[i] = k; hval[i] = (hnext += 16); return (void*)hval[i]; }
  return NULL;
}
static void *hget(int k, void *h) {
  if (!h) return NULL;
  for (int i = 0; i < MAXH; i++) if (hobj[i] && hval[i] == (uptr)h && hkind[i] == k) return hobj[i];
  return NULL;
}
static void hdel(void *h) { for (int i = 0; i < MAXH; i++) if (hobj[i] && hval[i] == (uptr)h) { hobj[i] = NULL; return; } }

/* ---------- buffers ---------- */
typedef struct { u8 *p; size_t n, c; } Buf;
static void bput(Buf *b, const void *d, size_t n) {
  if (b->n + n > b->c) { size_t c = b->c ? b->c * 2 : 256; while (c < b->n + n) c *= 2; b->p = realloc(b->p, c); b->c = c; }
  if (n) memcpy(b->p + b->n, d, n);
  b->n += n;
}
static void bu8(Buf *b, u8 v) { bput(b, &v, 1); }
static void bu16(Buf *b, u16 v) { bput(b, &v, 2); }
static void bu32(Buf *b, u32 v) { bput(b, &v, 4); }
static void bu64(Buf *b, u64 v) { bput(b, &v, 8); }
static void bws(Buf *b, const u16 *s, u32 n) { bu32(b, n); bput(b, s, (size_t)n * 2); }
typedef struct { const u8 *p; size_t n, i; int bad; } Rd;
static const u8 *rget(Rd *r, size_t n) {
  if (r->bad || r->n - r->i < n) { r->bad = 1; return NULL; }
  const u8 *q = r->p + r->i; r->i += n; return q;
}
static void rcp(Rd *r, void *d, size_t n) { const u8 *q = rget(r, n); if (q) memcpy(d, q, n); else memset(d, 0, n); }
static u8 ru8(Rd *r) { u8 v; rcp(r, &v, 1); return v; }
static u16 ru16(Rd *r) { u16 v; rcp(r, &v, 2); return v; }
static u32 ru32(Rd *r) { u32 v; rcp(r, &v, 4); return v; }
static u64 ru64(Rd *r) { u64 v; rcp(r, &v, 8); return v; }

/* ---------- UTF-16 strings ---------- */
static u32 wl(const u16 *s) { u32 n = 0; if (s) while (s[n]) n++; return n; }
static u16 *wdup(const u16 *s, u32 n) { u16 *d = malloc(((size_t)n + 1) * 2); if (n) memcpy(d, s, (size_t)n * 2); d[n] = 0; return d; }
static u16 *rws(Rd *r, u32 *n) {
  *n = ru32(r);
  if (*n > (1u << 24)) { r->bad = 1; *n = 0; return NULL; }
  const u8 *q = rget(r, (size_t)*n * 2);
  if (!q) { *n = 0; return NULL; }
  return wdup((const u16*)q, *n);
}
static u16 fold(u16 c) {
  if ((c >= 'A' && c <= 'Z') || (c >= 0xC0 && c <= 0xDE && c != 0xD7) || (c >= 0x410 && c <= 0x42F)) return c + 32;
  if (c >= 0x400 && c <= 0x40F) return c + 80;
  return c;
}
static int ceq(int cs, u16 a, u16 b) { return a == b || (!cs && fold(a) == fold(b)); }
static int weq(int cs, const u16 *a, u32 an, const u16 *b, u32 bn) {
  if (an != bn) return 0;
  for (u32 i = 0; i < an; i++) if (!ceq(cs, a[i], b[i])) return 0;
  return 1;
}
static int wmatch(int cs, const u16 *m, u32 mn, const u16 *s, u32 sn) {
  while (mn) {
    if (*m == '*') {
      while (mn && *m == '*') { m++; mn--; }
      if (!mn) return 1;
      for (u32 i = 0; i <= sn; i++) if (wmatch(cs, m, mn, s + i, sn - i)) return 1;
      return 0;
    }
    if (!sn || (*m != '?' && !ceq(cs, *m, *s))) return 0;
    m++; mn--; s++; sn--;
  }
  return sn == 0;
}
static char *u8of(const u16 *s, u32 n) {
  char *o = malloc((size_t)n * 3 + 1); size_t j = 0;
  for (u32 i = 0; i < n; i++) {
    u32 c = s[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00); i++; }
    if (c < 0x80) o[j++] = c;
    else if (c < 0x800) { o[j++] = 0xC0 | c >> 6; o[j++] = 0x80 | (c & 63); }
    else if (c < 0x10000) { o[j++] = 0xE0 | c >> 12; o[j++] = 0x80 | ((c >> 6) & 63); o[j++] = 0x80 | (c & 63); }
    else { o[j++] = 0xF0 | c >> 18; o[j++] = 0x80 | ((c >> 12) & 63); o[j++] = 0x80 | ((c >> 6) & 63); o[j++] = 0x80 | (c & 63); }
  }
  o[j] = 0; return o;
}
/* strings handed out in search records live as long as the process */
typedef struct In { struct In *next; size_t n; u8 d[]; } In;
static In *itab[1024];
static const void *intern(const void *d, size_t n) {
  u32 h = 2166136261u; for (size_t i = 0; i < n; i++) { h ^= ((const u8*)d)[i]; h *= 16777619u; }
  In **pp = &itab[h & 1023];
  for (In *e = *pp; e; e = e->next) if (e->n == n && !memcmp(e->d, d, n)) return e->d;
  In *e = malloc(sizeof(In) + n); e->n = n; memcpy(e->d, d, n); e->next = *pp; *pp = e;
  return e->d;
}
static u16 *iw(const u16 *s, u32 n) { u16 *t = wdup(s, n); const void *r = intern(t, ((size_t)n + 1) * 2); free(t); return (u16*)r; }
static char *ia(const u16 *s, u32 n) { char *t = u8of(s, n); const void *r = intern(t, strlen(t) + 1); free(t); return (char*)r; }

static i64 now_ft(void) { struct timespec t; clock_gettime(CLOCK_REALTIME, &t); return ((i64)t.tv_sec + 11644473600LL) * 10000000LL + t.tv_nsec / 100; }
static i32 prog(ProgressFn pf, void *ud, u32 op, u32 p, u32 t) {
  if (!pf) return 0;
  u8 stop = 0; pf(ud, op, p, t ? t : 1, 1, &stop);
  return stop ? -26 : 0;
}

/* ---------- nodes ---------- */
static void attach(Node *p, Node *c) { Node **pp = &p->kids; c->parent = p; c->next = NULL; while (*pp) pp = &(*pp)->next; *pp = c; }
static void detach(Node *c) { Node **pp = &c->parent->kids; while (*pp != c) pp = &(*pp)->next; *pp = c->next; c->parent = NULL; c->next = NULL; }
static void nfree(Node *n) {
  if (!n) return;
  while (n->kids) { Node *k = n->kids; n->kids = k->next; nfree(k); }
  while (n->tags) { Tag *t = n->tags; n->tags = t->next; free(t->name); free(t->d); free(t); }
  free(n->name); free(n->link); free(n->data); free(n->blob); free(n);
}
static Node *mknode(Sto *s, Node *par, const u16 *nm, u32 nl, u32 attrs) {
  Node *c = calloc(1, sizeof *c); i64 t = now_ft();
  c->name = wdup(nm, nl); c->nlen = nl; c->attrs = attrs; c->id = s->nextid++; c->loaded = 1;
  c->t[T_CRE] = c->t[T_MOD] = c->t[T_ACC] = c->t[T_CHG] = t;
  if (par) attach(par, c);
  return c;
}
static Node *child(Sto *s, Node *d, const u16 *nm, u32 nl) {
  for (Node *c = d->kids; c; c = c->next) if (weq(s->cs, c->name, c->nlen, nm, nl)) return c;
  return NULL;
}
static u16 *fullpath(Sto *s, Node *n, u32 *len) {
  u32 L = 0;
  for (Node *p = n; p->parent; p = p->parent) L += p->nlen + 1;
  if (!L) L = 1;
  u16 *o = malloc(((size_t)L + 1) * 2); u32 i = L; o[L] = 0; o[0] = s->sep;
  for (Node *p = n; p->parent; p = p->parent) { i -= p->nlen; memcpy(o + i, p->name, (size_t)p->nlen * 2); o[--i] = s->sep; }
  *len = L; return o;
}

/* Walks a path. On return par, ln and lnl name the last component (also when it is missing: -8). */
static i32 lookup(Sto *s, const u16 *p, u32 n, int follow, int depth, Node **res, Node **par, const u16 **ln, u32 *lnl);
static i32 follow_link(Sto *s, Node *l, int depth, Node **out) {
  if (depth > 32) return -20;
  Node *t; i32 r = lookup(s, l->link, l->llen, 1, depth + 1, &t, NULL, NULL, NULL);
  if (r == -8 || r == -9) return -20;
  if (!r) *out = t;
  return r;
}
static i32 lookup(Sto *s, const u16 *p, u32 n, int follow, int depth, Node **res, Node **par, const u16 **ln, u32 *lnl) {
  Node *cur = s->root; u32 i = 0;
  *res = NULL;
  if (par) *par = NULL;
  if (lnl) *lnl = 0;
  if (depth > 32) return -20;
  for (;;) {
    while (i < n && p[i] == s->sep) i++;
    if (i >= n) { *res = cur; return 0; }
    u32 st = i; while (i < n && p[i] != s->sep) i++;
    u32 cl = i - st, j = i; while (j < n && p[j] == s->sep) j++;
    if (!(cur->attrs & A_DIR)) return -9;
    Node *c = child(s, cur, p + st, cl);
    if (j >= n) {
      if (par) *par = cur;
      if (ln) { *ln = p + st; *lnl = cl; }
      if (!c) return -8;
      if (follow && (c->attrs & A_LINK)) return follow_link(s, c, depth, res);
      *res = c; return 0;
    }
    if (!c) return -9;
    if (c->attrs & A_LINK) { i32 r = follow_link(s, c, depth, &c); if (r) return r; }
    cur = c;
  }
}
static i32 find(Sto *s, const u16 *p, int follow, Node **n) { return lookup(s, p, wl(p), follow, 0, n, NULL, NULL, NULL); }
static int badname(const u16 *nm, u32 nl) {
  if (!nl || (nl == 1 && nm[0] == '.') || (nl == 2 && nm[0] == '.' && nm[1] == '.')) return 1;
  for (u32 i = 0; i < nl; i++) if (nm[i] < 32) return 1;
  return 0;
}
static int under(Node *n, Node *top) { for (; n; n = n->parent) if (n == top) return 1; return 0; }
static int isopen(Node *n) {
  for (int i = 0; i < MAXH; i++) if (hobj[i] && hkind[i] == HF && under(((Fh*)hobj[i])->n, n)) return 1;
  return 0;
}

/* ---------- crypto ---------- */
static u32 ksize(u8 e) {
  switch (e) { case 2: case 3: case 35: case 67: return 32; case 4: case 36: case 68: return 64; case 5: case 37: case 69: return 128; }
  return 0;
}
static void pbk(const u8 *pw, u32 pn, const u8 *salt, u32 sn, u8 *out, u32 on) {
  PKCS5_PBKDF2_HMAC((const char*)(pw ? pw : (const u8*)""), pn, salt, sn, ITER, EVP_sha256(), on, out);
}
static int zero(const u8 *d, u32 n) { for (u32 i = 0; i < n; i++) if (d[i]) return 0; return 1; }
/* key and password check value for method e */
static i32 derive(Sto *s, u8 e, const u8 *pw, u32 pn, const u8 *salt, u8 *key, u8 *check) {
  u32 ks = ksize(e); u8 vs[20]; i32 r;
  if (!ks) return -24;
  if (e != 2 && !(s->ce && s->cd)) return -18;
  if (!pw) pn = 0;
  memcpy(vs, salt, 16); memcpy(vs + 16, "chk", 4); pbk(pw, pn, vs, 20, check, 32);
  if (e != 2 && s->ch) {
    u8 h[32] = {0};
    if ((r = s->ch(s->cud, pw, pn, salt, 16, h, 32))) return r;
    if (!zero(h, 32)) memcpy(check, h, 32);
  }
  memset(key, 0, 128);
  if (e >= 67) memcpy(key, pw, pn < ks ? pn : ks);
  else {
    if (e >= 35 && s->ck && (r = s->ck(s->cud, pw, pn, salt, 16, key, ks))) return r;
    if (e < 35 || zero(key, ks)) pbk(pw, pn, salt, 16, key, ks);
  }
  return 0;
}
static i32 cipher(Sto *s, u8 e, const u8 *key, const u8 *salt, const u8 *nonce, u8 *d, u32 n, int dec) {
  if (!n) return 0;
  if (e == 2) {
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new(); int l = 0;
    EVP_EncryptInit_ex(c, EVP_aes_256_ctr(), NULL, key, nonce);
    EVP_EncryptUpdate(c, d, &l, d, (int)n);
    EVP_CIPHER_CTX_free(c);
    return 0;
  }
  if (!(s->ce && s->cd)) return -18;
  return (dec ? s->cd : s->ce)(s->cud, key, ksize(e), salt, 16, nonce, 16, d, n);
}

/* ---------- compression ---------- */
static int rle_c(const u8 *in, u32 n, u8 *o, u32 cap, u32 *on) {
  u32 i = 0, j = 0;
  while (i < n) {
    u32 k = 1; while (i + k < n && k < 130 && in[i + k] == in[i]) k++;
    if (k >= 3) { if (j + 2 > cap) return -1; o[j++] = 125 + k; o[j++] = in[i]; i += k; continue; }
    u32 st = i; k = 0;
    while (i < n && k < 128 && !(i + 2 < n && in[i] == in[i + 1] && in[i] == in[i + 2])) { i++; k++; }
    if (j + 1 + k > cap) return -1;
    o[j++] = k - 1; memcpy(o + j, in + st, k); j += k;
  }
  *on = j; return 0;
}
static int rle_d(const u8 *in, u32 n, u8 *o, u32 exp) {
  u32 i = 0, j = 0;
  while (i < n) {
    u32 c = in[i++];
    if (c < 128) { c++; if (i + c > n || j + c > exp) return -1; memcpy(o + j, in + i, c); i += c; j += c; }
    else { c -= 125; if (i >= n || j + c > exp) return -1; memset(o + j, in[i++], c); j += c; }
  }
  return j == exp ? 0 : -1;
}
static i32 unit_c(Sto *s, Node *nd, const u8 *in, u32 n, Buf *b) {
  u32 cap = n + n / 2 + 64, on = cap; u8 *o = calloc(1, cap); int ok = 0; i32 r = 0;
  if (nd->comp == 3) { uLongf l = cap; if (compress2(o, &l, in, n, nd->level && nd->level <= 9 ? (int)nd->level : Z_DEFAULT_COMPRESSION) == Z_OK) { on = l; ok = 1; } }
  else if (nd->comp == 4) ok = !rle_c(in, n, o, cap, &on);
  else if (!(s->zc && s->zd)) r = -32;
  else if (!(r = s->zc(s->zud, in, n, o, &on, nd->level))) ok = on <= cap;
  if (!r) {
    if (ok && on < n) { bu32(b, on); bput(b, o, on); }
    else { bu32(b, n | 0x80000000u); bput(b, in, n); }
  }
  free(o); return r;
}
static i32 units_d(Sto *s, Node *nd, const u8 *in, u32 n, u8 *out) {
  Rd r = { in, n, 0, 0 }; u32 unit = ru32(&r); u64 done = 0;
  if (!unit) return -23;
  while (done < nd->size) {
    u32 exp = nd->size - done < unit ? (u32)(nd->size - done) : unit, h = ru32(&r), l = h & 0x7fffffffu, got = exp;
    const u8 *q = rget(&r, l);
    if (!q) return -23;
    if (h & 0x80000000u) { if (l != exp) return -23; memcpy(out + done, q, l); }
    else if (nd->comp == 3) { uLongf g = exp; if (uncompress(out + done, &g, q, l) != Z_OK || g != exp) return -23; }
    else if (nd->comp == 4) { if (rle_d(q, l, out + done, exp)) return -23; }
    else if (!(s->zc && s->zd)) return -32;
    else if (s->zd(s->zud, q, l, out + done, &got) || got != exp) return -23;
    done += exp;
  }
  return 0;
}

/* ---------- file data: encode (compress, encrypt) and decode ---------- */
static i32 encode(Sto *s, Node *n, Buf *b) {
  Buf t = {0}; i32 r = 0;
  if (n->comp) {
    u32 unit = (n->ppc ? n->ppc : 16) * s->page;
    bu32(&t, unit);
    for (u64 o = 0; o < n->size && !r; o += unit) r = unit_c(s, n, n->data + o, n->size - o < unit ? (u32)(n->size - o) : unit, &t);
  } else bput(&t, n->data, n->size);
  if (!r && n->enc) {
    u8 nonce[16]; RAND_bytes(nonce, 16);
    if (!(r = cipher(s, n->enc, n->key, n->salt, nonce, t.p, t.n, 0))) { bput(b, nonce, 16); bput(b, t.p, t.n); }
  } else if (!r) bput(b, t.p, t.n);
  free(t.p); return r;
}
static i32 load(Sto *s, Node *n) {
  if (n->loaded) return 0;
  if (n->enc && !n->haskey) return -16;
  u8 *src = n->blob, *tmp = NULL, *d; u32 sl = n->blen; i32 r = 0;
  if (n->enc) {
    if (sl < 16) return -23;
    tmp = malloc(sl); memcpy(tmp, src, sl);
    if ((r = cipher(s, n->enc, n->key, n->salt, tmp, tmp + 16, sl - 16, 1))) { free(tmp); return r; }
    src = tmp + 16; sl -= 16;
  }
  d = malloc(n->size ? n->size : 1);
  if (n->comp) r = units_d(s, n, src, sl, d);
  else if (sl != n->size) r = -23;
  else memcpy(d, src, sl);
  free(tmp);
  if (r) { free(d); return r; }
  n->data = d; n->cap = n->size; n->loaded = 1; free(n->blob); n->blob = NULL; n->blen = 0;
  return 0;
}
static i32 fkey(Sto *s, Node *n, const u16 *key, u32 kb) {
  u8 k[128], c[32]; i32 r;
  if (!n->enc) return 0;
  if ((r = derive(s, n->enc, (const u8*)key, kb, n->salt, k, c))) return r;
  if (memcmp(c, n->check, 32)) return -16;
  memcpy(n->key, k, 128); n->haskey = 1;
  return 0;
}
static i32 fsetenc(Sto *s, Node *n, u8 e, const u16 *key, u32 kb) {
  u8 salt[16], k[128], c[32]; i32 r;
  if (e == 1) e = 2;
  if (!kb || !key) e = 0;
  if (e) {
    RAND_bytes(salt, 16);
    if ((r = derive(s, e, (const u8*)key, kb, salt, k, c))) return r;
    memcpy(n->salt, salt, 16); memcpy(n->key, k, 128); memcpy(n->check, c, 32); n->haskey = 1;
  }
  n->enc = e; n->attrs = e ? n->attrs | A_ENC : n->attrs & ~A_ENC;
  return 0;
}
static int grow(Node *n, u64 end) {
  if (end > n->cap) {
    u64 c = n->cap * 2 > end ? n->cap * 2 : end; u8 *d = realloc(n->data, c ? c : 1);
    if (!d) return -19;
    n->data = d; n->cap = c;
  }
  if (end > n->size) memset(n->data + n->size, 0, end - n->size);
  return 0;
}

/* ---------- container (de)serialisation ---------- */
static i32 ser_node(Sto *s, Node *n, Buf *b) {
  u32 c = 0; i32 r;
  bws(b, n->name, n->nlen); bu32(b, n->attrs); bu32(b, n->mode); bu32(b, n->owner); bu32(b, n->group); bu32(b, n->id);
  bput(b, n->t, sizeof n->t); bws(b, n->link, n->llen);
  bu8(b, n->enc); bu8(b, n->comp); bu32(b, n->level); bu32(b, n->ppc);
  if (n->enc) { bput(b, n->salt, 16); bput(b, n->check, 32); }
  bu64(b, n->size);
  if (n->loaded) {
    Buf e = {0};
    if ((r = encode(s, n, &e))) { free(e.p); return r; }
    n->stored = e.n; bu32(b, e.n); bput(b, e.p, e.n); free(e.p);
  } else { bu32(b, n->blen); bput(b, n->blob, n->blen); }
  for (Tag *t = n->tags; t; t = t->next) c++;
  bu32(b, c);
  for (Tag *t = n->tags; t; t = t->next) { bu8(b, t->named); bu16(b, t->id); bws(b, t->name, t->nlen); bu8(b, t->type); bu32(b, t->len); bput(b, t->d, t->len); }
  c = 0; for (Node *k = n->kids; k; k = k->next) c++;
  bu32(b, c);
  for (Node *k = n->kids; k; k = k->next) if ((r = ser_node(s, k, b))) return r;
  return 0;
}
static Node *par_node(Rd *r, int depth) {
  if (depth > 200) { r->bad = 1; return NULL; }
  Node *n = calloc(1, sizeof *n); const u8 *q; u32 c;
  n->name = rws(r, &n->nlen); n->attrs = ru32(r); n->mode = ru32(r); n->owner = ru32(r); n->group = ru32(r); n->id = ru32(r);
  rcp(r, n->t, sizeof n->t); n->link = rws(r, &n->llen);
  n->enc = ru8(r); n->comp = ru8(r); n->level = ru32(r); n->ppc = ru32(r);
  if (n->enc) { rcp(r, n->salt, 16); rcp(r, n->check, 32); }
  n->size = ru64(r); n->blen = ru32(r); n->stored = n->blen;
  if ((q = rget(r, n->blen))) { n->blob = malloc(n->blen ? n->blen : 1); memcpy(n->blob, q, n->blen); }
  if (!n->enc && !n->comp && !r->bad) {
    if (n->blen != n->size) r->bad = 1;
    else { n->data = n->blob; n->cap = n->size; n->blob = NULL; n->blen = 0; n->loaded = 1; }
  }
  c = ru32(r);
  for (u32 i = 0; i < c && !r->bad; i++) {
    Tag *t = calloc(1, sizeof *t);
    t->named = ru8(r); t->id = ru16(r); t->name = rws(r, &t->nlen); t->type = ru8(r); t->len = ru32(r);
    t->d = malloc(t->len ? t->len : 1); rcp(r, t->d, t->len);
    t->next = n->tags; n->tags = t;
  }
  c = ru32(r);
  for (u32 i = 0; i < c && !r->bad; i++) { Node *k = par_node(r, depth + 1); if (k) attach(n, k); }
  if (r->bad) { nfree(n); return NULL; }
  return n;
}
static i32 parse_body(Sto *s, const u8 *b, u64 n) {
  Rd r = { b, n, 0, 0 };
  Node *rd = par_node(&r, 0), *root = rd ? par_node(&r, 0) : NULL;
  if (!root || r.bad || !(root->attrs & A_DIR)) { nfree(rd); nfree(root); return -3; }
  s->rd = rd; s->root = root;
  return 0;
}
typedef struct { u32 ver, page, part, ntl, sid, pfl, autoc, nextid; u16 sep; u8 cs, enc; u64 fixed, max, reserve; i64 lastw;
  u16 *logo; u32 llen; u8 salt[16], check[32]; u64 blen; const u8 *body; int corrupt; } Hdr;
static i32 parse_hdr(const u8 *b, u64 n, Hdr *h) {
  Rd r = { b, n, 0, 0 }; const u8 *m = rget(&r, 8);
  memset(h, 0, sizeof *h);
  if (!m || memcmp(m, MAGIC, 8)) return -1;
  h->ver = ru32(&r);
  if (r.bad) return -1;
  if (h->ver > 1) return -37;
  h->page = ru32(&r); h->part = ru32(&r); h->ntl = ru32(&r); h->sid = ru32(&r); h->pfl = ru32(&r); h->autoc = ru32(&r);
  h->sep = ru16(&r); h->cs = ru8(&r); h->enc = ru8(&r);
  h->fixed = ru64(&r); h->max = ru64(&r); h->reserve = ru64(&r); h->lastw = (i64)ru64(&r); h->nextid = ru32(&r);
  free(h->logo); h->logo = rws(&r, &h->llen);
  rcp(&r, h->salt, 16); rcp(&r, h->check, 32);
  h->blen = ru64(&r); u32 bcrc = ru32(&r); size_t hl = r.i; u32 hcrc = ru32(&r);
  if (r.bad) { free(h->logo); h->logo = NULL; return -1; }
  if (crc32(0, b, hl) != hcrc || !(h->body = rget(&r, h->blen))) { free(h->logo); h->logo = NULL; return -3; }
  h->corrupt = crc32(0, h->body, h->blen) != bcrc;
  return 0;
}
static void sethdr(Sto *s, Hdr *h) {
  s->page = h->page; s->part = h->part; s->ntl = h->ntl; s->sid = h->sid; s->autoc = h->autoc; s->hcs = h->cs; s->enc = h->enc;
  s->fixed = h->fixed; s->max = h->max; s->reserve = h->reserve; s->lastw = h->lastw; s->nextid = h->nextid;
  free(s->logo); s->logo = h->logo; s->llen = h->llen; h->logo = NULL;
  memcpy(s->salt, h->salt, 16); memcpy(s->check, h->check, 32); s->corrupt = h->corrupt;
}

/* ---------- the backing file: a real file or the wrapper's OnFile* handlers ---------- */
#define CHUNK (4u << 20)
static i32 rdall(Sto *s, u8 **out, u64 *n) {
  u8 *b; i32 r;
  if (s->cb) {
    u64 sz = 0;
    if ((r = s->f.gs(s->f.ud, s->tok, &sz))) return r;
    b = malloc(sz ? sz : 1);
    for (u64 o = 0; o < sz; o += CHUNK)
      if ((r = s->f.rd(s->f.ud, s->tok, (i64)o, b + o, sz - o < CHUNK ? (u32)(sz - o) : CHUNK))) { free(b); return r; }
    *out = b; *n = sz; return 0;
  }
  struct stat sb; FILE *f; long sz;
  if (stat(s->path, &sb) || !S_ISREG(sb.st_mode) || !(f = fopen(s->path, "rb"))) return -1;
  fseek(f, 0, SEEK_END); sz = ftell(f); fseek(f, 0, SEEK_SET);
  b = malloc(sz > 0 ? sz : 1);
  if (sz < 0 || fread(b, 1, sz, f) != (size_t)sz) { fclose(f); free(b); return -1; }
  fclose(f); *out = b; *n = sz; return 0;
}
static i32 wrall(Sto *s, const u8 *b, u64 n) {
  i32 r;
  if (s->cb) {
    if ((r = s->f.ss(s->f.ud, s->tok, n))) return r;
    for (u64 o = 0; o < n; o += CHUNK)
      if ((r = s->f.wr(s->f.ud, s->tok, (i64)o, b + o, n - o < CHUNK ? (u32)(n - o) : CHUNK))) return r;
    return s->f.fl(s->f.ud, s->tok);
  }
  FILE *f = fopen(s->path, "wb");
  if (!f) return errno == ENOENT || errno == ENOTDIR ? -9 : errno == EACCES || errno == EROFS || errno == EPERM ? -17 : -1;
  size_t w = fwrite(b, 1, n, f);
  if (fclose(f) || w != n) return -25;
  return 0;
}
static i32 save(Sto *s) {
  Buf body = {0}, h = {0}; i32 r = 0;
  if (s->ro) return 0;
  if (s->locked) bput(&body, s->lbody, s->lblen);
  else {
    Buf p = {0};
    if (!(r = ser_node(s, s->rd, &p)) && !(r = ser_node(s, s->root, &p)) && s->enc) {
      u8 nonce[16]; RAND_bytes(nonce, 16); bput(&body, nonce, 16);
      r = cipher(s, s->enc, s->key, s->salt, nonce, p.p, p.n, 0);
      bput(&body, p.p, p.n);
    } else if (!r) bput(&body, p.p, p.n);
    free(p.p);
  }
  if (r) { free(body.p); return r; }
  s->lastw = now_ft();
  bput(&h, MAGIC, 8); bu32(&h, 1); bu32(&h, s->page); bu32(&h, s->part); bu32(&h, s->ntl); bu32(&h, s->sid);
  bu32(&h, s->fixed ? 1 : 0); bu32(&h, s->autoc); bu16(&h, s->sep); bu8(&h, s->hcs); bu8(&h, s->enc);
  bu64(&h, s->fixed); bu64(&h, s->max); bu64(&h, s->reserve); bu64(&h, s->lastw); bu32(&h, s->nextid);
  bws(&h, s->logo, s->llen); bput(&h, s->salt, 16); bput(&h, s->check, 32);
  bu64(&h, body.n); bu32(&h, crc32(0, body.p, body.n)); bu32(&h, crc32(0, h.p, h.n));
  bput(&h, body.p, body.n); free(body.p);
  u64 used = h.n, want = s->fixed ? s->fixed : s->reserve;
  if ((s->fixed && used > s->fixed) || (s->max && used > s->max)) { free(h.p); return -25; }
  if (want > h.n) { size_t k = want - h.n; u8 *z = calloc(1, k); bput(&h, z, k); free(z); }
  if (!(r = wrall(s, h.p, h.n))) { s->used = used; s->phys = h.n; s->dirty = 0; s->corrupt = 0; }
  free(h.p); return r;
}
static u64 nest(Node *n) {
  u64 v = 200 + (u64)n->nlen * 2 + (u64)n->llen * 2 + (n->loaded ? n->size + (n->comp ? n->size / 512 + 8 : 0) : n->blen);
  for (Tag *t = n->tags; t; t = t->next) v += 16 + (u64)t->nlen * 2 + t->len;
  for (Node *k = n->kids; k; k = k->next) v += nest(k);
  return v;
}
static u64 est(Sto *s) { return s->locked ? s->used : 300 + (u64)s->llen * 2 + nest(s->root) + nest(s->rd); }
static i32 room(Sto *s, u64 extra) {
  u64 lim = s->fixed ? s->fixed : s->max;
  return lim && est(s) + extra > lim ? -25 : 0;
}
static u32 sflags(Sto *s) {
  return (s->fixed ? 1 : 0) | (s->corrupt ? 2 : 0) | (s->ro ? 0x10000 : 0) | (s->cs ? 0x20000 : 0) | (s->trans ? 0x40000 : 0)
    | (s->atime ? 0x80000 : 0) | (s->sysc ? 0x100000 : 0) | (s->locked ? 0 : 0x200000) | (s->upar ? 0x400000 : 0);
}
static void sfree(Sto *s) {
  for (int i = 0; i < MAXH; i++) if (hobj[i] && hkind[i] != HS && *(Sto**)((char*)hobj[i] + sizeof(void*)) == s) {
    if (hkind[i] == HQ) { Srch *q = hobj[i]; for (u32 j = 0; j < q->cnt; j++) free(q->paths[j]); free(q->paths); free(q->plen); }
    free(hobj[i]); hobj[i] = NULL;
  }
  if (s->h) hdel(s->h);
  nfree(s->root); nfree(s->rd); free(s->path); free(s->wname); free(s->logo); free(s->lbody); free(s);
}
static i32 unlock(Sto *s, const u16 *key, u32 kb) {
  u8 k[128], c[32], *t; i32 r;
  if ((r = derive(s, s->enc, (const u8*)key, kb, s->salt, k, c))) return r;
  if (memcmp(c, s->check, 32)) return -16;
  memcpy(s->key, k, 128);
  if (!s->locked) return 0;
  if (s->lblen < 16) return -3;
  t = malloc(s->lblen); memcpy(t, s->lbody, s->lblen);
  if (!(r = cipher(s, s->enc, k, s->salt, t, t + 16, s->lblen - 16, 1))) r = parse_body(s, t + 16, s->lblen - 16);
  free(t);
  if (r) return r;
  free(s->lbody); s->lbody = NULL; s->lblen = 0; s->locked = 0;
  return 0;
}
/* reads the backing file into s: header, then the tree (or keeps the encrypted body until a key comes) */
static i32 sload(Sto *s) {
  u8 *b; u64 n; Hdr h; i32 r;
  if ((r = rdall(s, &b, &n))) return s->cb ? r : -1;
  if (!(r = parse_hdr(b, n, &h))) {
    sethdr(s, &h); s->phys = n; s->used = h.body + h.blen - b;
    if (s->enc) { s->locked = 1; s->lblen = h.blen; s->lbody = malloc(h.blen ? h.blen : 1); memcpy(s->lbody, h.body, h.blen); }
    else r = parse_body(s, h.body, h.blen);
  }
  free(b); return r;
}
static int okpage(u32 p) { return p >= 512 && p <= 65536 && !(p & (p - 1)); }
static Sto *snew(const u16 *file, u16 sep, int cs, int trans, int atime, int sysc) {
  Sto *s = calloc(1, sizeof *s); u32 n = wl(file);
  s->wname = wdup(file, n); s->path = u8of(file, n); s->sep = sep ? sep : '\\';
  s->cs = cs; s->hcs = cs; s->trans = trans; s->atime = atime; s->sysc = sysc; s->autoc = 25;
  return s;
}
static void sinit(Sto *s, u32 page, u32 part, u32 ntl, const u16 *logo) {
  s->page = page; s->part = part; s->ntl = ntl; s->nextid = 1; s->llen = wl(logo); s->logo = wdup(logo, s->llen);
  RAND_bytes((u8*)&s->sid, 4);
  s->root = mknode(s, NULL, NULL, 0, A_DIR); s->rd = mknode(s, NULL, NULL, 0, A_FILE | A_SECRET);
}
static i32 sregister(Sto *s, void **st) {
  if (!(s->h = hnew(HS, s))) { sfree(s); return -19; }
  *st = s->h; return 0;
}
static i32 cbclose(Sto *s) {
  i32 r = 0;
  if (s->cb && s->tokopen) { s->f.fl(s->f.ud, s->tok); if (!(r = s->f.cl(s->f.ud, &s->tok))) s->tokopen = 0; }
  return r;
}

/* ---------- library ---------- */
EXP i32 Storage6SetLicenseKey(void *st, const char *key) { (void)st; (void)key; return -34; }
EXP i32 Storage6Initialize(const char *prog_) { (void)prog_; return 0; }
EXP i32 Storage6GetVersion(u32 *v) { if (v) *v = 0x00010000; return 0; }
EXP i32 Storage6Init(void) { return 0; }
EXP i32 Storage6Done(void) { return 0; }
EXP i32 Storage6GetMaxTransactionSize(void *st, u32 *p) { BEGIN GETS if (p) *p = s->maxtrans; END }
EXP i32 Storage6SetMaxTransactionSize(void *st, u32 p) { BEGIN GETS s->maxtrans = p; END }

/* ---------- containers ---------- */
static i32 create_(void **st, const u16 *file, u8 ow, u32 page, u32 part, u32 ntl, const u16 *logo, u16 sep, u8 cs, u8 trans, u8 atime, u8 sysc, FCB *f) {
  Sto *s; i32 r;
  if (st) *st = NULL;
  if (!okpage(page)) return -2;
  s = snew(file, sep, cs, trans, atime, sysc);
  if (f) {
    s->cb = 1; s->f = *f;
    if ((r = f->cr(f->ud, file, &s->tok, ow))) { sfree(s); return r; }
    s->tokopen = 1;
  } else if (!ow && access(s->path, F_OK) == 0) { sfree(s); return -5; }
  sinit(s, page, part, ntl, logo);
  if ((r = save(s))) { cbclose(s); sfree(s); return r; }
  return sregister(s, st);
}
EXP i32 Storage6Create(void **st, const u16 *file, u8 ow, u32 page, u32 part, u32 ntl, const u16 *logo, u16 sep, u8 cs, u8 trans, u8 atime, u8 sysc) {
  BEGIN RET(create_(st, file, ow, page, part, ntl, logo, sep, cs, trans, atime, sysc, NULL)); END
}
EXP i32 Storage6CreateCB(void **st, const u16 *file, u8 ow, u32 page, u32 part, u32 ntl, const u16 *logo, u16 sep, u8 cs, u8 trans, u8 atime, FCB_ARGS) {
  FCB f = FCB_MAKE;
  BEGIN RET(create_(st, file, ow, page, part, ntl, logo, sep, cs, trans, atime, 0, &f)); END
}
static i32 open_(void **st, const u16 *file, u8 ro, u16 sep, u8 cs, u8 trans, u8 atime, u8 sysc, FCB *f) {
  Sto *s; i32 r;
  if (st) *st = NULL;
  s = snew(file, sep, cs, trans, atime, sysc); s->ro = ro;
  if (f) {
    u8 fro = ro;
    s->cb = 1; s->f = *f;
    if ((r = f->op(f->ud, file, &s->tok, &fro))) { sfree(s); return r; }
    s->tokopen = 1; s->ro = fro;
  }
  if ((r = sload(s))) { cbclose(s); sfree(s); return r; }
  return sregister(s, st);
}
EXP i32 Storage6Open(void **st, const u16 *file, u8 ro, u16 sep, u8 cs, u8 trans, u8 atime, u8 sysc) {
  BEGIN RET(open_(st, file, ro, sep, cs, trans, atime, sysc, NULL)); END
}
EXP i32 Storage6OpenCB(void **st, const u16 *file, u8 ro, u16 sep, u8 cs, u8 trans, u8 atime, FCB_ARGS) {
  FCB f = FCB_MAKE;
  BEGIN RET(open_(st, file, ro, sep, cs, trans, atime, 0, &f)); END
}
EXP i32 Storage6Close(void *st) {
  BEGIN GETS
  u64 e = s->locked ? s->used : est(s);
  if (s->autoc && !s->fixed && !s->ro && s->reserve > e && s->phys > e && (s->phys - e) * 100 / s->phys >= s->autoc) { s->reserve = 0; s->dirty = 1; }
  r_ = s->dirty ? save(s) : 0;
  i32 r2 = cbclose(s);
  if (!r_) r_ = r2;
  sfree(s);
  END
}
EXP i32 Storage6FlushBuffers(void *st) { BEGIN GETS RET(save(s)); END }
EXP i32 Storage6Reopen(void *st, const u16 *file, u8 sysc) {
  BEGIN GETS
  TRY(save(s));
  s->sysc = sysc;
  if (wl(file) && !s->cb) {
    free(s->path); free(s->wname); s->wname = wdup(file, wl(file)); s->path = u8of(file, wl(file));
    TRY(save(s));
  }
  END
}
EXP i32 Storage6ReopenCB(void *st, const u16 *file, FCB_ARGS) {
  FCB f = FCB_MAKE; u8 ro;
  BEGIN GETS
  if (!s->cb) RET(-24);
  TRY(save(s));
  TRY(cbclose(s));
  if (wl(file)) { free(s->wname); s->wname = wdup(file, wl(file)); }
  s->f = f; ro = s->ro;
  TRY(f.op(f.ud, s->wname, &s->tok, &ro));
  s->tokopen = 1; s->ro = ro;
  RET(save(s));
  END
}
static void infoout(u16 *logo, u32 lb, const u16 *src, u32 n) {
  if (!logo || lb < 2) return;
  u32 m = lb / 2 - 1; if (n > m) n = m;
  memcpy(logo, src, (size_t)n * 2); logo[n] = 0;
}
EXP i32 Storage6GetInfo(void *st, u32 *page, u32 *part, u32 *sid, u32 *flags, u32 *ntl, u8 *enc, u16 *sep, i64 *lw, u16 *logo, u32 lb) {
  BEGIN GETS
  if (page) *page = s->page;
  if (part) *part = s->part;
  if (sid) *sid = s->sid;
  if (flags) *flags = sflags(s);
  if (ntl) *ntl = s->ntl;
  if (enc) *enc = s->enc;
  if (sep) *sep = s->sep;
  if (lw) *lw = s->lastw;
  infoout(logo, lb, s->logo, s->llen);
  END
}
static i32 valid_(const u16 *file, u32 *page, u32 *part, u32 *sid, u32 *flags, u32 *ntl, u8 *enc, u16 *logo, u32 lb, FCB *f) {
  Sto *s = snew(file, '\\', 0, 0, 0, 0); u8 *b = NULL, ro = 1; u64 n; Hdr h; i32 r;
  if (f) {
    s->cb = 1; s->f = *f;
    if (f->op(f->ud, file, &s->tok, &ro)) { sfree(s); return -1; }
    s->tokopen = 1;
  }
  r = rdall(s, &b, &n);
  cbclose(s);
  if (r) { sfree(s); return -1; }
  if (!(r = parse_hdr(b, n, &h))) {
    if (page) *page = h.page;
    if (part) *part = h.part;
    if (sid) *sid = h.sid;
    if (ntl) *ntl = h.ntl;
    if (enc) *enc = h.enc;
    if (flags) *flags = (h.fixed ? 1 : 0) | (h.corrupt ? 2 : 0) | (h.cs ? 0x20000 : 0) | (!f && access(s->path, W_OK) ? 0x10000 : 0);
    infoout(logo, lb, h.logo, h.llen);
    free(h.logo);
  }
  free(b); sfree(s); return r;
}
EXP i32 Storage6IsValidStorage(const u16 *file, u32 *page, u32 *part, u32 *sid, u32 *flags, u32 *ntl, u8 *enc, u16 *logo, u32 lb) {
  BEGIN RET(valid_(file, page, part, sid, flags, ntl, enc, logo, lb, NULL)); END
}
EXP i32 Storage6IsValidStorageCB(const u16 *file, u32 *page, u32 *part, u32 *sid, u32 *flags, u32 *ntl, u8 *enc, u16 *logo, u32 lb, FCB_ARGS) {
  FCB f = FCB_MAKE;
  BEGIN RET(valid_(file, page, part, sid, flags, ntl, enc, logo, lb, &f)); END
}
EXP i32 Storage6SetLogo(void *st, const u16 *logo) {
  BEGIN GETS WRS
  free(s->logo); s->llen = wl(logo); s->logo = wdup(logo, s->llen); s->dirty = 1;
  END
}
static i32 parentfree(Sto *s, u64 *avail) {
  *avail = 0;
  if (s->upar && s->pf) { u64 t = 0; return s->pf(s->pud, s->wname, s->tok, &t, avail); }
  if (!s->cb) {
    char *d = strdup(s->path), *sl = strrchr(d, '/'); struct statvfs v;
    if (sl) *(sl == d ? sl + 1 : sl) = 0; else strcpy(d, ".");
    if (!statvfs(d, &v)) *avail = (u64)v.f_bavail * v.f_frsize;
    free(d);
  }
  return 0;
}
static i32 sizes(Sto *s, int cur, u8 *fx, u64 *tot, u64 *fr, u64 *mx) {
  u64 used = s->dirty ? est(s) : s->used, phys, avail = 0, t, f; i32 r;
  phys = s->phys > used ? s->phys : used;
  if (s->fixed) { t = s->fixed; f = s->fixed > used ? s->fixed - used : 0; }
  else if (cur) { t = phys; f = phys - used; }
  else {
    if (s->max) avail = s->max > phys ? s->max - phys : 0;
    else if ((r = parentfree(s, &avail))) return r;
    t = phys + avail; f = phys - used + avail;
  }
  if (fx) *fx = s->fixed != 0;
  if (tot) *tot = t;
  if (fr) *fr = f;
  if (mx) *mx = s->max;
  return 0;
}
EXP i32 Storage6GetSizes(void *st, u8 *fx, u64 *tot, u64 *fr, u64 *mx) { BEGIN GETS RET(sizes(s, 0, fx, tot, fr, mx)); END }
EXP i32 Storage6GetCurrentSizes(void *st, u8 *fx, u64 *tot, u64 *fr, u64 *mx) { BEGIN GETS RET(sizes(s, 1, fx, tot, fr, mx)); END }
EXP i32 Storage6SetSize(void *st, u64 size, void *pud, ProgressFn pf) {
  BEGIN GETS WRS
  if (size < est(s)) RET(-25);
  TRY(prog(pf, pud, 5, 0, 1));
  if (s->fixed) s->fixed = size; else s->reserve = size;
  TRY(save(s));
  RET(prog(pf, pud, 5, 1, 1));
  END
}
EXP i32 Storage6SetMaxSize(void *st, u64 max, void *pud, ProgressFn pf) {
  BEGIN GETS WRS
  if (max && max < est(s)) RET(-25);
  TRY(prog(pf, pud, 6, 0, 1));
  s->max = max;
  TRY(save(s));
  RET(prog(pf, pud, 6, 1, 1));
  END
}
EXP i32 Storage6SetUseParentSize(void *st, u8 use, void *ud, ParentFn pf) { BEGIN GETS s->upar = use; s->pud = ud; s->pf = pf; END }
EXP i32 Storage6SetAutoCompact(void *st, u32 pct, void *ud, CompactFn fn) {
  (void)ud; (void)fn;
  BEGIN GETS
  if (s->autoc != pct && !s->ro) { s->autoc = pct; s->dirty = 1; }
  END
}
EXP i32 Storage6GetAutoCompact(void *st, u32 *pct) { BEGIN GETS if (pct) *pct = s->autoc; END }
EXP i32 Storage6Compact(void *st, u8 *done, u32 flags, void *pud, ProgressFn pf) {
  (void)flags;
  BEGIN GETS
  if (done) *done = 0;
  WRS
  TRY(prog(pf, pud, 2, 0, 1));
  if (!s->fixed && s->phys > s->used) {
    u64 before = s->phys;
    s->reserve = 0;
    TRY(save(s));
    if (done) *done = s->phys < before;
  }
  RET(prog(pf, pud, 2, 1, 1));
  END
}
EXP i32 Storage6FormatFixedSize(const u16 *file, u32 flags, u64 size, u32 page, u32 part, u32 ntl, const u16 *logo, void *pud, ProgressFn pf) {
  (void)flags;
  BEGIN
  if (!okpage(page)) RET(-2);
  TRY(prog(pf, pud, 4, 0, 1));
  Sto *s = snew(file, '\\', 0, 0, 0, 0);
  sinit(s, page, part, ntl, logo); s->fixed = size;
  i32 r = save(s);
  sfree(s);
  TRY(r);
  RET(prog(pf, pud, 4, 1, 1));
  END
}
static u32 count(Node *n) { u32 c = 1; for (Node *k = n->kids; k; k = k->next) c += count(k); return c; }
static i32 repair_node(Sto *s, Node *n, u32 *i, u32 total, void *pud, ProgressFn pf) {
  i32 r;
  if ((r = prog(pf, pud, 1, ++*i, total))) return r;
  if (n->kids || (n->parent == NULL)) n->attrs = (n->attrs | A_DIR) & ~(A_FILE | A_LINK);
  if (n->id >= s->nextid) s->nextid = n->id + 1;
  if (!n->loaded && !n->enc && (n->comp == 3 || n->comp == 4) && load(s, n)) {
    free(n->blob); n->blob = NULL; n->blen = 0; n->size = 0; n->loaded = 1;
  }
  for (Node *k = n->kids; k; k = k->next) if ((r = repair_node(s, k, i, total, pud, pf))) return r;
  return 0;
}
static i32 repair_(const u16 *file, const u16 *key, u32 kb, void *pud, ProgressFn pf, void *cud, HashFn h, HashFn k, CryptFn e, CryptFn d,
                   void *zud, CompFn zc, DecompFn zd, FCB *f) {
  Sto *s = snew(file, '\\', 0, 0, 0, 0); i32 r; u32 i = 0;
  s->cud = cud; s->ch = h; s->ck = k; s->ce = e; s->cd = d; s->zud = zud; s->zc = zc; s->zd = zd;
  if (f) {
    u8 ro = 0;
    s->cb = 1; s->f = *f;
    if (f->op(f->ud, file, &s->tok, &ro)) { sfree(s); return -1; }
    s->tokopen = 1;
  }
  if (!(r = sload(s)) && s->enc) r = unlock(s, key, kb);
  if (!r) r = repair_node(s, s->root, &i, count(s->root), pud, pf);
  if (!r) r = save(s);
  cbclose(s); sfree(s);
  return r;
}
EXP i32 Storage6CheckAndRepair(const u16 *file, u32 page, u32 flags, const u16 *key, u32 kb, void *pud, ProgressFn pf,
                               void *cud, HashFn h, HashFn k, CryptFn e, CryptFn d, void *zud, CompFn zc, DecompFn zd) {
  (void)page; (void)flags;
  BEGIN RET(repair_(file, key, kb, pud, pf, cud, h, k, e, d, zud, zc, zd, NULL)); END
}
EXP i32 Storage6CheckAndRepairCB(const u16 *file, u32 page, u32 flags, const u16 *key, u32 kb, void *pud, ProgressFn pf,
                                 void *cud, HashFn h, HashFn k, CryptFn e, CryptFn d, void *zud, CompFn zc, DecompFn zd, FCB_ARGS) {
  FCB f = FCB_MAKE; (void)page; (void)flags;
  BEGIN RET(repair_(file, key, kb, pud, pf, cud, h, k, e, d, zud, zc, zd, &f)); END
}

/* ---------- passwords and encryption ---------- */
EXP i32 Storage6SetCustomEncryptionHandlers(void *st, void *ud, HashFn h, HashFn k, CryptFn e, CryptFn d) {
  BEGIN GETS s->cud = ud; s->ch = h; s->ck = k; s->ce = e; s->cd = d; END
}
EXP i32 Storage6SetCustomCompressionHandlers(void *st, void *ud, CompFn c, DecompFn d) { BEGIN GETS s->zud = ud; s->zc = c; s->zd = d; END }
EXP i32 Storage6SetEncryption(void *st, const u16 *ok, u32 ob, u8 ne, const u16 *nk, u32 nb, void *pud, ProgressFn pf) {
  u8 salt[16], k[128], c[32];
  BEGIN GETS
  if (s->enc) TRY(unlock(s, ok, ob));
  else if (!ne) RET(0);
  WRS
  if (ne == 1) ne = 2;
  if (!nb || !nk) ne = 0;
  TRY(prog(pf, pud, 3, 0, 1));
  if (ne) {
    RAND_bytes(salt, 16);
    TRY(derive(s, ne, (const u8*)nk, nb, salt, k, c));
    memcpy(s->salt, salt, 16); memcpy(s->key, k, 128); memcpy(s->check, c, 32);
  }
  s->enc = ne;
  TRY(save(s));
  RET(prog(pf, pud, 3, 1, 1));
  END
}
EXP i32 Storage6SetKey(void *st, const u16 *key, u32 kb) { BEGIN GETS if (s->enc) RET(unlock(s, key, kb)); END }
EXP i32 Storage6CheckKey(void *st, const u16 *key, u32 kb, u8 *valid, u32 *actual) {
  u8 k[128], c[32];
  BEGIN GETS
  if (actual) *actual = s->enc;
  if (valid) *valid = !s->enc || (!derive(s, s->enc, (const u8*)key, kb, s->salt, k, c) && !memcmp(c, s->check, 32));
  END
}
EXP i32 Storage6SetFileEncryption(void *st, const u16 *name, const u16 *ok, u32 ob, u8 ne, const u16 *nk, u32 nb) {
  BEGIN OPENS WRS
  Node *n; TRY(find(s, name, 1, &n));
  if (n->attrs & A_DIR) RET(-24);
  TRY(fkey(s, n, ok, ob));
  TRY(load(s, n));
  TRY(fsetenc(s, n, ne, nk, nb));
  n->t[T_CHG] = now_ft(); s->dirty = 1;
  END
}
EXP i32 Storage6CheckFileKey(void *st, const u16 *name, const u16 *key, u32 kb, u8 *valid) {
  u8 k[128], c[32];
  BEGIN OPENS
  Node *n; TRY(find(s, name, 1, &n));
  if (valid) *valid = !n->enc || (!derive(s, n->enc, (const u8*)key, kb, n->salt, k, c) && !memcmp(c, n->check, 32));
  END
}
EXP i32 Storage6SetFileCompression(void *st, const u16 *name, u32 comp, u32 level, u32 ppc, const u16 *key, u32 kb) {
  BEGIN OPENS WRS
  Node *n; TRY(find(s, name, 1, &n));
  if (n->attrs & A_DIR) RET(-24);
  if (comp == 1) comp = 3;
  if (comp > 4) RET(-24);
  if (comp == 2 && !(s->zc && s->zd)) RET(-32);
  TRY(fkey(s, n, key, kb));
  TRY(load(s, n));
  n->comp = comp; n->level = level; n->ppc = ppc;
  n->attrs = comp ? n->attrs | A_COMPR : n->attrs & ~A_COMPR;
  n->t[T_CHG] = now_ft(); s->dirty = 1;
  END
}

/* ---------- files as streams ---------- */
static i32 fhopen(Sto *s, Node *n, int r, int w, int dr, int dw, void **f) {
  Fh *h = calloc(1, sizeof *h);
  h->s = s; h->n = n; h->r = r; h->w = w; h->dr = dr; h->dw = dw;
  if (!(h->h = hnew(HF, h))) { free(h); return -19; }
  *f = h->h; return 0;
}
static i32 openex(Sto *s, Node *n, int re, int we, int dr, int dw, int tr, const u16 *key, u32 kb, void **f) {
  i32 r;
  if (n->attrs & A_DIR) return -5;
  if ((we || tr) && s->ro) return -17;
  if ((we || tr) && (n->attrs & A_RDONLY)) return -31;
  for (int i = 0; i < MAXH; i++) if (hobj[i] && hkind[i] == HF) {
    Fh *o = hobj[i];
    if (o->n == n && ((re && o->dr) || (we && o->dw) || (dr && o->r) || (dw && o->w))) return -10;
  }
  if ((r = fkey(s, n, key, kb)) || (r = load(s, n))) return r;
  if (tr && n->size) { n->size = 0; n->t[T_MOD] = n->t[T_CHG] = now_ft(); s->dirty = 1; }
  if (s->atime && !s->ro) { n->t[T_ACC] = now_ft(); s->dirty = 1; }
  return fhopen(s, n, re, we, dr, dw, f);
}
EXP i32 Storage6CreateFile(void *st, const u16 *name, u8 re, u8 we, u8 dr, u8 dw, u8 oe, u8 tr, u32 attrs, u32 mode, u32 owner, u32 group,
                           u8 enc, const u16 *key, u32 kb, u8 comp, u8 level, u8 ppc, void **f) {
  BEGIN OPENS
  Node *n, *par; const u16 *ln; u32 lnl; u16 *keep = NULL;
  if (f) *f = NULL;
  i32 r = lookup(s, name, wl(name), 1, 0, &n, &par, &ln, &lnl);
  if (!r) {
    if (n->attrs & A_DIR) RET(-5);
    if (oe) RET(openex(s, n, re, we, dr, dw, tr, key, kb, f));
    if (!tr) RET(-5);
    WRS
    if (isopen(n)) RET(-10);
    par = n->parent; keep = wdup(n->name, n->nlen); ln = keep; lnl = n->nlen;
  } else if (r != -8) RET(r);
  if (!par || badname(ln, lnl)) { free(keep); RET(-13); }
  if (s->ro) { free(keep); RET(-17); }
  if (comp == 1) comp = 3;
  u8 e = enc == 1 ? 2 : enc;
  if (!kb || !key) e = 0;
  r = comp > 4 || (e && !ksize(e)) ? -24 : comp == 2 && !(s->zc && s->zd) ? -32 : e && e != 2 && !(s->ce && s->cd) ? -18 : room(s, 256);
  if (r) { free(keep); RET(r); }
  if (keep) { detach(n); nfree(n); }
  Node *c = mknode(s, par, ln, lnl, (attrs & A_USER) | A_FILE);
  free(keep);
  c->mode = mode; c->owner = owner; c->group = group; c->comp = comp; c->level = level; c->ppc = ppc;
  if (comp) c->attrs |= A_COMPR;
  if ((r = fsetenc(s, c, e, key, kb))) { detach(c); nfree(c); RET(r); }
  s->dirty = 1;
  RET(fhopen(s, c, re, we, dr, dw, f));
  END
}
EXP i32 Storage6OpenFile(void *st, const u16 *name, u8 re, u8 we, u8 dr, u8 dw, u8 tr, const u16 *key, u32 kb, void **f) {
  BEGIN OPENS
  Node *n;
  if (f) *f = NULL;
  TRY(find(s, name, 1, &n));
  RET(openex(s, n, re, we, dr, dw, tr, key, kb, f));
  END
}
EXP i32 Storage6OpenRootData(void *st, void **f) { BEGIN OPENS TRY(load(s, s->rd)); RET(fhopen(s, s->rd, 1, !s->ro, 0, 0, f)); END }
#define GETF Fh *h = hget(HF, f); if (!h) RET(-29); Node *n = h->n; Sto *s = h->s;
EXP i32 Storage6ReadFile(void *f, void *buf, i32 size, u32 *got) {
  BEGIN
  if (got) *got = 0;
  GETF
  if (size < 0) RET(-24);
  if (!h->r) RET(-31);
  if (h->pos >= n->size || !size) RET(0);
  u64 k = n->size - h->pos < (u64)size ? n->size - h->pos : (u64)size;
  memcpy(buf, n->data + h->pos, k); h->pos += k;
  if (got) *got = (u32)k;
  if (s->atime && !s->ro) n->t[T_ACC] = now_ft();
  END
}
EXP i32 Storage6WriteFile(void *f, const void *buf, i32 size, u32 *put) {
  BEGIN
  if (put) *put = 0;
  GETF
  if (size < 0) RET(-24);
  if (!h->w) RET(-31);
  if (s->ro) RET(-17);
  if (!size) RET(0);
  u64 end = h->pos + (u64)size;
  if (end > n->size) { TRY(room(s, end - n->size)); TRY(grow(n, end)); n->size = end; }
  memcpy(n->data + h->pos, buf, size); h->pos = end;
  n->t[T_MOD] = n->t[T_CHG] = now_ft(); s->dirty = 1;
  if (put) *put = (u32)size;
  END
}
EXP i32 Storage6SeekFile(void *f, i64 off, u16 origin, u64 *pos) {
  BEGIN GETF
  (void)s;
  i64 base = origin == 1 ? (i64)h->pos : origin == 2 ? (i64)n->size : 0;
  if (origin > 2) RET(-24);
  if (base + off < 0) RET(-11);
  h->pos = base + off;
  if (pos) *pos = h->pos;
  END
}
EXP i32 Storage6TellFile(void *f, u64 *pos) { BEGIN GETF (void)s; (void)n; if (pos) *pos = h->pos; END }
EXP i32 Storage6GetFileSize(void *f, u64 *size) { BEGIN GETF (void)s; if (size) *size = n->size; END }
EXP i32 Storage6SetFileSize(void *f, u64 size) {
  BEGIN GETF
  if (!h->w) RET(-31);
  if (s->ro) RET(-17);
  if (size > n->size) { TRY(room(s, size - n->size)); TRY(grow(n, size)); }
  n->size = size; n->t[T_MOD] = n->t[T_CHG] = now_ft(); s->dirty = 1;
  END
}
EXP i32 Storage6FlushFile(void *f) { BEGIN GETF (void)n; if (s->dirty) RET(save(s)); END }
EXP i32 Storage6CloseFile(void *f) { BEGIN GETF (void)s; (void)n; hdel(h->h); free(h); END }

/* ---------- names, folders, links ---------- */
EXP i32 Storage6FileExists(void *st, const u16 *name, u8 fl, u8 *ex) {
  BEGIN OPENS
  Node *n; i32 r = find(s, name, fl, &n);
  if (ex) *ex = !r;
  if (r != -8 && r != -9 && r != -20) RET(r);
  END
}
static i32 delnode(Sto *s, Node *n) {
  if (!n->parent) return -24;
  if (isopen(n)) return -10;
  detach(n); nfree(n); s->dirty = 1;
  return 0;
}
EXP i32 Storage6DeleteFile(void *st, const u16 *name) {
  BEGIN OPENS WRS
  Node *n; TRY(find(s, name, 0, &n));
  if (n->attrs & A_RDONLY) RET(-10);
  if (n->kids) RET(-28);
  RET(delnode(s, n));
  END
}
EXP i32 Storage6MoveFile(void *st, const u16 *from, const u16 *to, u8 del) {
  BEGIN OPENS WRS
  Node *n, *t, *par; const u16 *ln; u32 lnl;
  TRY(find(s, from, 0, &n));
  if (!n->parent) RET(-24);
  if (isopen(n)) RET(-10);
  i32 r = lookup(s, to, wl(to), 0, 0, &t, &par, &ln, &lnl);
  if (!r && t != n) {
    if (!del) RET(-5);
    if (under(n, t)) RET(-24);
    TRY(delnode(s, t));
  } else if (r && r != -8) RET(r);
  if (!par || badname(ln, lnl)) RET(-13);
  if (under(par, n)) RET(-24);
  u16 *nm = wdup(ln, lnl);
  detach(n); free(n->name); n->name = nm; n->nlen = lnl; attach(par, n);
  n->t[T_CHG] = now_ft(); s->dirty = 1;
  END
}
EXP i32 Storage6CreateDirectory(void *st, const u16 *dir, u32 mode, u32 owner, u32 group) {
  BEGIN OPENS WRS
  Node *n, *par; const u16 *ln; u32 lnl;
  i32 r = lookup(s, dir, wl(dir), 1, 0, &n, &par, &ln, &lnl);
  if (!r) RET(-5);
  if (r != -8) RET(r);
  if (badname(ln, lnl)) RET(-13);
  TRY(room(s, 256));
  n = mknode(s, par, ln, lnl, A_DIR); n->mode = mode; n->owner = owner; n->group = group; s->dirty = 1;
  END
}
EXP i32 Storage6ForceCreateDirectories(void *st, const u16 *path, u32 mode, u32 owner, u32 group) {
  BEGIN OPENS WRS
  u32 len = wl(path);
  for (u32 e = 1; e <= len; e++) {
    if (e < len && path[e] != s->sep) continue;
    Node *n, *par; const u16 *ln; u32 lnl;
    i32 r = lookup(s, path, e, 1, 0, &n, &par, &ln, &lnl);
    if (!r) { if (!(n->attrs & A_DIR)) RET(-5); continue; }
    if (r != -8) RET(r);
    if (badname(ln, lnl)) RET(-13);
    TRY(room(s, 256));
    n = mknode(s, par, ln, lnl, A_DIR); n->mode = mode; n->owner = owner; n->group = group; s->dirty = 1;
  }
  END
}
EXP i32 Storage6DeleteDirectory(void *st, const u16 *dir) {
  BEGIN OPENS WRS
  Node *n; TRY(find(s, dir, 0, &n));
  if (!(n->attrs & A_DIR)) RET(-9);
  if (n->kids) RET(-28);
  RET(delnode(s, n));
  END
}
EXP i32 Storage6IsDirectoryEmpty(void *st, const u16 *dir, u8 *empty) {
  BEGIN OPENS
  Node *n; TRY(find(s, dir, 1, &n));
  if (!(n->attrs & A_DIR)) RET(-9);
  if (empty) *empty = !n->kids;
  END
}
EXP i32 Storage6Link(void *st, const u16 *link, const u16 *dest, u32 mode, u32 owner, u32 group) {
  BEGIN OPENS WRS
  Node *n, *par; const u16 *ln; u32 lnl;
  i32 r = lookup(s, link, wl(link), 0, 0, &n, &par, &ln, &lnl);
  if (!r) RET(-5);
  if (r != -8) RET(r);
  if (badname(ln, lnl) || !wl(dest)) RET(-13);
  TRY(room(s, 256 + 2 * (u64)wl(dest)));
  n = mknode(s, par, ln, lnl, A_LINK); n->mode = mode; n->owner = owner; n->group = group;
  n->llen = wl(dest); n->link = wdup(dest, n->llen); s->dirty = 1;
  END
}
EXP i32 Storage6GetLinkDestination(void *st, const u16 *link, u16 *buf, u32 *bytes) {
  BEGIN OPENS
  Node *n; TRY(find(s, link, 0, &n));
  if (!(n->attrs & A_LINK)) RET(-21);
  u32 need = n->llen * 2;
  if (!buf || !bytes || *bytes < need) { if (bytes) *bytes = need; RET(-22); }
  memcpy(buf, n->link, need); buf[n->llen] = 0; *bytes = need;
  END
}

/* ---------- search ---------- */
static void fill(Sto *s, SRec *rec, Node *n, const u16 *full, u32 fl, u32 flags) {
  void *h = rec->h;
  memset(rec, 0, sizeof *rec); rec->h = h;
  rec->id = n->id; rec->attrs = n->attrs; rec->mode = n->mode; rec->owner = n->owner; rec->group = n->group;
  memcpy(rec->t, n->t, sizeof n->t);
  rec->size = n->size; rec->alloc = (n->size + s->page - 1) / s->page * s->page;
  rec->csize = n->comp || n->enc ? n->stored : n->size;
  rec->msize = 64 + (u64)n->nlen * 2 + (u64)n->llen * 2;
  for (Tag *t = n->tags; t; t = t->next) rec->msize += 8 + (u64)t->nlen * 2 + t->len;
  rec->enc = n->enc; rec->comp = n->comp; rec->level = n->level; rec->ppc = n->ppc;
  const u16 *nm = n->parent ? n->name : full; u32 nl = n->parent ? n->nlen : fl;
  if (flags & 0x100) {
    if (flags & 1) rec->namea = ia(nm, nl);
    if (flags & 2) rec->fulla = ia(full, fl);
    if ((flags & 0x40) && n->link) rec->linka = ia(n->link, n->llen);
  } else {
    if (flags & 1) rec->name = iw(nm, nl);
    if (flags & 2) rec->full = iw(full, fl);
    if ((flags & 0x40) && n->link) rec->link = iw(n->link, n->llen);
  }
}
static void qadd(Srch *q, Sto *s, Node *n) {
  q->paths = realloc(q->paths, sizeof(u16*) * (q->cnt + 1)); q->plen = realloc(q->plen, 4 * (q->cnt + 1));
  q->paths[q->cnt] = fullpath(s, n, &q->plen[q->cnt]); q->cnt++;
}
static i32 snext(Srch *q, SRec *rec) {
  while (q->cur < q->cnt) {
    Node *n; u32 i = q->cur++;
    if (!lookup(q->s, q->paths[i], q->plen[i], 0, 0, &n, NULL, NULL, NULL)) { rec->h = q->h; fill(q->s, rec, n, q->paths[i], q->plen[i], q->fl); return 0; }
  }
  return -12;
}
static i32 sstart(Sto *s, Srch *q, SRec *rec, u32 fl) {
  rec->h = NULL;
  q->s = s; q->fl = fl;
  if (!q->cnt || !(q->h = hnew(HQ, q))) {
    for (u32 j = 0; j < q->cnt; j++) free(q->paths[j]);
    i32 r = q->cnt ? -19 : -12;
    free(q->paths); free(q->plen); free(q); return r;
  }
  rec->h = q->h;
  return snext(q, rec);
}
static void collect(Sto *s, Srch *q, Node *d, const u16 *pat, u32 pl, u32 am, int rec) {
  for (Node *c = d->kids; c; c = c->next) {
    if (!(c->attrs & A_SECRET) && (c->attrs & am) && wmatch(s->cs, pat, pl, c->name, c->nlen)) qadd(q, s, c);
    if (rec && (c->attrs & A_DIR)) collect(s, q, c, pat, pl, am, rec);
  }
}
EXP i32 Storage6FindFirst(void *st, const u16 *mask, u32 am, u32 fl, SRec *rec) {
  static const u16 star[] = { '*', 0 };
  BEGIN OPENS
  rec->h = NULL;
  u32 mn = wl(mask), k = mn, dl = 0;
  while (k && mask[k - 1] != s->sep) k--;
  if (k) dl = k - 1;
  const u16 *pat = mask ? mask + k : star; u32 pl = mn - k;
  if (!pl || (pl == 3 && pat[0] == '*' && pat[1] == '.' && pat[2] == '*')) { pat = star; pl = 1; }
  Node *d; TRY(lookup(s, mask, dl, 1, 0, &d, NULL, NULL, NULL));
  if (!(d->attrs & A_DIR)) RET(-9);
  Srch *q = calloc(1, sizeof *q);
  collect(s, q, d, pat, pl, am, (fl & 0x2000) != 0);
  RET(sstart(s, q, rec, fl));
  END
}
EXP i32 Storage6FindNext(void *st, SRec *rec) {
  BEGIN GETS
  (void)s;
  if (!rec->h) RET(-12);
  Srch *q = hget(HQ, rec->h);
  if (!q) RET(-29);
  RET(snext(q, rec));
  END
}
EXP i32 Storage6FindClose(void *st, SRec *rec) {
  (void)st;
  BEGIN
  Srch *q = rec ? hget(HQ, rec->h) : NULL;
  if (q) { hdel(q->h); for (u32 j = 0; j < q->cnt; j++) free(q->paths[j]); free(q->paths); free(q->plen); free(q); rec->h = NULL; }
  END
}
EXP i32 Storage6GetFileInfo(void *st, const u16 *name, u8 follow, u32 flags, SRec *rec) {
  BEGIN OPENS
  Node *n; u32 fl; TRY(find(s, name, follow, &n));
  u16 *full = fullpath(s, n, &fl);
  rec->h = NULL; fill(s, rec, n, full, fl, flags); free(full);
  END
}

/* query: parsed and evaluated together, one entry at a time (grammar at the top of this file) */
typedef struct { const u16 *p; u32 i, n; int err; Sto *s; Node *nd; } Q;
static int qid(u16 c) { return c == '_' || c == '.' || c == '-' || (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c > 127; }
static void qsp(Q *q) { while (q->i < q->n && (q->p[q->i] == ' ' || q->p[q->i] == '\t')) q->i++; }
static int qkw(Q *q, const char *kw) {
  u32 l = strlen(kw);
  qsp(q);
  if (q->i + l > q->n) return 0;
  for (u32 j = 0; j < l; j++) if (fold(q->p[q->i + j]) != (u16)kw[j]) return 0;
  if (q->i + l < q->n && qid(q->p[q->i + l])) return 0;
  q->i += l; return 1;
}
static Tag *tfind(Sto *s, Node *n, int named, u16 id, const u16 *nm, u32 nl) {
  for (Tag *t = n->tags; t; t = t->next)
    if (t->named == named && (named ? weq(s->cs, t->name, t->nlen, nm, nl) : t->id == id)) return t;
  return NULL;
}
static int qcmp(Q *q) {
  u16 nm[256]; u32 nl = 0, vl = 0; int op = 0, vt = 0, c = 0; i64 vn = 0; u16 vs[1024];
  qsp(q);
  if (q->i < q->n && q->p[q->i] == '"') {
    for (q->i++; q->i < q->n && q->p[q->i] != '"'; q->i++) if (nl < 256) nm[nl++] = q->p[q->i];
    if (q->i++ >= q->n) q->err = 1;
  } else while (q->i < q->n && qid(q->p[q->i])) { if (nl < 256) nm[nl++] = q->p[q->i]; q->i++; }
  if (!nl) { q->err = 1; return 0; }
  Tag *t = tfind(q->s, q->nd, 1, 0, nm, nl);
  qsp(q);
  const u16 *p = q->p + q->i; u32 left = q->n - q->i;
  if (left >= 2 && p[0] == '=' && p[1] == '=') { op = 1; q->i += 2; }
  else if (left >= 2 && ((p[0] == '!' && p[1] == '=') || (p[0] == '<' && p[1] == '>'))) { op = 2; q->i += 2; }
  else if (left >= 2 && p[0] == '<' && p[1] == '=') { op = 4; q->i += 2; }
  else if (left >= 2 && p[0] == '>' && p[1] == '=') { op = 6; q->i += 2; }
  else if (left && p[0] == '=') { op = 1; q->i++; }
  else if (left && p[0] == '<') { op = 3; q->i++; }
  else if (left && p[0] == '>') { op = 5; q->i++; }
  if (!op) return t != NULL;
  qsp(q);
  if (q->i < q->n && q->p[q->i] == '\'') {
    vt = 2;
    for (q->i++;; q->i++) {
      if (q->i >= q->n) { q->err = 1; break; }
      if (q->p[q->i] == '\'') { if (q->i + 1 < q->n && q->p[q->i + 1] == '\'') q->i++; else { q->i++; break; } }
      if (vl < 1024) vs[vl++] = q->p[q->i];
    }
  } else if (qkw(q, "true")) { vt = 1; vn = 1; }
  else if (qkw(q, "false")) vt = 1;
  else {
    int neg = q->i < q->n && q->p[q->i] == '-', dig = 0;
    if (neg) q->i++;
    while (q->i < q->n && q->p[q->i] >= '0' && q->p[q->i] <= '9') { vn = vn * 10 + (q->p[q->i++] - '0'); dig = 1; }
    if (!dig) { q->err = 1; return 0; }
    vt = 3; if (neg) vn = -vn;
  }
  if (!t) return 0;
  if (vt == 2 && (t->type == 2 || t->type == 5)) {
    u16 *tv; u32 tl; char *a = NULL;
    if (t->type == 2) { tv = (u16*)t->d; tl = t->len / 2; }
    else {  /* ANSI tags hold UTF-8 bytes: compare them with the text's UTF-8 bytes */
      char *v8 = u8of(vs, vl);
      tv = malloc((size_t)t->len * 2 + 2); a = (char*)tv;
      for (tl = 0; tl < t->len; tl++) tv[tl] = t->d[tl];
      for (vl = 0; v8[vl] && vl < 1024; vl++) vs[vl] = (u8)v8[vl];
      free(v8);
    }
    for (u32 j = 0; !c && (j < tl || j < vl); j++) {
      int x = j < tl ? (q->s->cs ? tv[j] : fold(tv[j])) : -1, y = j < vl ? (q->s->cs ? vs[j] : fold(vs[j])) : -1;
      c = x < y ? -1 : x > y;
    }
    free(a);
  } else if ((vt == 3 && (t->type == 3 || t->type == 4 || t->type == 1)) || (vt == 1 && t->type == 1)) {
    i64 x = 0;
    if (t->type == 1) x = t->len && t->d[0]; else if (t->len == 8) memcpy(&x, t->d, 8);
    c = x < vn ? -1 : x > vn;
  } else return 0;
  switch (op) { case 1: return !c; case 2: return c != 0; case 3: return c < 0; case 4: return c <= 0; case 5: return c > 0; default: return c >= 0; }
}
static int qexpr(Q *q);
static int qun(Q *q) {
  if (qkw(q, "not")) return !qun(q);
  qsp(q);
  if (q->i < q->n && q->p[q->i] == '(') {
    q->i++; int v = qexpr(q); qsp(q);
    if (q->i < q->n && q->p[q->i] == ')') q->i++; else q->err = 1;
    return v;
  }
  return qcmp(q);
}
static int qand(Q *q) { int v = qun(q); while (!q->err && qkw(q, "and")) { int w = qun(q); v = v && w; } return v; }
static int qexpr(Q *q) { int v = qand(q); while (!q->err && qkw(q, "or")) { int w = qand(q); v = v || w; } return v; }
static int qmatch(Sto *s, const u16 *qs, Node *n) {
  Q q = { qs, 0, wl(qs), 0, s, n };
  int v = qexpr(&q); qsp(&q);
  return q.err || q.i != q.n ? -1 : v;
}
static int qcollect(Sto *s, Srch *q, Node *d, const u16 *qs, int rec) {
  for (Node *c = d->kids; c; c = c->next) {
    int m = qmatch(s, qs, c);
    if (m < 0) return -1;
    if (m && !(c->attrs & A_SECRET)) qadd(q, s, c);
    if (rec && (c->attrs & A_DIR) && qcollect(s, q, c, qs, rec)) return -1;
  }
  return 0;
}
EXP i32 Storage6FindByQueryFirst(void *st, const u16 *dir, const u16 *query, u32 fqf, SRec *rec) {
  BEGIN OPENS
  rec->h = NULL;
  Node *d; TRY(find(s, dir, 1, &d));
  if (!(d->attrs & A_DIR)) RET(-9);
  if (qmatch(s, query, d) < 0) RET(-24);
  Srch *q = calloc(1, sizeof *q);
  qcollect(s, q, d, query, fqf & 1);
  RET(sstart(s, q, rec, 0x6F));
  END
}

/* ---------- attributes and times ---------- */
EXP i32 Storage6SetFileProperties(void *st, const u16 *name, u8 follow, u32 fp, u32 attrs, u32 mode, u32 owner, u32 group,
                                  i64 cre, i64 mod, i64 acc, i64 chg, i64 arc) {
  BEGIN OPENS WRS
  Node *n; TRY(find(s, name, follow, &n));
  i64 tv[5] = { cre, mod, acc, chg, arc };
  if (fp & 1) n->attrs = (n->attrs & ~A_USER) | (attrs & A_USER);
  if (fp & 2) n->mode = mode;
  if (fp & 4) n->owner = owner;
  if (fp & 8) n->group = group;
  for (int i = 0; i < 5; i++) if (fp & (0x10u << i)) n->t[i] = tv[i];
  s->dirty = 1;
  END
}

/* ---------- tags ---------- */
static i32 tset(Sto *s, Node *n, int named, u16 id, const u16 *nm, u8 type, const void *d, u32 len) {
  u32 nl = wl(nm);
  if (named && !nl) return -13;
  Tag *t = tfind(s, n, named, id, nm, nl);
  if (!t) {
    i32 r = room(s, 16 + (u64)nl * 2 + len);
    if (r) return r;
    t = calloc(1, sizeof *t); t->named = named; t->id = id;
    if (named) { t->name = wdup(nm, nl); t->nlen = nl; }
    t->next = n->tags; n->tags = t;
  }
  free(t->d); t->d = malloc(len ? len : 1); if (len) memcpy(t->d, d, len);
  t->len = len; t->type = type; s->dirty = 1;
  return 0;
}
#define TAGNODE OPENS Node *n; TRY(find(s, name, 1, &n));
EXP i32 Storage6SetFileTag(void *st, const u16 *name, u16 id, const u8 *d, u32 len) { BEGIN TAGNODE WRS RET(tset(s, n, 0, id, NULL, 0, d, len)); END }
EXP i32 Storage6GetFileTagSize(void *st, const u16 *name, u16 id, u8 *ex, u32 *size) {
  BEGIN
  if (ex) *ex = 0;
  if (size) *size = 0;
  TAGNODE
  Tag *t = tfind(s, n, 0, id, NULL, 0);
  if (t) { if (ex) *ex = 1; if (size) *size = t->len; }
  END
}
EXP i32 Storage6GetFileTag(void *st, const u16 *name, u16 id, u8 *d, u32 *size) {
  BEGIN TAGNODE
  Tag *t = tfind(s, n, 0, id, NULL, 0);
  if (!t) RET(-27);
  if (!t->len) { if (size) *size = 0; RET(0); }
  if (!d || !size || *size < t->len) { if (size) *size = t->len; RET(-22); }
  memcpy(d, t->d, t->len); *size = t->len;
  END
}
EXP i32 Storage6DeleteFileTag(void *st, const u16 *name, u16 id) {
  BEGIN TAGNODE WRS
  for (Tag **pp = &n->tags; *pp; pp = &(*pp)->next)
    if (!(*pp)->named && (*pp)->id == id) { Tag *t = *pp; *pp = t->next; free(t->d); free(t); s->dirty = 1; RET(0); }
  RET(-27);
  END
}
EXP i32 Storage6DeleteFileTagByName(void *st, const u16 *name, const u16 *tag) {
  BEGIN TAGNODE WRS
  for (Tag **pp = &n->tags; *pp; pp = &(*pp)->next)
    if ((*pp)->named && weq(s->cs, (*pp)->name, (*pp)->nlen, tag, wl(tag))) { Tag *t = *pp; *pp = t->next; free(t->name); free(t->d); free(t); s->dirty = 1; RET(0); }
  RET(-27);
  END
}
EXP i32 Storage6GetFileTagDataType(void *st, const u16 *name, const u16 *tag, u8 *ex, u8 *type) {
  BEGIN
  if (ex) *ex = 0;
  if (type) *type = 0;
  TAGNODE
  Tag *t = tfind(s, n, 1, 0, tag, wl(tag));
  if (t) { if (ex) *ex = 1; if (type) *type = t->type; }
  END
}
EXP i32 Storage6SetFileTagAsBool(void *st, const u16 *name, const u16 *tag, u8 v) { v = v != 0; BEGIN TAGNODE WRS RET(tset(s, n, 1, 0, tag, 1, &v, 1)); END }
EXP i32 Storage6SetFileTagAsString(void *st, const u16 *name, const u16 *tag, const u16 *v) { BEGIN TAGNODE WRS RET(tset(s, n, 1, 0, tag, 2, v, wl(v) * 2)); END }
EXP i32 Storage6SetFileTagAsDateTime(void *st, const u16 *name, const u16 *tag, i64 v) { BEGIN TAGNODE WRS RET(tset(s, n, 1, 0, tag, 3, &v, 8)); END }
EXP i32 Storage6SetFileTagAsNumber(void *st, const u16 *name, const u16 *tag, i64 v) { BEGIN TAGNODE WRS RET(tset(s, n, 1, 0, tag, 4, &v, 8)); END }
EXP i32 Storage6SetFileTagAsAnsiString(void *st, const u16 *name, const u16 *tag, const char *v) {
  BEGIN TAGNODE WRS RET(tset(s, n, 1, 0, tag, 5, v, v ? strlen(v) : 0)); END
}
#define TAGGET(ty) TAGNODE Tag *t = tfind(s, n, 1, 0, tag, wl(tag)); if (!t) RET(-27); if (t->type != (ty)) RET(-24);
EXP i32 Storage6GetFileTagAsBool(void *st, const u16 *name, const u16 *tag, u8 *v) { BEGIN TAGGET(1) if (v) *v = t->len && t->d[0]; END }
EXP i32 Storage6GetFileTagAsDateTime(void *st, const u16 *name, const u16 *tag, i64 *v) { BEGIN TAGGET(3) if (v) memcpy(v, t->d, 8); END }
EXP i32 Storage6GetFileTagAsNumber(void *st, const u16 *name, const u16 *tag, i64 *v) { BEGIN TAGGET(4) if (v) memcpy(v, t->d, 8); END }
EXP i32 Storage6GetFileTagAsString(void *st, const u16 *name, const u16 *tag, u16 *buf, u32 *units) {
  BEGIN TAGGET(2)
  u32 n2 = t->len / 2;
  if (!n2) { if (units) *units = 0; RET(0); }
  if (!buf || !units || *units < n2) { if (units) *units = n2; RET(-22); }
  memcpy(buf, t->d, t->len); buf[n2] = 0; *units = n2;
  END
}
EXP i32 Storage6GetFileTagAsAnsiString(void *st, const u16 *name, const u16 *tag, char *buf, u32 *bytes) {
  BEGIN TAGGET(5)
  if (!t->len) { if (bytes) *bytes = 0; RET(0); }
  if (!buf || !bytes || *bytes < t->len) { if (bytes) *bytes = t->len; RET(-22); }
  memcpy(buf, t->d, t->len); buf[t->len] = 0; *bytes = t->len;
  END
}
