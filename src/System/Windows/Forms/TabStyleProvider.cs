/*
 * Draws each tab of a CustomTabControl as a rectangle outline, darker for the selected tab. When
 * ShowTabCloser is on, it adds an X inside the rectangle the control reports as that tab's closer.
 * Tab rectangles come from the control, and Padding writes through to the base TabControl, so the
 * control's layout and this provider's drawing use the same spacing.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace System.Windows.Forms
{
   /// <summary>
   /// Draws the tabs of a CustomTabControl: their outline, colours and closer.
   /// </summary>
   public class TabStyleProvider : Component
   {
      private CustomTabControl m_TabControl;
      private Point m_Padding;

      public bool HotTrack = true;
      public ContentAlignment ImageAlign = ContentAlignment.MiddleLeft;
      public bool ShowTabCloser = true;
      public float Opacity = 1;
      public Color BorderColor = SystemColors.ControlDark;
      public Color BorderColorHot = SystemColors.HotTrack;
      public Color BorderColorSelected = SystemColors.ControlDarkDark;
      public Color TextColor = SystemColors.ControlText;
      public Color TextColorSelected = SystemColors.ControlText;
      public Color TextColorDisabled = SystemColors.GrayText;

      /// <summary>
      /// The field must be set before Padding, because the setter writes to the control.
      /// </summary>
      protected TabStyleProvider(CustomTabControl tabControl)
      {
         m_TabControl = tabControl;
         // Room beside the text for the image and the closer.
         Padding = new Point(14, 3);
      }

      public static TabStyleProvider CreateProvider(CustomTabControl tabControl)
      {
         return new TabStyleProvider(tabControl);
      }

      public Point Padding
      {
         get { return m_Padding; }
         set
         {
            // The value is kept here and also set on the base TabControl; the cast reaches the
            // base Padding property.
            m_Padding = value;
            ((TabControl)m_TabControl).Padding = value;
         }
      }

      public Rectangle GetTabRect(int index)
      {
         // A negative index, such as -1 when no tab is selected, gives an empty rectangle instead
         // of asking the control.
         if (index < 0)
            return new Rectangle();
         return m_TabControl.GetTabRect(index);
      }

      public GraphicsPath GetTabBorder(int index)
      {
         GraphicsPath path = new GraphicsPath();
         AddTabBorder(path, GetTabRect(index));
         path.CloseFigure();
         return path;
      }

      public void AddTabBorder(GraphicsPath path, Rectangle tabBounds)
      {
         path.AddRectangle(tabBounds);
      }

      /// <summary>
      /// The caller owns the new brush and disposes it.
      /// </summary>
      public Brush GetPageBackgroundBrush(int index)
      {
         return new SolidBrush(m_TabControl.TabPages[index].BackColor);
      }

      public void PaintTab(int index, Graphics graphics)
      {
         // The path and pen are both disposed after one DrawPath.
         using (GraphicsPath path = GetTabBorder(index))
         using (Pen pen = new Pen(index == m_TabControl.SelectedIndex ? BorderColorSelected : BorderColor))
         {
            graphics.DrawPath(pen, path);
         }
         if (ShowTabCloser)
         {
            Rectangle closer = m_TabControl.GetTabCloserRect(index);
            using (Pen pen = new Pen(TextColor, 1.5f))
            {
               // The X is inset 2 px from each corner: for a closer at (0,0) sized 10 by 10, the
               // strokes run (2,2) to (8,8) and (8,2) to (2,8).
               graphics.DrawLine(pen, closer.Left + 2, closer.Top + 2, closer.Right - 2, closer.Bottom - 2);
               graphics.DrawLine(pen, closer.Right - 2, closer.Top + 2, closer.Left + 2, closer.Bottom - 2);
            }
         }
      }
   }
}
