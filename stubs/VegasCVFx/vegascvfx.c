/* Stand-in for the native VegasCVFx.ofx plug-in library (its two exported solvers only), built
 * here with gcc: the homography between point pairs (direct linear transform) and the
 * transformation parameters (x, y, rotation, scale, scaleY, shear) that carry four points
 * onto four others. */
#include <math.h>
#include <string.h>

/* Solves the n-by-n system a x = b (row-major a, partial pivoting); returns 0 when singular. */
static int solve(double *a, double *b, int n)
{
    for (int c = 0; c < n; c++) {
        int p = c;
        for (int r = c + 1; r < n; r++) if (fabs(a[r * n + c]) > fabs(a[p * n + c])) p = r;
        if (fabs(a[p * n + c]) < 1e-12) return 0;
        for (int k = 0; k < n; k++) { double t = a[c * n + k]; a[c * n + k] = a[p * n + k]; a[p * n + k] = t; }
        { double t = b[c]; b[c] = b[p]; b[p] = t; }
        for (int r = 0; r < n; r++) {
            if (r == c) continue;
            double f = a[r * n + c] / a[c * n + c];
            for (int k = c; k < n; k++) a[r * n + k] -= f * a[c * n + k];
            b[r] -= f * b[c];
        }
    }
    for (int c = 0; c < n; c++) b[c] /= a[c * n + c];
    return 1;
}

/* Moves the points' centroid to the origin and their mean distance to sqrt(2): t = {s, cx, cy}. */
static void normalise(const float *pts, int n, double *t)
{
    double cx = 0, cy = 0, d = 0;
    for (int i = 0; i < n; i++) { cx += pts[2 * i]; cy += pts[2 * i + 1]; }
    cx /= n; cy /= n;
    for (int i = 0; i < n; i++) d += hypot(pts[2 * i] - cx, pts[2 * i + 1] - cy);
    d /= n;
    t[0] = d > 0 ? sqrt(2.0) / d : 1.0; t[1] = cx; t[2] = cy;
}

/* h (row-major 3x3) maps each source point onto its target point: (x', y', 1) ~ h (x, y, 1).
 * Least squares over n >= 4 pairs with h33 = 1, in normalised coordinates. */
void calcHomography(float *source, float *target, float *h, int n)
{
    double ts[3], tt[3], ata[64], atb[8];
    memset(ata, 0, sizeof ata); memset(atb, 0, sizeof atb);
    normalise(source, n, ts); normalise(target, n, tt);
    for (int i = 0; i < n; i++) {
        double x = (source[2 * i] - ts[1]) * ts[0], y = (source[2 * i + 1] - ts[2]) * ts[0];
        double u = (target[2 * i] - tt[1]) * tt[0], v = (target[2 * i + 1] - tt[2]) * tt[0];
        double rows[2][9] = { { x, y, 1, 0, 0, 0, -u * x, -u * y, u }, { 0, 0, 0, x, y, 1, -v * x, -v * y, v } };
        for (int r = 0; r < 2; r++)
            for (int j = 0; j < 8; j++) {
                for (int k = 0; k < 8; k++) ata[j * 8 + k] += rows[r][j] * rows[r][k];
                atb[j] += rows[r][j] * rows[r][8];
            }
    }
    if (!solve(ata, atb, 8)) { memset(h, 0, 9 * sizeof(float)); h[0] = h[4] = h[8] = 1; return; }
    /* undo the normalisations: H = Tt^-1 * Hn * Ts */
    double hn[9] = { atb[0], atb[1], atb[2], atb[3], atb[4], atb[5], atb[6], atb[7], 1 };
    double s[9] = { ts[0], 0, -ts[0] * ts[1], 0, ts[0], -ts[0] * ts[2], 0, 0, 1 };
    double ti[9] = { 1 / tt[0], 0, tt[1], 0, 1 / tt[0], tt[2], 0, 0, 1 };
    double m[9], r[9];
    for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) {
        m[i * 3 + j] = 0;
        for (int k = 0; k < 3; k++) m[i * 3 + j] += hn[i * 3 + k] * s[k * 3 + j];
    }
    for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) {
        r[i * 3 + j] = 0;
        for (int k = 0; k < 3; k++) r[i * 3 + j] += ti[i * 3 + k] * m[k * 3 + j];
    }
    for (int i = 0; i < 9; i++) h[i] = (float)(r[i] / r[8]);
}

/* The affine transform closest (least squares) to the one carrying the four source points onto
 * the four target points, taken about the given centre and split into p = { x, y, rotation,
 * scale, scaleY, shear }: x and y are where the centre lands, as fractions of width and height;
 * the linear part is R(rotation, degrees) * [[scale, shear * scaleY], [0, scaleY]]. */
void calcTransformationParameter(int width, int height, float *source, float *centre, float *target, float *p)
{
    double us[2] = { 0, 0 }, ds[2] = { 0, 0 }, suu[4] = { 0, 0, 0, 0 }, sdu[4] = { 0, 0, 0, 0 };
    for (int i = 0; i < 4; i++) {
        us[0] += (source[2 * i] - centre[0]) / 4; us[1] += (source[2 * i + 1] - centre[1]) / 4;
        ds[0] += target[2 * i] / 4; ds[1] += target[2 * i + 1] / 4;
    }
    for (int i = 0; i < 4; i++) {
        double u[2] = { source[2 * i] - centre[0] - us[0], source[2 * i + 1] - centre[1] - us[1] };
        double d[2] = { target[2 * i] - ds[0], target[2 * i + 1] - ds[1] };
        for (int r = 0; r < 2; r++) for (int c = 0; c < 2; c++) { suu[r * 2 + c] += u[r] * u[c]; sdu[r * 2 + c] += d[r] * u[c]; }
    }
    double det = suu[0] * suu[3] - suu[1] * suu[2];
    double a[4] = { 1, 0, 0, 1 };
    if (fabs(det) > 1e-12) {
        double inv[4] = { suu[3] / det, -suu[1] / det, -suu[2] / det, suu[0] / det };
        for (int r = 0; r < 2; r++) for (int c = 0; c < 2; c++) a[r * 2 + c] = sdu[r * 2] * inv[c] + sdu[r * 2 + 1] * inv[2 + c];
    }
    double tx = ds[0] - (a[0] * us[0] + a[1] * us[1]), ty = ds[1] - (a[2] * us[0] + a[3] * us[1]);
    double rot = atan2(a[2], a[0]), sx = hypot(a[0], a[2]);
    double m = cos(rot) * a[1] + sin(rot) * a[3], sy = -sin(rot) * a[1] + cos(rot) * a[3];
    p[0] = (float)(tx / width); p[1] = (float)(ty / height);
    p[2] = (float)(rot * 180.0 / M_PI); p[3] = (float)sx; p[4] = (float)sy; p[5] = (float)(sy != 0 ? m / sy : 0);
}
