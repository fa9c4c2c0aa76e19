/* Stand-in for regcore_telvodor_cpu, the native image registration of TelvoDor keyframes, which is
   not here. Two 320 x 320 grey images are loaded into slots, normalised (zero mean, unit variance)
   into algorithm slots, and Reg finds the shift of one against the reference by a plain search:
   every shift of +-64 px on a 4x smaller image, then +-4 px around the best at full size. It
   answers x, y (px), th (always 0: no rotation search) and the score, the normalised correlation
   x 100, as four floats. */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#define N 320
#define S 4
#define M (N / S)

typedef struct
{
    unsigned char image[2][N * N];
    float algo[2][N * N];
    float small[2][M * M];
    int reference;
} core;

const char *Version(void) { return "regcore_telvodor_cpu stand-in 1"; }

void *CreateRegCore(void) { return calloc(1, sizeof(core)); }

void InitRegOnly(void *handle) { memset(handle, 0, sizeof(core)); }

void *LoadRegImage(void *handle, const unsigned char *image, int regIndex)
{
    core *c = handle;
    memcpy(c->image[regIndex & 1], image, N * N);
    return c->image[regIndex & 1];
}

static void normalise(float *v, int n)
{
    double mean = 0, var = 0;
    for (int i = 0; i < n; i++) mean += v[i];
    mean /= n;
    for (int i = 0; i < n; i++) var += (v[i] - mean) * (v[i] - mean);
    double sd = sqrt(var / n) + 1e-6;
    for (int i = 0; i < n; i++) v[i] = (float)((v[i] - mean) / sd);
}

void *Preprocess(void *handle, int regIndex, int algoIndex)
{
    core *c = handle;
    float *a = c->algo[algoIndex & 1], *s = c->small[algoIndex & 1];
    for (int i = 0; i < N * N; i++) a[i] = c->image[regIndex & 1][i];
    for (int y = 0; y < M; y++)
        for (int x = 0; x < M; x++)
        {
            float sum = 0;
            for (int j = 0; j < S; j++)
                for (int i = 0; i < S; i++) sum += a[(y * S + j) * N + x * S + i];
            s[y * M + x] = sum;
        }
    normalise(a, N * N);
    normalise(s, M * M);
    return a;
}

void Set(void *handle, int algoIndex) { ((core *)handle)->reference = algoIndex & 1; }

/* Correlation of b shifted by (dx, dy) against a, over the overlap, which must cover a quarter. */
static float correlate(const float *a, const float *b, int n, int dx, int dy)
{
    int x0 = dx > 0 ? dx : 0, x1 = dx < 0 ? n + dx : n, y0 = dy > 0 ? dy : 0, y1 = dy < 0 ? n + dy : n;
    if ((x1 - x0) * 2 < n || (y1 - y0) * 2 < n) return -1;
    double sum = 0;
    for (int y = y0; y < y1; y++)
        for (int x = x0; x < x1; x++) sum += a[y * n + x] * b[(y - dy) * n + x - dx];
    return (float)(sum / ((x1 - x0) * (y1 - y0)));
}

void Reg(void *handle, int algoIndex, unsigned char *output)
{
    core *c = handle;
    int r = c->reference, m = algoIndex & 1;
    float best = -2;
    int bx = 0, by = 0;
    for (int dy = -64 / S; dy <= 64 / S; dy++)
        for (int dx = -64 / S; dx <= 64 / S; dx++)
        {
            float v = correlate(c->small[r], c->small[m], M, dx, dy);
            if (v > best) { best = v; bx = dx; by = dy; }
        }
    int cx = bx * S, cy = by * S;
    best = -2;
    for (int dy = cy - S; dy <= cy + S; dy++)
        for (int dx = cx - S; dx <= cx + S; dx++)
        {
            float v = correlate(c->algo[r], c->algo[m], N, dx, dy);
            if (v > best) { best = v; bx = dx; by = dy; }
        }
    float result[4] = { (float)bx, (float)by, 0, best * 100 };
    memcpy(output, result, sizeof result);
}
