// Stand-in for the maker's TextGen engine (CoreGraphics, not here): Node, the scene-graph base. Plain
// tree with ids, layout box, transforms, hit testing, invalidation events and GDI+ drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    public enum CoordinateSystem { World, WorldFlipped, Local, Screen }

    public class Node
    {
        public delegate bool TraverseHandler(Node node, params object[] args);
        public delegate void InvalidationHandler(Node node, RectangleF rectf, bool updateNow);
        public delegate void LayoutInvalidationHandler(Node node);
        public delegate void LayoutChangeHandler(Node node);
        public delegate void DrawHandler(GraphicsState gs);

        // Conversion flags (Convert, ConcatenateNodeMatrices).
        public const uint FlagInverse = 16;

        public event InvalidationHandler Invalidated;
        public event LayoutInvalidationHandler LayoutInvalidated;
        public event LayoutChangeHandler LayoutChanged;
        public event DrawHandler PreDraw;
        public event DrawHandler PostDraw;

        private readonly List<Node> children = new List<Node>();
        private object dataContext;
        private CanvasNode skin;
        private bool notificationEnabled = true;
        private int animationsDisabled;

        public Node() { }
        public Node(string id) { Id = id; }

        public string Id { get; set; }
        public Node Parent { get; private set; }
        public List<Node> Children { get { return children; } }
        public bool Visible { get; set; }
        public bool HitTarget { get; set; }
        public bool NoClip { get; set; }
        public bool TabStop { get; set; }
        public bool TopMost { get; set; }
        public object Host { get; set; }
        public string Binding { get; set; }
        public string ActivationTags { get; set; }
        public string HoverCursor { get; set; }
        public string HoverChain { get; set; }
        public double HoverPersist { get; set; } = double.NaN;
        public double HoverDelay { get; set; } = double.NaN;
        public double HoverFadeIn { get; set; } = double.NaN;
        public double HoverFadeOut { get; set; } = double.NaN;
        public double Opacity { get; set; } = double.NaN;
        public bool AutoHover { get; set; }
        public bool AutoPress { get; set; }
        public double EmSize { get; set; } = 12.0;
        /// <summary>Stacking order among siblings (Resort sorts by it, keeping insertion order on ties).</summary>
        public int ZOrder { get; set; }
        public LayoutBox Box { get; set; } = new LayoutBox();
        public Transform Transform { get; } = new Transform();
        public Transform LayoutTransform { get; } = new Transform();
        public Transform AnimationTransform { get; } = new Transform();
        public Dictionary<string, Effect> Effects { get; } = new Dictionary<string, Effect>();
        public bool ByPassFilterNodes { get; set; }

        /// <summary>The node's laid-out rectangle in its own coordinates.</summary>
        public RectangleF RectangleF { get; set; }
        public SizeF Dimensions { get { return RectangleF.Size; } set { RectangleF = new RectangleF(RectangleF.Location, value); } }

        public virtual object DataContext
        {
            get { return dataContext; }
            set { dataContext = value; }
        }

        /// <summary>The nearest data context up the tree.</summary>
        public object ActiveDataContext
        {
            get
            {
                for (Node n = this; n != null; n = n.Parent)
                    if (n.dataContext != null) return n.dataContext;
                return null;
            }
        }

        public CanvasNode Skin { get { return skin; } }

        /// <summary>Replaces the node's skin (its drawn content) with canvas.</summary>
        protected virtual void SetSkin(CanvasNode canvas, string id)
        {
            if (skin != null) Remove(skin);
            skin = canvas;
            if (canvas != null)
            {
                canvas.Id = id;
                canvas.Visible = true;
                Insert(0, canvas, true);
            }
        }

        public bool NotificationEnabled
        {
            get { return notificationEnabled; }
            set { notificationEnabled = value; }
        }

        public bool AnimationDisabled { get { return animationsDisabled > 0; } }
        public void DisableAnimations(bool disable) { animationsDisabled += disable ? 1 : -1; if (animationsDisabled < 0) animationsDisabled = 0; }

        public InvalidationHandler InvalidationDelegate { get { return (n, r, u) => Invalidate(); } }

        public void AddEffect(string name, object value)
        {
            if (!Effects.ContainsKey(name)) Effects[name] = new Effect { Name = name, Value = 1.0 };
        }

        #region Tree
        public void Add(Node node) { Insert(children.Count, node, true); }

        public void Insert(int index, Node node, bool notify)
        {
            if (node.Parent != null) node.Parent.Remove(node);
            node.Parent = this;
            node.Host = node.Host ?? Host;
            node.PropagateHost(Host);
            children.Insert(Math.Max(0, Math.Min(index, children.Count)), node);
            if (notify) InvalidateLayout();
        }

        private void PropagateHost(object host)
        {
            if (host == null) return;
            Host = host;
            foreach (Node c in children) c.PropagateHost(host);
        }

        public void Resort()
        {
            List<Node> sorted = children.Select((n, i) => new { n, i }).OrderBy(x => x.n.ZOrder).ThenBy(x => x.i).Select(x => x.n).ToList();
            children.Clear();
            children.AddRange(sorted);
            Invalidate();
        }

        public void Remove(Node node)
        {
            if (children.Remove(node))
            {
                node.Parent = null;
                InvalidateLayout();
            }
        }

        public void RemoveChildById(string id)
        {
            Node n = FindChildById(id);
            if (n != null) Remove(n);
        }

        public Node FindChildById(string id)
        {
            foreach (Node c in children)
            {
                if (c.Id == id) return c;
                Node found = c.FindChildById(id);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Walks the tree depth first; a false answer skips the node's children.</summary>
        public void Traverse(TraverseHandler handler, bool skipSelf, bool visibleOnly, params object[] args)
        {
            if (visibleOnly && !Visible) return;
            if (!skipSelf && !handler(this, args)) return;
            foreach (Node c in children.ToArray()) c.Traverse(handler, false, visibleOnly, args);
        }

        public Node GetParentOfType(Type type)
        {
            for (Node n = Parent; n != null; n = n.Parent) if (type.IsInstanceOfType(n)) return n;
            return null;
        }

        public Node GetContainerOfType(Type type) { return GetParentOfType(type); }

        public Node ContainingNodeOfType(Type type)
        {
            for (Node n = this; n != null; n = n.Parent) if (type.IsInstanceOfType(n)) return n;
            return null;
        }

        private void Collect(Type type, bool visibleOnly, bool tabStopOnly, List<Node> into)
        {
            foreach (Node c in children)
            {
                if (visibleOnly && !c.Visible) continue;
                if (type.IsInstanceOfType(c) && (!tabStopOnly || c.TabStop)) into.Add(c);
                c.Collect(type, visibleOnly, tabStopOnly, into);
            }
        }

        public Node FindByCriteria(Type type, bool visibleOnly, bool tabStopOnly, int index)
        {
            var list = new List<Node>();
            Collect(type, visibleOnly, tabStopOnly, list);
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        public int FindIndexByCriteria(Type type, bool visibleOnly, bool tabStopOnly, Node node)
        {
            var list = new List<Node>();
            Collect(type, visibleOnly, tabStopOnly, list);
            return list.IndexOf(node);
        }

        public int FindCountByCriteria(Type type, bool visibleOnly, bool tabStopOnly)
        {
            var list = new List<Node>();
            Collect(type, visibleOnly, tabStopOnly, list);
            return list.Count;
        }
        #endregion

        #region Layout
        /// <summary>Lays the node out in a parent area of the given size.</summary>
        public virtual void Layout(SizeF parentSize)
        {
            if (Box.ContentRectangle != null)
            {
                RectangleF r = Box.ContentRectangle.GetRectangle(EmSize, parentSize.Width, parentSize.Height, parentSize);
                RectangleF = new RectangleF(0, 0, r.Width, r.Height);
                LayoutTransform.Reset();
                LayoutTransform.Translate(r.X, r.Y);
            }
            else
            {
                RectangleF = new RectangleF(PointF.Empty, parentSize);
            }
            foreach (Node c in children) c.Layout(RectangleF.Size);
        }

        public void Resize(int width, int height)
        {
            RectangleF = new RectangleF(0, 0, width, height);
            foreach (Node c in children) c.Layout(RectangleF.Size);
            if (LayoutChanged != null) LayoutChanged(this);
            Invalidate();
        }

        public void ApplyLayoutChange()
        {
            Layout(Parent != null ? Parent.RectangleF.Size : RectangleF.Size);
            if (LayoutChanged != null) LayoutChanged(this);
            for (Node n = Parent; n != null; n = n.Parent) if (n.Parent == null && n.LayoutChanged != null) n.LayoutChanged(n);
            Invalidate();
        }

        public void InvalidateLayout()
        {
            Node root = this;
            while (root.Parent != null) root = root.Parent;
            if (root.LayoutInvalidated != null) root.LayoutInvalidated(this);
        }

        public virtual RectangleF BoundingBox { get { return RectangleF; } }

        public RectangleF CalculateBoundingBox(GraphicsState gs, bool includeChildren)
        {
            RectangleF r = gs.Matrix.TransformRectangle(BoundingBox);
            if (includeChildren)
            {
                foreach (Node c in children)
                {
                    if (!c.Visible) continue;
                    gs.PushMatrix(c.LocalMatrix(), false);
                    RectangleF rc = c.CalculateBoundingBox(gs, true);
                    gs.PopMatrix();
                    if (!rc.IsEmpty) r = r.IsEmpty ? rc : RectangleF.Union(r, rc);
                }
            }
            return r;
        }

        public static Rectangle ConvertToBoundingRectangle(RectangleF r)
        {
            return Rectangle.FromLTRB((int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
        }

        public static RectangleF ConvertToRectangle(Rectangle r) { return new RectangleF(r.X, r.Y, r.Width, r.Height); }

        public static Rectangle MergeBoundingBox(Rectangle a, Rectangle b)
        {
            if (a.IsEmpty) return b;
            if (b.IsEmpty) return a;
            return Rectangle.Union(a, b);
        }
        #endregion

        #region Coordinates
        /// <summary>The matrix from this node's space to its parent's.</summary>
        public Matrix2D LocalMatrix()
        {
            Matrix2D m = Transform.ToMatrix2D();
            m.Multiply(AnimationTransform.ToMatrix2D());
            Matrix2D l = LayoutTransform.ToMatrix2D();
            l.Multiply(m);
            return l;
        }

        /// <summary>Composes the matrices from this node up to (not including) stopAt; inverted with FlagInverse.</summary>
        public void ConcatenateNodeMatrices(Matrix2D matrix, uint flags, Node stopAt)
        {
            Matrix2D m = new Matrix2D();
            for (Node n = this; n != null && n != stopAt; n = n.Parent)
            {
                Matrix2D next = n.LocalMatrix();
                next.Multiply(m);
                m = next;
            }
            if ((flags & FlagInverse) != 0) m.Invert();
            matrix.Multiply(m);
        }

        public PointF Convert(PointF pt, uint flags) { return Convert(pt, flags, null); }
        public PointF Convert(PointF pt, uint flags, Node stopAt)
        {
            Matrix2D m = new Matrix2D();
            ConcatenateNodeMatrices(m, flags, stopAt);
            return m.TransformPoint(pt);
        }
        public PointF Convert(PointF pt, CoordinateSystem system) { return Convert(pt, system, null); }
        public PointF Convert(Point pt, uint flags) { return Convert(new PointF(pt.X, pt.Y), flags, null); }
        public RectangleF Convert(RectangleF r, uint flags)
        {
            Matrix2D m = new Matrix2D();
            ConcatenateNodeMatrices(m, flags, null);
            return m.TransformRectangle(r);
        }

        /// <summary>Converts a point of this node's space into the space of node 'to'.</summary>
        public PointF Convert(PointF pt, CoordinateSystem system, Node to)
        {
            PointF world = Convert(pt, 0u, (Node)null);
            return to == null ? world : to.Convert(world, FlagInverse, null);
        }
        #endregion

        #region Hit testing
        public virtual bool Contains(float x, float y) { return HitTarget && Visible && BoundingBox.Contains(x, y); }
        public virtual Node PromoteSubhit(Node node, bool dragDropTest) { return node; }

        /// <summary>Hit test in the parent's space (x, y): the topmost hit node, or null.</summary>
        public Node OnHittest(float x, float y, bool dragDropTest)
        {
            Matrix2D m = new Matrix2D();
            return onHittest(x, y, dragDropTest, m);
        }

        public Node onHittest(float x, float y, bool dragDropTest, Matrix2D parentToThis)
        {
            if (!Visible) return null;
            Matrix2D inv = LocalMatrix();
            inv.Invert();
            Matrix2D m = new Matrix2D(parentToThis);
            m.Multiply(inv);
            PointF p = m.TransformPoint(new PointF(x, y));
            for (int i = children.Count - 1; i >= 0; i--)
            {
                Node hit = children[i].onHittest(p.X, p.Y, dragDropTest, new Matrix2D());
                if (hit != null) return PromoteSubhit(hit, dragDropTest);
            }
            return Contains(p.X, p.Y) ? this : null;
        }
        #endregion

        #region Drawing
        public void Invalidate()
        {
            if (!notificationEnabled) return;
            Node root = this;
            while (root.Parent != null) root = root.Parent;
            if (root.Invalidated != null) root.Invalidated(this, RectangleF.Empty, false);
        }

        /// <summary>Prepares drawing: collects topmost nodes.</summary>
        public void PrepForDraw(GraphicsState gs, List<Node> topMost)
        {
            topMost.Clear();
            Traverse((n, a) => { if (n.TopMost) topMost.Add(n); return true; }, true, true);
        }

        public void OnDraw(GraphicsState gs) { OnDraw(gs, true, false, 0, 0f); }

        /// <summary>Draws the node (PreDraw, content, children, PostDraw) under its local matrix.</summary>
        public virtual void OnDraw(GraphicsState gs, bool drawChildren, bool isometric, int depth, float separation)
        {
            if (!Visible) return;
            if (PreDraw != null) PreDraw(gs);
            Draw(gs);
            if (drawChildren)
            {
                foreach (Node c in children.ToArray())
                {
                    if (!c.Visible || c.TopMost) continue;
                    gs.PushMatrix(c.LocalMatrix(), false);
                    c.OnDraw(gs, true, isometric, depth + 1, separation);
                    gs.PopMatrix();
                }
            }
            if (PostDraw != null) PostDraw(gs);
        }

        /// <summary>The node's own content; plain nodes draw nothing.</summary>
        protected virtual void Draw(GraphicsState gs) { }
        #endregion
    }

    /// <summary>A named effect value on a node (e.g. "Opacity").</summary>
    public class Effect
    {
        public string Name { get; set; }
        public double Value { get; set; }
    }
}
