using System;
using System.IO;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// A widget that edits the property its Binding names on its data context. A change is
    /// written through DataBinding and reported by Changed, or by ChangedEx with the data context
    /// already serialized when someone listens for that.
    /// </summary>
    public class Editor : Widget
    {
        public class ChangeDetails
        {
            public static readonly ChangeDetails Undefined = new ChangeDetails(false, false);

            public ChangeDetails(bool peerModifier, bool undoHint)
            {
                PeerModifier = peerModifier;
                UndoHint = undoHint;
            }

            /// <summary>The change also altered other values the editor shows.</summary>
            public bool PeerModifier { get; private set; }

            /// <summary>The change starts a new undo step.</summary>
            public bool UndoHint { get; private set; }
        }

        public delegate void ChangeHandler(Node editor, ChangeDetails change);
        public delegate void ChangeHandlerEx(Node editor, Stream preserializedStream, ChangeDetails change);
        public delegate void UndoRedoRequestHandler(Editor editor, bool redo);

        public event ChangeHandler Changed;
        public event ChangeHandlerEx ChangedEx;
        public event UndoRedoRequestHandler UndoRedoRequested;

        private Tags parameterMaskTags = new Tags();

        public Editor()
        {
        }

        public Editor(StyleSheet stylesheet, string skin)
        {
            StyleSheet = stylesheet;
            // The skin names an XML canvas embedded beside the editor's class; none gives a plain canvas.
            System.IO.Stream stream = String.IsNullOrEmpty(skin) ? null : ResManager.GetStream(GetType(), skin);
            SetSkin(stream == null ? new CanvasNode() : (CanvasNode)CanvasNode.Deserialize(stream, this, true, null), "skin");
        }

        /// <summary>Tags naming the parameters this editor (and nested editors) show.</summary>
        public Tags ParameterMaskTags
        {
            get { return parameterMaskTags; }
        }

        /// <summary>The edited value: the Binding property of the active data context.</summary>
        public virtual object Value
        {
            get
            {
                object context = ActiveDataContext;
                if (context == null) return null;
                return String.IsNullOrEmpty(Binding) ? context : DataBinding.GetProperty(context, Binding);
            }
            set
            {
                object context = ActiveDataContext;
                if (context == null || String.IsNullOrEmpty(Binding)) return;
                bool valueChanged;
                DataBinding.SetProperty(context, Binding, value, out valueChanged);
                if (valueChanged)
                {
                    OnChanged(new ChangeDetails(false, true));
                }
            }
        }

        public override object DataContext
        {
            get { return base.DataContext; }
            set
            {
                base.DataContext = value;
                OnDataContextChange(false);
            }
        }

        /// <summary>
        /// Reports a change: ChangedEx listeners get the data context serialized, Changed
        /// listeners get the plain notice.
        /// </summary>
        public virtual void OnChanged(ChangeDetails change)
        {
            if (ChangedEx != null && ActiveDataContext != null)
            {
                MemoryStream stream = new MemoryStream();
                SerializerCache.Serialize(ActiveDataContext, stream);
                stream.Seek(0, SeekOrigin.Begin);
                ChangedEx(this, stream, change);
            }
            else if (Changed != null)
            {
                Changed(this, change);
            }
            Invalidate();
        }

        /// <summary>Asks the host to undo (or redo) the last change.</summary>
        public void RequestUndoRedo(bool redo)
        {
            if (UndoRedoRequested != null)
            {
                UndoRedoRequested(this, redo);
            }
        }

        /// <summary>
        /// The data context (or a value on it) changed: nested editors show the new values.
        /// With peersOnly, only nested editors are refreshed.
        /// </summary>
        public virtual void OnDataContextChange(bool peersOnly)
        {
            foreach (Node child in Children)
            {
                child.Traverse(RefreshEditor, false, false, new object[] { this });
            }
            Invalidate();
        }

        private static bool RefreshEditor(Node node, params object[] args)
        {
            Editor editor = node as Editor;
            if (editor != null && editor != args[0])
            {
                editor.OnDataContextChange(false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lays the editor out at the given width and sizes its height to its content (the lowest
        /// bottom edge of its children); Dimensions then holds the size.
        /// </summary>
        public void Autosize(int width)
        {
            var widthValue = new CoreGraphics.Layout.LayoutValue(width, CoreGraphics.Layout.LayoutValue.UnitType.Units);
            Box.ContentRectangle = new CoreGraphics.Layout.LayoutRectangle(widthValue, new CoreGraphics.Layout.LayoutValue(0, CoreGraphics.Layout.LayoutValue.UnitType.Units));
            Layout(new SizeF(width, float.MaxValue / 4));
            float height = 0;
            foreach (Node child in Children)
            {
                height = Math.Max(height, child.LayoutTransform.ToMatrix2D().DY + child.RectangleF.Height);
            }
            Box.ContentRectangle.Height = new CoreGraphics.Layout.LayoutValue(height, CoreGraphics.Layout.LayoutValue.UnitType.Units);
            ApplyLayoutChange();
        }

        /// <summary>Shows the current values again after the data context was replaced.</summary>
        public virtual void RestoreView()
        {
            OnDataContextChange(false);
            ApplyLayoutChange();
        }
    }
}
