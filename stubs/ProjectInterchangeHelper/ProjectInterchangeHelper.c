/* Stand-in for the Windows library ProjectInterchangeHelper.dll (not here): reads the facts the
 * interchange exporters ask for from the media file itself -- the audio tracks and their channels
 * (WAV "fmt " chunk, QuickTime/MP4 sound sample descriptions), whether the file is a QuickTime
 * movie (by its header) and the start timecode frame (QuickTime "tmcd" sample). -1 = not known. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <stdlib.h>

#define MAX_UNITS 4096

/* The path arrives as UTF-16 units; the caller's array is not always NUL-terminated, so the
 * longest prefix that names a file that opens is taken. */
static FILE *open_path(const uint16_t *units)
{
    int n = 0;
    while (n < MAX_UNITS && units[n] != 0) n++;
    char *utf8 = malloc((size_t)n * 3 + 1);
    if (!utf8) return NULL;
    for (int len = n; len > 0; len--) {
        int o = 0;
        for (int i = 0; i < len; i++) {
            uint32_t c = units[i];
            if (c >= 0xD800 && c < 0xDC00 && i + 1 < len && units[i + 1] >= 0xDC00 && units[i + 1] < 0xE000)
                c = 0x10000 + ((c - 0xD800) << 10) + (units[++i] - 0xDC00);
            if (c < 0x80) utf8[o++] = (char)c;
            else if (c < 0x800) { utf8[o++] = (char)(0xC0 | (c >> 6)); utf8[o++] = (char)(0x80 | (c & 0x3F)); }
            else if (c < 0x10000) { utf8[o++] = (char)(0xE0 | (c >> 12)); utf8[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); utf8[o++] = (char)(0x80 | (c & 0x3F)); }
            else { utf8[o++] = (char)(0xF0 | (c >> 18)); utf8[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); utf8[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); utf8[o++] = (char)(0x80 | (c & 0x3F)); }
        }
        utf8[o] = 0;
        FILE *f = fopen(utf8, "rb");
        if (f) { free(utf8); return f; }
    }
    free(utf8);
    return NULL;
}

static uint32_t be32(const unsigned char *p) { return ((uint32_t)p[0] << 24) | ((uint32_t)p[1] << 16) | ((uint32_t)p[2] << 8) | p[3]; }
static uint16_t be16(const unsigned char *p) { return (uint16_t)((p[0] << 8) | p[1]); }
static uint32_t le32(const unsigned char *p) { return p[0] | ((uint32_t)p[1] << 8) | ((uint32_t)p[2] << 16) | ((uint32_t)p[3] << 24); }
static uint16_t le16(const unsigned char *p) { return (uint16_t)(p[0] | (p[1] << 8)); }

/* Finds the child box of a type inside [start, end); returns its payload start and end. */
static int find_box(FILE *f, long start, long end, const char *type, long *pstart, long *pend)
{
    unsigned char h[16];
    long pos = start;
    while (pos + 8 <= end) {
        if (fseek(f, pos, SEEK_SET) != 0 || fread(h, 1, 8, f) != 8) return 0;
        uint64_t size = be32(h);
        long header = 8;
        if (size == 1) { if (fread(h + 8, 1, 8, f) != 8) return 0; size = ((uint64_t)be32(h + 8) << 32) | be32(h + 12); header = 16; }
        else if (size == 0) size = (uint64_t)(end - pos);
        if (size < (uint64_t)header || pos + (long)size > end) return 0;
        if (memcmp(h + 4, type, 4) == 0) { *pstart = pos + header; *pend = pos + (long)size; return 1; }
        pos += (long)size;
    }
    return 0;
}

static long file_size(FILE *f) { fseek(f, 0, SEEK_END); return ftell(f); }

/* The handler type of a 'trak' box ("soun", "vide", "tmcd", ...). */
static int track_handler(FILE *f, long ts, long te, char out[5], long *mdia_s, long *mdia_e)
{
    long hs, he;
    unsigned char h[12];
    if (!find_box(f, ts, te, "mdia", mdia_s, mdia_e)) return 0;
    if (!find_box(f, *mdia_s, *mdia_e, "hdlr", &hs, &he) || he - hs < 12) return 0;
    fseek(f, hs, SEEK_SET);
    if (fread(h, 1, 12, f) != 12) return 0;
    memcpy(out, h + 8, 4); out[4] = 0;
    return 1;
}

static int stbl_of(FILE *f, long ms, long me, long *ss, long *se)
{
    long ns, ne;
    return find_box(f, ms, me, "minf", &ns, &ne) && find_box(f, ns, ne, "stbl", ss, se);
}

