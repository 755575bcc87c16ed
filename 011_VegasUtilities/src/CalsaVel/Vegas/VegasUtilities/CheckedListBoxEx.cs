namespace CalsaVel.Vegas.VegasUtilities
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Drawing;
    using CalsaVel.RaldaVo.Skins;

    public class CheckedListBoxEx : System.Windows.Forms.CheckedListBox
    {
        public delegate void DelCheckBoxDrawn(DrawItemEventArgs e);
        public event DelCheckBoxDrawn CheckBoxDrawn;

        // Keep a tab on all disabled items by storing their indexes
        protected List<int> m_disabledItemIndexes = new List<int>();

        public CheckedListBoxEx()
        {
            if (Skins.UsingCustomColors)
            {
                base.BackColor = Skins.Colors.ControlDark;
                base.ForeColor = Skins.Colors.WindowText;
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Make sure there's no CheckBox by "Plug-In:" entry
            if (e.Index > 0 && Items[e.Index].ToString() == "")
            {
                e.DrawBackground();
            }
            // Draw the disabled items with our own routine
            else if (m_disabledItemIndexes.Contains(e.Index))
            {
                Brush text_brush = new SolidBrush(CalsaVel.RaldaVo.Skins.Skins.Colors.ControlLight);
                Rectangle rect = new Rectangle(new Point(e.Bounds.X + 16, e.Bounds.Y), new Size(e.Bounds.Width - 16, e.Bounds.Height));
                e.Graphics.DrawString(Items[e.Index].ToString(), e.Font, text_brush, rect, StringFormat.GenericDefault);
                text_brush.Dispose();
            }
            // Let the base class handle the rest
            else
            {
                base.OnDrawItem(e);
            }

            if (CheckBoxDrawn != null)
                CheckBoxDrawn(e);
        }

        protected override void OnItemCheck(ItemCheckEventArgs ice)
        {
            // Make sure there's no CheckBox by "Plug-In:" entry
            if (Items[ice.Index].ToString() == "")
                ice.NewValue = CheckState.Unchecked;
            // Make sure the user can't change disabled items value
            else if (m_disabledItemIndexes.Contains(ice.Index))
                ice.NewValue = ice.CurrentValue;


            base.OnItemCheck(ice);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ResumeLayout(false);
        }

        // Enable an item by its index
        public void EnableItem(int index)
        {
            m_disabledItemIndexes.Remove(index);
        }

        // Disable an item by its index
        public void DisableItem(int index)
        {
            if (!m_disabledItemIndexes.Contains(index))
                m_disabledItemIndexes.Add(index);
        }


        new public Color BackColor
        {
            get { return base.BackColor; }
            set { ; }
        }


        new public Color ForeColor
        {
            get { return base.ForeColor; }
            set { ; }
        }

    }
}
