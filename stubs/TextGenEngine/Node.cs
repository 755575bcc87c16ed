// Stand-in for the maker's TextGen engine (CalsaVel.RaldaVo.TextGen.CoreGraphics, not here): the scene
// graph the widget framework (020) draws on. Plain tree, layout boxes and GDI+ drawing with only the
// members 002/009/020 call; it is not the rebuilt renderer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>2D affine matrix (GDI+ order: a point is multiplied by the matrix).</summary>
    public class Matrix2D
    {
        public float M11 = 1, M12 = 0, M21 = 0, M22 = 1, DX = 0, DY = 0;

        public Matrix2D() { }
        public Matrix2D(Matrix2D m) { Set(m); }

        public void Set(Matrix2D m) { M11 = m.M11; M12 = m.M12; M21 = m.M21; M22 = m.M22; DX = m.DX; DY = m.DY; }
        public void Reset() { M11 = 1; M12 = 0; M21 = 0; M22 = 1; DX = 0; DY = 0; }
        public bool IsIdentity { get { return M11 == 1 && M12 == 0 && M21 == 0 && M22 == 1 && DX == 0 && DY == 0; } }

        /// <summary>this = m * this (m applied first).</summary>
        public void Multiply(Matrix2D m)
        {
            float a = m.M11 * M11 + m.M12 * M21, b = m.M11 * M12 + m.M12 * M22;
            float c = m.M21 * M11 + m.M22 * M21, d = m.M21 * M12 + m.M22 * M22;
            float x = m.DX * M11 + m.DY * M21 + DX, y = m.DX * M12 + m.DY * M22 + DY;
            M11 = a; M12 = b; M21 = c; M22 = d; DX = x; DY = y;
        }

        public void Translate(float x, float y) { Multiply(new Matrix2D { DX = x, DY = y }); }
        public void Translate(double x, double y) { Translate((float)x, (float)y); }
        public void Scale(float x, float y) { Multiply(new Matrix2D { M11 = x, M22 = y }); }
        public void Scale(double x, double y) { Scale((float)x, (float)y); }

        public bool Invert()
        {
            float det = M11 * M22 - M12 * M21;
            if (det == 0) return false;
            float a = M22 / det, b = -M12 / det, c = -M21 / det, d = M11 / det;
            float x = -(DX * a + DY * c), y = -(DX * b + DY * d);
            M11 = a; M12 = b; M21 = c; M22 = d; DX = x; DY = y;
            return true;
        }

        public PointF TransformPoint(PointF p) { return new PointF(p.X * M11 + p.Y * M21 + DX, p.X * M12 + p.Y * M22 + DY); }

        public RectangleF TransformRectangle(RectangleF r)
        {
            PointF[] pts = { TransformPoint(r.Location), TransformPoint(new PointF(r.Right, r.Top)), TransformPoint(new PointF(r.Left, r.Bottom)), TransformPoint(new PointF(r.Right, r.Bottom)) };
            float l = float.MaxValue, t = float.MaxValue, rr = float.MinValue, bb = float.MinValue;
            foreach (PointF p in pts) { l = Math.Min(l, p.X); t = Math.Min(t, p.Y); rr = Math.Max(rr, p.X); bb = Math.Max(bb, p.Y); }
            return RectangleF.FromLTRB(l, t, rr, bb);
        }

        public Matrix ToMatrix() { return new Matrix(M11, M12, M21, M22, DX, DY); }
    }

    /// <summary>Transform of a node: offset and scale.</summary>
    public class Transform
    {
        public PointF Offset;
        public Matrix2D Matrix = new Matrix2D();
        public void Reset() { Matrix.Reset(); Offset = PointF.Empty; }
        public void Translate(float x, float y) { Matrix.Translate(x, y); }
        public void Translate(double x, double y) { Matrix.Translate(x, y); }
        public void Scale(double x, double y) { Matrix.Scale(x, y); }
        public Matrix2D ToMatrix2D()
        {
            Matrix2D m = new Matrix2D(Matrix);
            m.DX += Offset.X; m.DY += Offset.Y;
            return m;
        }
    }

    /// <summary>GDI+ drawing state handed down the tree: graphics, current matrix, tags.</summary>
    public class GraphicsState
    {
        private readonly Stack<Matrix2D> matrices = new Stack<Matrix2D>();
        private readonly Stack<System.Drawing.Text.TextRenderingHint> hints = new Stack<System.Drawing.Text.TextRenderingHint>();
        private readonly Stack<CompositingMode> modes = new Stack<CompositingMode>();

        public GraphicsState() { Matrix = new Matrix2D(); }
        public GraphicsState(Graphics g) { Graphics = g; Matrix = new Matrix2D(); }
        public GraphicsState(Matrix2D m) { Matrix = new Matrix2D(m); }

        public Graphics Graphics { get; private set; }
        public Matrix2D Matrix { get; private set; }
        public double PixelAspect { get; set; } = 1.0;
        public CorePrimitives.Tags Tags { get; } = new CorePrimitives.Tags();
        public string TagString { get { return Tags.TagString; } set { Tags.TagString = value; } }
        public void AddTags(string tags) { Tags.AddTags(tags); }
        public void RemoveTags(string tags) { Tags.RemoveTags(tags); }

        public void PushMatrix() { matrices.Push(new Matrix2D(Matrix)); }
        public void PushMatrix(Matrix2D m, bool replace)
        {
            PushMatrix();
            if (replace) Matrix.Set(m); else Matrix.Multiply(m);
            Apply();
        }
        public void PopMatrix() { if (matrices.Count > 0) Matrix = matrices.Pop(); Apply(); }
        public void Apply() { if (Graphics != null) Graphics.Transform = Matrix.ToMatrix(); }

        public void PushTextRenderingHint(System.Drawing.Text.TextRenderingHint hint)
        {
            if (Graphics == null) return;
            hints.Push(Graphics.TextRenderingHint);
            Graphics.TextRenderingHint = hint;
        }
        public void PopTextRenderingHint() { if (Graphics != null && hints.Count > 0) Graphics.TextRenderingHint = hints.Pop(); }

        public void PushCompositingMode(CompositingMode mode)
        {
            if (Graphics == null) return;
            modes.Push(Graphics.CompositingMode);
            Graphics.CompositingMode = mode;
        }
        public void PopCompositingMode() { if (Graphics != null && modes.Count > 0) Graphics.CompositingMode = modes.Pop(); }
    }
}