static int wav_channels(FILE *f, int *channels)
{
    unsigned char h[12];
    fseek(f, 0, SEEK_SET);
    if (fread(h, 1, 12, f) != 12 || memcmp(h, "RIFF", 4) != 0 || memcmp(h + 8, "WAVE", 4) != 0) return -1;
    long pos = 12, end = file_size(f);
    while (pos + 8 <= end) {
        fseek(f, pos, SEEK_SET);
        if (fread(h, 1, 8, f) != 8) break;
        uint32_t size = le32(h + 4);
        if (memcmp(h, "fmt ", 4) == 0 && size >= 4) {
            unsigned char fmt[4];
            if (fread(fmt, 1, 4, f) != 4) break;
            channels[0] = le16(fmt + 2);
            return 1;
        }
        pos += 8 + size + (size & 1);
    }
    return -1;
}

static int mov_channels(FILE *f, int *channels)
{
    long ms, me, end = file_size(f);
    if (!find_box(f, 0, end, "moov", &ms, &me)) return -1;
    int tracks = 0;
    long pos = ms;
    long ts, te;
    while (tracks < 20 && find_box(f, pos, me, "trak", &ts, &te)) {
        char handler[5]; long ds, de, ss, se, sd_s, sd_e;
        unsigned char e[32];
        pos = te;
        if (!track_handler(f, ts, te, handler, &ds, &de) || strcmp(handler, "soun") != 0) continue;
        if (!stbl_of(f, ds, de, &ss, &se) || !find_box(f, ss, se, "stsd", &sd_s, &sd_e)) continue;
        /* stsd: version/flags(4) count(4), then the first sample entry: size(4) format(4)
         * reserved(6) data ref(2) version(2) revision(2) vendor(4) channels(2) */
        fseek(f, sd_s + 8, SEEK_SET);
        if (fread(e, 1, 26, f) != 26) continue;
        channels[tracks++] = be16(e + 24);
    }
    return tracks > 0 ? tracks : -1;
}

int GetTrackChannels(const uint16_t *path, int *channels)
{
    FILE *f = open_path(path);
    if (!f) return -1;
    int n = wav_channels(f, channels);
    if (n < 0) n = mov_channels(f, channels);
    fclose(f);
    return n;
}

/* 1 when the file is a QuickTime movie: an 'ftyp' box with the "qt  " brand, or (older files)
 * a first box that is one of QuickTime's own top-level atoms. */
int IsMovFile(const uint16_t *path)
{
    FILE *f = open_path(path);
    if (!f) return 0;
    unsigned char h[12];
    int res = 0;
    if (fread(h, 1, 12, f) == 12) {
        if (memcmp(h + 4, "ftyp", 4) == 0) res = memcmp(h + 8, "qt  ", 4) == 0;
        else res = memcmp(h + 4, "moov", 4) == 0 || memcmp(h + 4, "mdat", 4) == 0 || memcmp(h + 4, "wide", 4) == 0 || memcmp(h + 4, "free", 4) == 0;
    }
    fclose(f);
    return res;
}

/* The start timecode as a frame number: the first sample of the movie's 'tmcd' track. */
int GetStartTimeCode(const uint16_t *path)
{
    FILE *f = open_path(path);
    if (!f) return -1;
    long ms, me, ts, te, end = file_size(f), pos;
    int frame = -1;
    if (find_box(f, 0, end, "moov", &ms, &me)) {
        for (pos = ms; frame < 0 && find_box(f, pos, me, "trak", &ts, &te); pos = te) {
            char handler[5]; long ds, de, ss, se, cs, ce;
            unsigned char b[8];
            if (!track_handler(f, ts, te, handler, &ds, &de) || strcmp(handler, "tmcd") != 0) continue;
            if (!stbl_of(f, ds, de, &ss, &se)) continue;
            long offset = -1;
            if (find_box(f, ss, se, "stco", &cs, &ce)) { fseek(f, cs + 8, SEEK_SET); if (fread(b, 1, 4, f) == 4) offset = be32(b); }
            else if (find_box(f, ss, se, "co64", &cs, &ce)) { fseek(f, cs + 8, SEEK_SET); if (fread(b, 1, 8, f) == 8) offset = (long)(((uint64_t)be32(b) << 32) | be32(b + 4)); }
            if (offset >= 0 && fseek(f, offset, SEEK_SET) == 0 && fread(b, 1, 4, f) == 4) frame = (int)be32(b);
        }
    }
    fclose(f);
    return frame;
}
