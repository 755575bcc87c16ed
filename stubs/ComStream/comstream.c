/* Stand-in for the host's native COM IStream (the host hands one to 009 to save, load and
   interpolate filter parameters): a growable memory stream with an IStream vtable, so Mono's COM
   interop wraps it in a real COM object (the code calls Marshal.ReleaseComObject on it). */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct Stream Stream;
typedef struct { void *fn[14]; } Vtbl;
struct Stream { Vtbl *vt; int32_t refs; uint8_t *data; int64_t size, cap, pos; };
static const GUID IID_IUnknown = {0,0,0,{0xC0,0,0,0,0,0,0,0x46}};
static const GUID IID_IStream = {0x0c,0,0,{0xC0,0,0,0,0,0,0,0x46}};
static const GUID IID_ISequentialStream = {0x0c30a,0,0,{0xC0,0,0,0,0,0,0,0x46}};
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_NOTIMPL ((HRESULT)0x80004001)
static uint32_t AddRef(Stream *s) { return ++s->refs; }
static uint32_t Release(Stream *s) { int32_t r = --s->refs; if (r == 0) { free(s->data); free(s); } return r; }
static HRESULT QI(Stream *s, const GUID *iid, void **out) {
  if (!memcmp(iid, &IID_IUnknown, 16) || !memcmp(iid, &IID_IStream, 16) || !memcmp(iid, &IID_ISequentialStream, 16)) { *out = s; AddRef(s); return 0; }
  *out = 0; return E_NOINTERFACE; }
static HRESULT Read(Stream *s, void *pv, uint32_t cb, uint32_t *read) {
  int64_t n = s->size - s->pos; if (n < 0) n = 0; if (n > cb) n = cb;
  memcpy(pv, s->data + s->pos, (size_t)n); s->pos += n; if (read) *read = (uint32_t)n; return n < cb ? 1 : 0; }
static HRESULT Write(Stream *s, const void *pv, uint32_t cb, uint32_t *written) {
  if (s->pos + cb > s->cap) { int64_t c = (s->pos + cb) * 2; s->data = realloc(s->data, (size_t)c); s->cap = c; }
  memcpy(s->data + s->pos, pv, cb); s->pos += cb; if (s->pos > s->size) s->size = s->pos; if (written) *written = cb; return 0; }
static HRESULT Seek(Stream *s, int64_t move, uint32_t origin, uint64_t *newpos) {
  int64_t base = origin == 0 ? 0 : origin == 1 ? s->pos : s->size; s->pos = base + move; if (newpos) *newpos = (uint64_t)s->pos; return 0; }
static HRESULT SetSize(Stream *s, uint64_t n) { s->size = (int64_t)n; if (s->pos > s->size) s->pos = s->size; return 0; }
static HRESULT NotImpl(void) { return E_NOTIMPL; }
static HRESULT Commit(Stream *s, uint32_t f) { return 0; }
static Vtbl vtbl = {{ (void*)QI, (void*)AddRef, (void*)Release, (void*)Read, (void*)Write, (void*)Seek, (void*)SetSize,
  (void*)NotImpl, (void*)Commit, (void*)NotImpl, (void*)NotImpl, (void*)NotImpl, (void*)NotImpl, (void*)NotImpl }};
/* A new empty stream with one reference. */
void *ComStream_Create(void) { Stream *s = calloc(1, sizeof(Stream)); s->vt = &vtbl; s->refs = 1; return s; }
/* Bytes written so far (size). */
int64_t ComStream_Size(void *p) { return ((Stream*)p)->size; }
/* A new stream holding n bytes of data, positioned at its start. */
void *ComStream_CreateFrom(const void *data, int32_t n) {
  Stream *s = ComStream_Create(); uint32_t w; Write(s, data, (uint32_t)n, &w); s->pos = 0; return s; }
/* Copies the stream's bytes (ComStream_Size of them) to buf. */
void ComStream_CopyTo(void *p, void *buf) { Stream *s = p; memcpy(buf, s->data, (size_t)s->size); }
