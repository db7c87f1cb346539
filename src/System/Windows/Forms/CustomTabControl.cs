/*
 * Extends the tab control with owner-drawn headers, a per-tab close box, checkbox multi-selection,
 * drag-and-drop reordering and a right-click menu that restores, sorts, closes or breaks out tabs.
 * Painting composes two images in a back buffer that is drawn to the screen once: a cached picture
 * of the parent's background, and a bitmap of the tabs blended in with the style provider's
 * opacity. The last page is reserved, and selection, dragging and sorting skip it. The owning
 * Form1 supplies state flags, closed-path history and the exec and breakout actions. A thread
 * started by the constructor polls key states for shortcuts, and the static anyPaints flag pauses
 * painting while pages change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms.Design;
using System.Collections;
using BrightExplorer;
using BrightExplorer.Properties;
using System.Threading;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>
    /// TabControl with extended tab header drawing capabilities.
    /// </summary>
    [ToolboxBitmap(typeof(TabControl))]
    public class CustomTabControl : TabControl
    {

        /// <summary>
        /// Builds the four menu items and the context menu and hooks the control's own events.
        /// Restore, Sort and Breakout get their Click handlers here. The delete item gets its text
        /// and Click handler only when MouseClickMethod rebuilds the menu. The menu is not attached
        /// as the control's ContextMenuStrip; MouseClickMethod shows it on a right click.
        /// </summary>
        private void InitializeComponent()
        {
            this.restoreTabToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sortTabToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteTabToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tabBreakoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip();
            this.SuspendLayout();
            // 
            // restoreTabToolStripMenuItem
            // 
            this.restoreTabToolStripMenuItem.Name = "restoreTabToolStripMenuItem";
            this.restoreTabToolStripMenuItem.Size = new System.Drawing.Size(136, 22);
            this.restoreTabToolStripMenuItem.Text = "Restore Closed Tab";
            this.restoreTabToolStripMenuItem.Click += new System.EventHandler(this.restoreTabToolStripMenuItem_Click);
            // 
            // sortTabToolStripMenuItem
            // 
            this.sortTabToolStripMenuItem.Name = "sortTabToolStripMenuItem";
            this.sortTabToolStripMenuItem.Size = new System.Drawing.Size(136, 22);
            this.sortTabToolStripMenuItem.Text = "Sort Selected Tabs";
            this.sortTabToolStripMenuItem.Click += new System.EventHandler(this.sortTabToolStripMenuItem_Click);
            // 
            // deleteTabToolStripMenuItem
            // 
            this.deleteTabToolStripMenuItem.Name = "deleteTabToolStripMenuItem";
            this.deleteTabToolStripMenuItem.Size = new System.Drawing.Size(32, 19);
            // 
            // tabBreakoutToolStripMenuItem
            // 
            this.tabBreakoutToolStripMenuItem.Name = "tabBreakoutToolStripMenuItem";
            this.tabBreakoutToolStripMenuItem.Size = new System.Drawing.Size(136, 22);
            this.tabBreakoutToolStripMenuItem.Text = "Breakout Selected Tabs";
            this.tabBreakoutToolStripMenuItem.Click += new System.EventHandler(this.tabBreakoutToolStripMenuItem_Click);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            this.SelectedIndexChanged += new System.EventHandler(this.CustomTabControl_SelectedIndexChanged);
            this.TabIndexChanged += new System.EventHandler(this.CustomTabControl_TabIndexChanged);
            this.DragLeave += new System.EventHandler(this.CustomTabControl_DragLeave);
            this.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.ctc_QueryContinueDrag);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.CustomTabControl_KeyUp);
            this.ResumeLayout(false);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.CustomTabControl_DragDrop);
        }

        /// <summary>
        /// Shown by MouseClickMethod on a right click, after its items are cleared and added again;
        /// contextMenuStrip1_Opening decides which items are enabled.
        /// </summary>
        public ContextMenuStrip contextMenuStrip1;
        public ToolStripMenuItem restoreTabToolStripMenuItem;
        public ToolStripMenuItem sortTabToolStripMenuItem;
        public ToolStripMenuItem deleteTabToolStripMenuItem;
        public ToolStripMenuItem tabBreakoutToolStripMenuItem;

        /// <summary>
        /// Static, so one flag gates OnPaint for every instance. deleteTab and the sort handler
        /// clear it while pages are removed or reordered and set it back afterwards, and
        /// tabControlMonitor sets it true on each cycle.
        /// </summary>
        static bool anyPaints = true;

        /// <summary>
        /// The owning form. The constructor reads its Handle and most handlers read its flags, so
        /// it must not be null when the control is built.
        /// </summary>
        public Form1 CallingForm = null;
        /// <summary>
        /// Handle of CallingForm, taken in the constructor. The key-polling thread only acts when
        /// the foreground window is this window or one of its child windows.
        /// </summary>
        public IntPtr BEHandle;
        #region import functions
      /// <summary>
      /// Windows API for changing the parent of a window.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "SetParent", SetLastError = true)]
      static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

      /// <summary>
      /// 32-bit entry point, used by GetClassLongPtr when IntPtr is 4 bytes.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "GetClassLong")]
      public static extern uint GetClassLongPtr32(IntPtr hWnd, int nIndex);

      /// <summary>
      /// Retrieves information about the class to which the specified window belongs.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "GetClassLongPtr")]
      public static extern IntPtr GetClassLongPtr64(IntPtr hWnd, int nIndex);

      /// <summary>
      /// The SendMessage function sends the specified message to a window or windows.
      /// It calls the window procedure for the specified window and does not return until the window procedure has processed the message.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
      static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

      [DllImport("msvcr71.dll", EntryPoint = "_getwch")]
      public static extern char _getwch(); //unicode-enabled _getch()
      /// <summary>
      /// Returns the window under a screen point; ActiveIndex passes it to the form while the left
      /// button is held over a tab.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "WindowFromPhysicalPoint")]
      public static extern IntPtr WindowFromPhysicalPoint(Point Point);

      /// <summary>
      /// Picks the GetClassLongPtr export when IntPtr is 8 bytes, and otherwise calls GetClassLong
      /// and widens its uint result to an IntPtr.
      /// </summary>
      public static IntPtr GetClassLongPtr(IntPtr hWnd, int nIndex)
      {
         if (IntPtr.Size > 4) {
            return GetClassLongPtr64(hWnd, nIndex);
         } else {
            return new IntPtr(GetClassLongPtr32(hWnd, nIndex));
         }
      }
      #endregion

      /// <summary>
      /// Pause in milliseconds between cycles of tabControlMonitor. It is derived from the form's
      /// lblBrakes text and clamped to the form's minimum and maximum pause.
      /// </summary>
      private int Spause = 200;
      /// <summary>
      /// Client point of the last press while AllowDrop is true. Point.Empty means there is no
      /// press, and MoveTabPage then starts no drag.
      /// </summary>
      Point mDownPoint = Point.Empty;
      /// <summary>
      /// Anchor and end of a Shift-click range in MouseClickMethod. -1 means there is no anchor, so
      /// the next Shift-click starts the range at the clicked tab.
      /// </summary>
      private int ControlStartTabIndex = -1;
      private int ControlStopTabIndex = -1;

      //avoid painting overhead
      private Bitmap backbuffer_bmp;
      /// <summary>
      /// Graphics for backbuffer_bmp. OnResize replaces both together at the new size.
      /// </summary>
      private Graphics backbuffer_graphics;

      //avoid flickering on transparent tabcontrol
      private Bitmap backgroundImage_bmp;

      /// <summary>
      /// The tabs are drawn onto this bitmap first and then blended into the back buffer with the
      /// provider's opacity.
      /// </summary>
      private Bitmap surface_bmp;
      private Graphics surface_graphics;

      /// <summary>
      /// Current style; the DisplayStyle setter replaces styleProvider whenever this value changes.
      /// </summary>
      private TabStyle m_TabStyle;
      /// <summary>
      /// Does the geometry and painting of each tab for the current style. It also holds the
      /// padding, hot-track, colour, opacity, image-alignment and closer settings.
      /// </summary>
      private TabStyleProvider styleProvider;
      /// <summary>
      /// Snapshot of the pages as they stood at the first HideTab or index-based call; ShowTab uses
      /// its order to put a hidden page back in place. It stays null until then.
      /// </summary>
      private System.Collections.Generic.List<TabPage> MyControlTabs;

      /// <summary>
      /// Header rectangle of the tab last selected during a file drag. OnDragOver uses it to select
      /// each tab only once while the pointer stays over it.
      /// </summary>
      public Rectangle lastTabRect;
      public Rectangle lastCloserRect;

      /// <summary>
      /// Set when a paint covered only part of the control. The full invalidate that follows
      /// repaints everything and clears the flag.
      /// </summary>
      private bool requireRefresh;

      /// <summary>
      /// Needs a non-null form, since its Handle is read here. The buffers are sized to the control
      /// at construction and remade by OnResize, and the key-polling thread starts before the
      /// constructor returns.
      /// </summary>
      public CustomTabControl(Form1 Caller)
      {
         this.CallingForm = Caller;
         InitializeComponent();

         // Windows Forms Suport Stuff
         this.SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);


         // With UserPaint, Opaque and AllPaintingInWmPaint set above, OnPaint draws every pixel
         // itself, so these buffers carry the whole image.
         backbuffer_bmp = new Bitmap(this.Width, this.Height);
         backbuffer_graphics = System.Drawing.Graphics.FromImage(backbuffer_bmp);

         surface_bmp = new Bitmap(this.Width, this.Height);
         surface_graphics = System.Drawing.Graphics.FromImage(surface_bmp);

         // The setter creates a style provider only when the value differs from the current style.
         DisplayStyle = TabStyle.Default;
         // Reading Handle creates the form's window if it does not exist yet.
         BEHandle = CallingForm.Handle;
         // Starts the background key-polling thread, which loops for as long as the process runs.
         StartLogging();
      }

      /// <summary>
      /// Starts a background thread. Each cycle it marshals to the UI thread to recompute Spause
      /// from the form's lblBrakes label, sets anyPaints, pumps messages and then sleeps Spause
      /// milliseconds.
      /// </summary>
      public void tabControlMonitor()
      {
         Thread th = new Thread(delegate()
         {
            while (true)
            {
               // Runs on the UI thread through Invoke, because the label and the form fields
               // belong to that thread.
               MethodInvoker mi = delegate()
                    {
                       try
                       {
                          double brakesValue = 0;
                          string brakesText = CallingForm.lblBrakes.Text.Trim();
                          // Text that does not parse leaves Spause unchanged.
                          if (Double.TryParse(brakesText, out brakesValue))
                          {
                             // Takes a tenth of the label's value. Example: 1234.7 becomes
                             // (int)1234.7 = 1234, times 0.1 is 123.4, truncated to 123 ms, and is
                             // then clamped to the form's minimum and maximum pause.
                             Spause = (int)((int)brakesValue * .1f);
                             if (Spause < CallingForm.windowsThreadMinPause)
                                Spause = CallingForm.windowsThreadMinPause;
                             if (Spause > CallingForm.windowsThreadMaxPause)
                                Spause = CallingForm.windowsThreadMaxPause;
                          }
                       }
                       catch { Spause = CallingForm.windowsThreadMinPause; }

                       // A sleeping form always gets the longest pause, overriding the value just
                       // computed.
                       if (CallingForm.windowsThreadSleeping)
                          Spause = CallingForm.windowsThreadMaxPause;
                    };
               // Invoke blocks this thread until the UI thread has run the delegate, so the sleep
               // below uses the new value.
               this.Invoke(mi);
               // Re-enables painting on every cycle, so a flag left false by deleteTab or sorting
               // is reset within one pause.
               anyPaints = true;
               Application.DoEvents();
               Thread.Sleep(Spause);
            }
         });
         // The thread is a background STA thread at the highest priority. Its loop has no exit, so
         // it ends only with the process.
         th.Priority = ThreadPriority.Highest;
         th.IsBackground = true;
         th.SetApartmentState(ApartmentState.STA);
         th.Start();
      }

      protected override void OnCreateControl()
      {
         base.OnCreateControl();
         // Applies the current font through OnFontChanged as soon as the control is created.
         OnFontChanged(EventArgs.Empty);
      }

      /// <summary>
      /// The CreateParams property is overriden to flip the WS_EX_LAYOUTRTL and WS_EX_NOINHERITLAYOUT bits in the ExtendedStyle if RightToLeftLayout is true.
      /// </summary>
      protected override CreateParams CreateParams
      {
         [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
         get
         {
            const int WS_EX_LAYOUTRTL = 0x00400000;
            const int WS_EX_NOINHERITLAYOUT = 0x00100000;

            CreateParams cp = base.CreateParams;
            if (RightToLeftLayout)
               cp.ExStyle |= WS_EX_LAYOUTRTL | WS_EX_NOINHERITLAYOUT;

            return cp;
         }
      }

      /// <summary>
      /// Releases the unmanaged resources used by the System.Windows.Forms.TabControl and optionally releases the managed resources.
      /// </summary>
      /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
      protected override void Dispose(bool disposing)
      {
         // Base disposal runs first. The bitmaps, graphics objects and provider are released only
         // when disposing is true.
         base.Dispose(disposing);
         if (disposing)
         {
            if (backgroundImage_bmp != null)
               backgroundImage_bmp.Dispose();

            if (backbuffer_graphics != null)
               backbuffer_graphics.Dispose();

            if (backbuffer_bmp != null)
               backbuffer_bmp.Dispose();

            if (surface_graphics != null)
               surface_graphics.Dispose();

            if (surface_bmp != null)
               surface_bmp.Dispose();

            if (styleProvider != null)
               styleProvider.Dispose();
         }
      }

      private bool m_ServiceMouseClicks;
      /// <summary>
      /// Gates MouseClickMethod: while it is false, clicks change nothing there. The backing field
      /// starts false, and OnMouseClick sets it true after each click.
      /// </summary>
      public bool ServiceMouseClicks
      {
         get
         {
            return this.m_ServiceMouseClicks;
         }
         set
         {
            this.m_ServiceMouseClicks = value;
         }
      }

      /// <summary>
      /// Necessary for serialization
      /// </summary>
      [Category("Appearance"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
      public TabStyleProvider DisplayStyleProvider
      {
         get
         {
            // When no provider exists yet, goes through the DisplayStyle setter, which builds one
            // with TabStyleProvider.CreateProvider when the style value changes.
            if (this.styleProvider == null)
               DisplayStyle = TabStyle.Default;
            
            return this.styleProvider;
         }
         set
         {
            // Replaces the provider without touching m_TabStyle and without invalidating.
            styleProvider = value;
         }
      }

      /// <summary>
      /// Gets or sets the visual style appearance of the <see cref="CustomTabControl"/> within the application.
      /// </summary>
      [Category("Appearance"), RefreshProperties(RefreshProperties.All), DefaultValue(typeof(TabStyle), "Default")]
      public TabStyle DisplayStyle
      {
         get
         {
            return this.m_TabStyle;
         }
         set
         {
            // Only a real change creates a new provider and repaints. Assigning the current style
            // again keeps the existing provider and its settings.
            if (this.m_TabStyle != value)
            {
               this.m_TabStyle = value;
               styleProvider = TabStyleProvider.CreateProvider(this);
               this.Invalidate();
            }
         }
      }

      /// <summary>
      /// Overrides TabControl.Multiline. Forced to true if Alignment is Left or Right. Does not matter if Alignment is Top or Bottom.
      /// </summary>
      [RefreshProperties(RefreshProperties.All), Category("Appearance")]
      public new bool Multiline
      {
         get
         {
            return base.Multiline;
         }
         set
         {
            base.Multiline = value;
            // Invalidates so the owner-drawn headers follow the new row layout.
            this.Invalidate();
         }
      }

      /// <summary>
      /// Gets or sets the padding
      /// </summary>
      [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
      public new Point Padding
      {
         get
         {
            // Padding lives on the style provider; the base control's Padding is hidden.
            return DisplayStyleProvider.Padding;
         }
         set
         {
            DisplayStyleProvider.Padding = value;
         }
      }


      public override bool RightToLeftLayout
      {
         get
         {
            return base.RightToLeftLayout;
         }
         set
         {
            base.RightToLeftLayout = value;
            // UpdateStyles re-reads CreateParams, which adds the right-to-left layout bits when
            // this is true.
            this.UpdateStyles();
         }
      }


      /// <summary>
      /// Gets or sets a value indicating whether the tab under the mouse pointer should be drawn highlighted.
      /// </summary>
      [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
      public bool HotTrack
      {
         get
         {
            // Stored on the provider; PaintTabBorder reads it to choose the hot border colour.
            return DisplayStyleProvider.HotTrack;
         }
         set
         {
            DisplayStyleProvider.HotTrack = value;
         }
      }

      /// <summary>
      /// Gets or sets a value indicatinng where the tabs are located on the <see cref="CustomTabControl"/>.
      /// </summary>
      /// <remarks>If Alignment is Left or Right Multiline is automatically set to true.</remarks>
      [Category("Appearance")]
      public new TabAlignment Alignment
      {
         get
         {
            return base.Alignment;
         }
         set
         {
            base.Alignment = value;
            // Top and Bottom force a single row, and Left and Right force several rows. Each
            // assignment goes through Multiline's setter, which invalidates.
            switch (value)
            {
               case TabAlignment.Top:
               case TabAlignment.Bottom:
                  Multiline = false;
                  break;
               case TabAlignment.Left:
               case TabAlignment.Right:
                  Multiline = true;
                  break;
            }
         }
      }

      /// <summary>
      /// Hide the original Appearance property (designer browsable)
      /// 
      /// Appearance is forced to TabAppearance.Normal
      /// </summary>
      [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
      public new TabAppearance Appearance
      {
         get
         {
            return base.Appearance;
         }
         set
         {
            // Ignores the value: the base always receives TabAppearance.Normal.
            base.Appearance = TabAppearance.Normal;
         }
      }

      /// <summary>
      /// Allows tabs to be positioned inside tabcontrol border
      /// </summary>
      public override Rectangle DisplayRectangle
      {
         get
         {
            // With no style, the pages fill the whole control and no strip is reserved.
            if (this.m_TabStyle == TabStyle.None)
               return new Rectangle(0, 0, this.Width, this.Height);

            int tabStripHeight = 0;
            int itemHeight = 0;
            switch (Alignment)
            {
               case TabAlignment.Top:
               case TabAlignment.Bottom:
                  itemHeight = ItemSize.Height;
                  break;
               case TabAlignment.Left:
               case TabAlignment.Right:
                  itemHeight = ItemSize.Width;
                  break;
            }

            // The strip depth is the tab size across the strip times the row count, plus 5.
            // Example: Top alignment, ItemSize.Height 20 and two rows give 45, so the page area is
            // (4, 45, Width - 8, Height - 49).
            tabStripHeight = 5 + (itemHeight * RowCount);
            Rectangle adjustedRect = new Rectangle(4, tabStripHeight, Width - 8, Height - tabStripHeight - 4);

            // Tab Control uses an interesting technique for vertical alignment
            // You can have larger tabs and the text will align at left or right edge automatically
            // No need to use owner drawn, or create special sized tabs, etc
            // So for this to work, only the top and bottom tabs must add the extra height
            // The left and right must NOT add the extra height
            switch (Alignment)
            {
               case TabAlignment.Top:
                  adjustedRect = new Rectangle(4, tabStripHeight, Width - 8, Height - tabStripHeight - 4);
                  break;
               // Bottom: the page starts 4 pixels from the top and stops above the strip.
               case TabAlignment.Bottom:
                  adjustedRect = new Rectangle(4, 4, Width - 8, Height - tabStripHeight - 4);
                  break;
               // Left: the strip takes the left side, so the page starts at the strip depth.
               case TabAlignment.Left:
                  adjustedRect = new Rectangle(tabStripHeight, 4, Width - tabStripHeight - 4, Height - 8);
                  break;
               // Right: the page starts at 4 and ends where the strip begins.
               case TabAlignment.Right:
                  adjustedRect = new Rectangle(4, 4, Width - tabStripHeight - 4, Height - 8);
                  break;
            }
            return adjustedRect;
         }
      }

      /// <summary>
      /// Gets the index of the tab under the mouse pointer
      /// </summary>
      [Browsable(false)]
      public int ActiveIndex
      {
         get
         {
            IntPtr windowUnderPointer = new IntPtr();
            Point pt = Control.MousePosition;
            MouseButtons mb = MouseButtons;
            // TCM_HITTEST takes the point in client coordinates and returns the index of the tab
            // under it, or -1.
            NativeMethods.TCHITTESTINFO hittestInfo = new NativeMethods.TCHITTESTINFO(PointToClient(pt));
            int index = NativeMethods.SendMessage(this.Handle, NativeMethods.TCM_HITTEST, IntPtr.Zero, NativeMethods.ToIntPtr(hittestInfo)).ToInt32();
            if (index != -1)
            {
               //return -1 if mouse is over a disabled tab
               if (!TabPages[index].Enabled)
               {
                  // A disabled tab reports -1, so callers treat it as no tab at all.
                  return -1;
               }
               // Every read made while the left button is held also calls the form's
               // OnFormBorderHoveringOverTab with the tab, the screen point and the window under
               // the pointer. OnDragOver, OnDragDrop and MouseClickMethod all read this property.
               if (mb == MouseButtons.Left)
               {
                  windowUnderPointer = WindowFromPhysicalPoint(pt);
                  CallingForm.OnFormBorderHoveringOverTab(this, index, pt, mb, windowUnderPointer);
               }
               return index;
            }
            return -1;
         }
      }

      /// <summary>
      /// Get the active tab page.
      /// </summary>
      [Browsable(false)]
      public TabPage ActiveTab
      {
         get
         {
            // Reads ActiveIndex once, so the form's hover callback runs at most once per call
            // here.
            int index = ActiveIndex;
            if (index > -1)
            {
               return TabPages[index];
            }
            return null;
         }
      }

      public void HideTab(TabPage page)
      {
         if (page != null && TabPages.Contains(page))
         {
            // Takes the page snapshot before the first removal, so ShowTab can later restore the
            // page's original position.
            ControlHideVisibleTabs();
            TabPages.Remove(page);
         }
      }

      /// <summary>
      /// The index refers to the snapshot order, not to the current visible pages.
      /// </summary>
      public void HideTab(int index)
      {
         if (ControlIndexIsValid(index))
         {
            HideTab(MyControlTabs[index]);
         }
      }

      public void HideTab(string key)
      {
         // Looks the key up among visible pages only, so a page that is already hidden is not
         // found.
         if (TabPages.ContainsKey(key))
         {
            HideTab(TabPages[key]);
         }
      }

      /// <summary>
      /// Only restores a page that is in the snapshot and currently hidden. Without a snapshot, it
      /// appends any absent page at the end. A page that is already visible is left alone.
      /// </summary>
      public void ShowTab(TabPage page)
      {
         if (page != null)
         {
            if (MyControlTabs != null)
            {
               if (!TabPages.Contains(page) && MyControlTabs.Contains(page))
               {
                  // Example: snapshot [A, B, C, D], visible [A, D], showing C. idx starts at 2; B
                  // is hidden and A is visible at 0, so idx becomes 1 and C goes between A and D.
                  int idx = MyControlTabs.IndexOf(page);
                  //figure out the position the tabpage should be re-inserted
                  if (idx > 0)
                  {
                     int n = idx - 1;
                     for (int i = n; i >= 0; i--)
                     {
                        if (TabPages.Contains(MyControlTabs[i]))
                        {
                           idx = TabPages.IndexOf(MyControlTabs[i]) + 1;
                           break;
                        }
                     }
                  }
                  // When no earlier snapshot page is visible, idx keeps its snapshot index. Any
                  // index at or past the visible count appends instead of inserting.
                  if (idx >= 0 && idx < TabPages.Count)
                  {
                     TabPages.Insert(idx, page);
                  }
                  else
                  {
                     TabPages.Add(page);
                  }
                  return;
               }
            }
            else if (!TabPages.Contains(page))
            {
               TabPages.Add(page);
            }
         }
      }

      public void ShowTab(int index)
      {
         if (ControlIndexIsValid(index))
         {
            ShowTab(MyControlTabs[index]);
         }
      }

      public void ShowTab(string key)
      {
         if (MyControlTabs != null)
         {
            // Matches the page name without regard to case. With no match, Find returns null and
            // ShowTab(null) does nothing.
            TabPage tp = MyControlTabs.Find(delegate(TabPage page) { return page.Name.Equals(key, StringComparison.OrdinalIgnoreCase); });
            ShowTab(tp);
         }
      }

      private bool ControlIndexIsValid(int indexToCheck)
      {
         // Also takes the snapshot if there is none yet, so the bounds check is against the
         // snapshot's count.
         ControlHideVisibleTabs();
         return indexToCheck >= 0 && indexToCheck < MyControlTabs.Count;
      }

      private void ControlHideVisibleTabs()
      {
         // Copies the current pages only the first time; later calls keep the first snapshot, and
         // ShowTab ignores pages missing from it.
         if (MyControlTabs == null)
         {
            MyControlTabs = new System.Collections.Generic.List<TabPage>();
            foreach (TabPage page in TabPages)
            {
               MyControlTabs.Add(page);
            }
         }
      }

      protected override void OnMouseDown(MouseEventArgs e)
      {
         base.OnMouseDown(e);
         if (this.AllowDrop)
         {
            // Stored in client coordinates as the drag origin for MoveTabPage.
            mDownPoint = new Point(e.X, e.Y);
         }
      }

      protected override void OnMouseUp(MouseEventArgs e)
      {
         base.OnMouseUp(e);
         if (this.AllowDrop)
         {
            // Clears the origin, so MoveTabPage starts no drag until the next press.
            mDownPoint = Point.Empty;
         }
      }

      protected override void OnDragOver(DragEventArgs drgevent)
      {
         base.OnDragOver(drgevent);
         Point pt;
         Rectangle tmpLastTabRect;
         int aTab;
         if (drgevent.Data.GetDataPresent(typeof(TabPage)))
         {
            // A dragged tab page may be dropped anywhere on the control; OnDragDrop picks the
            // position.
            drgevent.Effect = DragDropEffects.Move;
         }
         else if (drgevent.Data.GetDataPresent(DataFormats.FileDrop))
         {
            // This class's own MousePosition property: client coordinates, mirrored for
            // right-to-left layout.
            pt = MousePosition;
            aTab = ActiveIndex;
            // Files are refused while the pointer is over the last page.
            if (ActiveIndex < TabPages.Count - 1)
            {
               tmpLastTabRect = styleProvider.GetTabRect(aTab);
               // Selects the tab under the pointer once, on entering it, so the files land on the
               // page being hovered; lastTabRect stops repeated selection while the pointer stays
               // inside.
               if (tmpLastTabRect.Contains(pt) && lastTabRect != tmpLastTabRect)
               {
                  this.lastTabRect = tmpLastTabRect;
                  SelectTab(aTab);
               }
               drgevent.Effect = DragDropEffects.Copy;
            }
            else
               drgevent.Effect = DragDropEffects.None;
         }
         else
            drgevent.Effect = DragDropEffects.None;
      }

      protected override void OnDragDrop(DragEventArgs drgevent)
      {
         // Client coordinates, as mDownPoint is.
         Point aPoint = PointToClient(Control.MousePosition);
         // The pointer is read before the base handler runs. It is in client coordinates so it can
         // be compared with mDownPoint.
         base.OnDragDrop(drgevent);
         if (drgevent.Data.GetDataPresent(typeof(TabPage)))
         {
            drgevent.Effect = DragDropEffects.Move;
            // Check that the tabpage data has been dropped onto a different TabPage (than the parent)
            TabPage dragTabPage = (TabPage)drgevent.Data.GetData(typeof(TabPage));
            // Only a page still inside some tab control is moved. That control may be this one or
            // another, and the page is removed from it before insertion.
            if (dragTabPage.Parent != null)
            {
               // Dropping a tab on itself, or into a control with two pages or fewer, changes
               // nothing.
               if (ActiveTab != dragTabPage && TabPages.Count > 2)
               {
                  int hoverIndex = ActiveIndex;
                  // Only a page moving rightward within this control needs adjusting, because
                  // removing it first shifts the pages after it left by one.
                  if (dragTabPage.Parent.Equals(this) && TabPages.IndexOf(dragTabPage) < hoverIndex)
                  {
                     // The target steps back when the pointer is left of the press point or over
                     // the last page. Example: [A, B, C, D, +], dragging A onto + (4) gives 3;
                     // after the removal [B, C, D, +], inserting at 3 yields [B, C, D, A, +].
                     if (aPoint.X < mDownPoint.X || hoverIndex >= TabPages.Count - 1)
                     {
                        hoverIndex--;
                     }
                  }
                  // Keeps the insert index valid when the hover index was -1 or was stepped below
                  // zero.
                  if (hoverIndex < 0)
                     hoverIndex = 0;
               
                  // Remove the TabPage from the source TabControl (parent)
                  ((TabControl)(dragTabPage.Parent)).TabPages.Remove(dragTabPage);
                  // Insert the tab into the target TabControl
                  TabPages.Insert(hoverIndex, dragTabPage);
                  // ensure that the dropped tab is selected
                  SelectedTab = dragTabPage;
               }
            }
         }
      }

      /// <summary>
      /// Starts dragging the selected page once the pointer has left a box around the press point.
      /// Example: with a drag size of 4 by 4, the box reaches 4 pixels each way, 8 by 8 in all.
      /// </summary>
      private void MoveTabPage()
      {
         Point aPoint = Control.MousePosition;
         
         if (!mDownPoint.IsEmpty)
         {
            TabPage aPage = SelectedTab;
            // A selected page whose TabIndex property is 1 or less never starts a drag.
            if (aPage != null && aPage.TabIndex > 1)
            {
               Rectangle dragRect = new Rectangle(mDownPoint, Size.Empty);
               dragRect.Inflate(SystemInformation.DragSize);
               // Control.MousePosition is in screen coordinates; converting it makes it comparable
               // with mDownPoint.
               Point localPoint = this.PointToClient(aPoint);
               if (!dragRect.Contains(localPoint))
               {
                  // DoDragDrop returns only when the drag ends. Clearing the origin afterwards
                  // keeps the same press from starting a second drag.
                  this.DoDragDrop(aPage, DragDropEffects.All);
                  mDownPoint = Point.Empty;
               }
            }
         }
      }

      /// <summary>
      /// TabControl does not raise Scroll event so this needs to be handled separately
      /// </summary>
      [Category("Action")]
      public event ScrollEventHandler HScroll;
      [Category("Action")]
      public event EventHandler<TabControlEventArgs> TabImageClick;
      [Category("Action")]
      public event EventHandler<TabControlCancelEventArgs> TabClosing;
      /// <summary>
      /// Scroll position recorded at the last EndScroll; it is passed as the old value of each new
      /// HScroll event.
      /// </summary>
      int lastHScrollPosition;

      /// <summary>
      /// Starts a background thread that reads the global state of Ctrl, T, B, Left, Right and both
      /// Alt keys every 100 ms. It acts only when the foreground window is the form or one of its
      /// child windows. Ctrl+T runs the form's first executable with C:\, Ctrl+B does the same and
      /// then breaks out the new page, and Alt+Left or Alt+Right moves the selection.
      /// </summary>
      public void StartLogging()
      {
         long startTime = DateTime.Now.Ticks;
         Thread th = new Thread(delegate()
         {
            bool keyheld = false;
            while(true)
            {
               // Nothing is polled while the form reports its windows thread as sleeping; the loop
               // only waits.
               if (!CallingForm.windowsThreadSleeping)
               {
                  short pKeyState;
                  string st;
                  bool ctrlkeydown = false;
                  bool tkeydown = false;
                  bool bkeydown = false;
                  bool leftkeydown = false;
                  bool rightkeydown = false;
                  bool altkeydown = false;
                  bool anykeydown = false;

                  // GetAsyncKeyState sets the sign bit of its short while the key is down.
                  // Convert.ToString in base 2 prints a negative short as 16 digits starting with
                  // 1; for example, -32768 prints as a 1 followed by fifteen 0s. A result of 1,
                  // which marks only a press since the last call, prints as a single '1', and the
                  // length test rules it out.
                  pKeyState = NativeMethods.GetAsyncKeyState((int)Keys.ControlKey);
                  st = Convert.ToString(pKeyState, 2);
                  if (st[0] == '1' && (st.Length != 1))
                  {
                     ctrlkeydown = true;
                     anykeydown = true;
                  }
                  else
                  {
                     pKeyState = 0;
                  }
                  pKeyState = NativeMethods.GetAsyncKeyState((int)Keys.T);
                  st = Convert.ToString(pKeyState, 2);
                  if (st[0] == '1' && (st.Length != 1))
                  {
                     tkeydown = true;
                     anykeydown = true;
                  }
                  else
                  {
                     pKeyState = 0;
                  }
                  pKeyState = NativeMethods.GetAsyncKeyState((int)Keys.B);
                  st = Convert.ToString(pKeyState, 2);
                  if (st[0] == '1' && (st.Length != 1))
                  {
                     bkeydown = true;
                     anykeydown = true;
                  }
                  else
                  {
                     pKeyState = 0;
                  }
                  pKeyState = NativeMethods.GetAsyncKeyState((int)Keys.Left);
                  st = Convert.ToString(pKeyState, 2);
                  if (st[0] == '1' && (st.Length != 1))
                  {
                     leftkeydown = true;
                     anykeydown = true;
                  }
                  else
                  {
                     pKeyState = 0;
                  }
                  pKeyState = NativeMethods.GetAsyncKeyState((int)Keys.Right);
                  st = Convert.ToString(pKeyState, 2);
                  if (st[0] == '1' && (st.Length != 1))
                  {
                     rightkeydown = true;
                     anykeydown = true;
                  }
                  else
                  {
                     pKeyState = 0;
                  }
                  // Left and right Alt are read separately, and either one sets altkeydown.
                  pKeyState = NativeMethods.GetAsyncKeyState((int)Keys.LMenu);
                  st = Convert.ToString(pKeyState, 2);
                  if (st[0] == '1' && (st.Length != 1))
                  {
                     altkeydown = true;
                     anykeydown = true;
                  }
                  else
                  {
                     pKeyState = 0;
                  }
                  pKeyState = NativeMethods.GetAsyncKeyState((int)Keys.RMenu);
                  st = Convert.ToString(pKeyState, 2);
                  if (st[0] == '1' && (st.Length != 1))
                  {
                     altkeydown = true;
                     anykeydown = true;
                  }

                  // anykeydown is true when any of the watched keys is down. After an action, T, B,
                  // Left and Right must all be released before the next one, so a held key acts once.
                  if (tkeydown || bkeydown || leftkeydown || rightkeydown)
                     anykeydown = !keyheld;
                  else
                     keyheld = false;
                  // Windows are enumerated only past this point, so idle cycles cost just the key
                  // reads.
                  if (anykeydown)
                  {
                     Application.DoEvents();

                     // The form's child windows, with the form itself put at the front.
                     System.Collections.ArrayList windows = GetAllWindows(BEHandle);
                     windows.Insert(0, BEHandle);

                     // The shortcuts act only when one of those windows has the foreground, so
                     // keys pressed in other applications are ignored.
                     IntPtr handle = NativeMethods.GetForegroundWindow();

                     foreach (IntPtr ptr in windows)
                        if (ptr == handle)
                        {
                           // Ctrl takes precedence: with Ctrl down, Alt and the arrows are not
                           // considered, and Ctrl without T or B leaves the loop without acting.
                           if (ctrlkeydown)
                           {
                              if (tkeydown)//Defaulttab
                              {
                                 // T is tested before B, so Ctrl+T+B acts as Ctrl+T.
                                 CallingForm.RunExec(CallingForm.theExe[0].ToString(), @"C:\", true);
                              }
                              else
                              {
                                 if (bkeydown)//BreakoutTab
                                 {
                                    // Page count before the run, which the wait loop below
                                    // compares against.
                                    int indexdone = CallingForm.tabControl1.TabCount;
                                    CallingForm.RunExec(CallingForm.theExe[0].ToString(), @"C:\", true);
                                    // Blocks this worker thread for up to 5 s, until tabControl1
                                    // has more pages than before the call. Then comes a fixed 2 s
                                    // wait before the breakout; with no new page there is none.
                                    for (int tries = 0; CallingForm.tabControl1.TabCount <= indexdone && tries < 100; tries++)
                                    {
                                       Thread.Sleep(50);
                                    }
                                    if (CallingForm.tabControl1.TabCount > indexdone)
                                    {
                                       Thread.Sleep(2000);
		                               // Runs on this worker thread directly, not through Invoke
		                               // as the Alt+arrow actions do.
		                               CallingForm.tabBreakout(CallingForm.tabControl1.TabCount - 2, false);
                                    }
                                 }
                                 else
                                    break;
                              }
                           }
                           else
                           {
                              if (altkeydown)
                              {
                                 if (leftkeydown)
                                 {
                                    // Marshalled to the UI thread. The index stops at 0 at the
                                    // left end.
                                    Invoke((MethodInvoker)delegate { SelectedIndex = Math.Max(SelectedIndex - 1, 0); });

                                 }
                                 else
                                 {
                                    if (rightkeydown)
                                    {
                                       // Stops at TabCount - 2, so the last page is never selected
                                       // this way. Example: with 5 pages and 3 selected, Alt+Right
                                       // leaves the selection at 3.
                                       Invoke((MethodInvoker)delegate { SelectedIndex = Math.Min(SelectedIndex + 1, TabCount - 2); });
                                    }
                                    else
                                       break;
                                 }
                              }
                              else
                                 break;
                           }
                           // Every path leaves the loop once the foreground window is matched. The
                           // rest of the list is not scanned. Only a path that acted gets here.
                           keyheld = true;
                           break;
                        }
                  }
               }
               Application.DoEvents();
               // Pumps this thread's messages and then waits 100 ms, so the keys are sampled about
               // ten times a second.
               Thread.Sleep(100);
            }
         });
         th.Priority = ThreadPriority.Highest;
         th.IsBackground = true;
         th.SetApartmentState(ApartmentState.STA);
         th.Start();
      }

      /// <summary>
      /// Gives the native control a GDI font handle made from Font, sends a second message with no
      /// arguments, refreshes the styles and repaints when visible.
      /// </summary>
      protected override void OnFontChanged(EventArgs e)
      {
         // Create proper fonts for text rendering
         IntPtr hFont = this.Font.ToHfont();
		   NativeMethods.SendMessage(this.Handle, 0x0030, hFont, (IntPtr)(-1));
		   NativeMethods.SendMessage(this.Handle, 0x001D, IntPtr.Zero, IntPtr.Zero);
         base.UpdateStyles();

         if (Visible)
         {
            this.Invalidate();
         }
      }

      protected override void OnResize(EventArgs e)
      {
         // A bitmap cannot have zero size, so a collapsed control keeps its old buffers until it
         // has an area again.
         if (Width > 0 && Height > 0)
         {
            // The cached parent background depends on size, so it is dropped and rebuilt on the
            // next paint.
            if (backgroundImage_bmp != null)
            {
               backgroundImage_bmp.Dispose();
               backgroundImage_bmp = null;
            }

            if (backbuffer_graphics != null)
            {
               backbuffer_graphics.Dispose();
            }

            if (backbuffer_bmp != null)
            {
               backbuffer_bmp.Dispose();
            }

            // Both buffers are remade at the new size; each old graphics object is disposed before
            // its bitmap.
            backbuffer_bmp = new Bitmap(this.Width, this.Height);
            backbuffer_graphics = Graphics.FromImage(backbuffer_bmp);


            if (surface_graphics != null)
            {
               surface_graphics.Dispose();
            }

            if (surface_bmp != null)
            {
               surface_bmp.Dispose();
            }

            surface_bmp = new Bitmap(this.Width, this.Height);
            surface_graphics = Graphics.FromImage(surface_bmp);

            if (backgroundImage_bmp != null)
            {
               backgroundImage_bmp.Dispose();
               backgroundImage_bmp = null;
            }


         }
         base.OnResize(e);
      }

      /// <summary>
      /// create background image on next paint
      /// </summary>
      protected override void OnParentBackColorChanged(EventArgs e)
      {

         // Dropping the cache makes PaintTransparentControl render the parent again on the next
         // paint.
         if (backgroundImage_bmp != null)
         {
            backgroundImage_bmp.Dispose();
            backgroundImage_bmp = null;
         }

         // So the background updates when a new color is chosen
         base.OnParentBackColorChanged(e);
      }

      /// <summary>
      /// create background image on next paint
      /// </summary>
      protected override void OnParentBackgroundImageChanged(EventArgs e)
      {

         if (backgroundImage_bmp != null)
         {
            backgroundImage_bmp.Dispose();
            backgroundImage_bmp = null;
         }

         // So the background updates when a new image is chosen
         base.OnParentBackgroundImageChanged(e);
      }

      /// <summary>
      /// Invalidate transparent background when parent is repositioned
      /// </summary>
      private void InvalidatePosition(object sender, EventArgs e)
      {
         // Hooked to the parent's Resize by OnParentChanged, so resizing the parent repaints this
         // control.
         if (Visible)
         {
            this.Invalidate();
         }
      }

      protected override void OnParentChanged(EventArgs e)
      {
         base.OnParentChanged(e);
         if (Parent != null)
         {
            // Each parent change adds a handler to the new parent; earlier parents keep theirs.
            Parent.Resize += new EventHandler(this.InvalidatePosition);
         }

      }

      protected override void OnSelecting(TabControlCancelEventArgs e)
      {
         // Disabled pages cannot be selected. Cancel is set before the base raises Selecting, so
         // handlers already see e.Cancel as true.
         if (e.Action == TabControlAction.Selecting)
         {
            if (e.TabPage != null && e.TabPage.Enabled == false)
            {
               e.Cancel = true;
            }
         }
         base.OnSelecting(e);
      }

      protected override void OnSelected(TabControlEventArgs e)
      {
         base.OnSelected(e);
      }

      /// <summary>
      /// re-create background so it updates to new position
      /// </summary>
      protected override void OnMove(EventArgs e)
      {

         // Moving changes what lies behind the control, so the cached background is dropped and
         // the whole control is invalidated.
         if (Width > 0 && Height > 0)
         {
            if (backgroundImage_bmp != null)
            {
               backgroundImage_bmp.Dispose();
               backgroundImage_bmp = null;

            }
         }
         base.OnMove(e);
         this.Invalidate();
      }

      /// <summary>
      /// retain transparent background issue when adding controls
      /// </summary>
      protected override void OnControlAdded(ControlEventArgs e)
      {
         base.OnControlAdded(e);
         // Adding a page changes the headers, so a visible control repaints.
         if (Visible)
         {
            this.Invalidate();
         }
      }

      /// <summary>
      /// retain transparent background issue when removing controls
      /// </summary>
      protected override void OnControlRemoved(ControlEventArgs e)
      {
         base.OnControlRemoved(e);
         if (Visible)
         {
            this.Invalidate();
         }
      }

      [UIPermissionAttribute(SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows)]
      protected override bool ProcessMnemonic(char charCode)
      {
         // The first page whose text holds the mnemonic for the character is selected; for
         // example, "&Files" matches F. With no match, the base handling runs.
         foreach (TabPage page in TabPages)
         {
            if (Control.IsMnemonic(charCode, page.Text))
            {
               SelectedTab = page;
               return true;
            }
         }
         return base.ProcessMnemonic(charCode);
      }

      [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
      protected override void WndProc(ref Message m)
      {
         const int WM_HSCROLL = 0x114;

         switch (m.Msg)
         {
            case WM_HSCROLL:
               // The base processes the scroll first. The event then reports the low word of
               // wParam as the scroll type and the high word as the new position, with the last
               // recorded position as the old one.
               base.WndProc(ref m);
               OnHScroll(new ScrollEventArgs((ScrollEventType)NativeMethods.LoWord(m.WParam), lastHScrollPosition, NativeMethods.HiWord(m.WParam), ScrollOrientation.HorizontalScroll));
               return;
            default:
               break;
         }
         base.WndProc(ref m);
      }


      public void CloseAllTabs()
      {
         // Enumerates a copy, so removing pages does not disturb the loop. Each removed page is
         // disposed.
         foreach (TabPage tp in new ArrayList(this.TabPages))
         {
            this.TabPages.Remove(tp);
            tp.Dispose();
         }
      }

      public void IsTabClosing(IntPtr favfrmHandle, IntPtr Form1Handle)
      {
         // Reparents the window favfrmHandle into the last page's native window; reading Handle
         // creates that window if needed.
         IntPtr aTPHandle = TabPages[TabPages.Count - 1].Handle;
         SetParent(favfrmHandle, aTPHandle);
      }

      /// <summary>
      /// Closes one tab unless the control would be left with two pages or fewer. With Checking
      /// true, it only works out the index that would be selected and removes nothing. Returns the
      /// index to select, or SelectedIndex when no close applies.
      /// </summary>
      public static int deleteTab(CustomTabControl ctc, TabPage tab, int indexToDelete, int indexToAssignFocusTo, int activeIndex, bool Checking)
      {
         int newIndex;
         newIndex = ctc.SelectedIndex;
		   // Count - 1 > 1 means at least three pages, counting the reserved last one.
		   if (ctc.TabPages.Count - 1 > 1 && indexToDelete < ctc.TabPages.Count)
		   {
            anyPaints = false; //avoids formclosing exception
            // If the focus target is the last ordinary page or beyond it, focus moves one left.
            // Example: with 5 pages, deleting 3 gives 3 + 1 >= 4, so focus goes to 2. Deleting 1
            // gives 2 >= 4, which is false, so focus stays at 1: after the removal that is the
            // page that followed.
            if (indexToAssignFocusTo + 1 >= ctc.TabPages.Count - 1)
            {
               indexToAssignFocusTo = indexToAssignFocusTo - 1;
               newIndex = indexToAssignFocusTo;
            }

            if (!Checking)
            {
               // TabClosing subscribers can cancel the close by setting Cancel.
               TabControlCancelEventArgs e = new TabControlCancelEventArgs(tab, activeIndex, false, TabControlAction.Deselecting);
				   ctc.OnTabClosing(e);
				   if (!e.Cancel)
               {
                  ctc.TabPages.Remove(tab);
                  // We want the tab dispose 
                  tab.Dispose();
                  // With fewer than two pages left, focus falls back to the first page.
                  if (ctc.TabPages.Count < 2)
                  {
                     indexToAssignFocusTo = 0;
                  }
                  ctc.SelectedIndex = indexToAssignFocusTo;
                  newIndex = indexToAssignFocusTo;
                  // SelectedTab.Focus needs a selected page after the removal.
                  ctc.SelectedTab.Focus();
               }
            }
		   }
         // Painting resumes on every path, including when nothing was removed.
         anyPaints = true;
         return newIndex;
      }


      /// <summary>
      /// Handles a click in three steps, and each step is skipped once an earlier one has handled
      /// the click. The tab image raises TabImageClick, and the close box closes the tab through
      /// deleteTab. Otherwise the click updates the page checkboxes, or a right click opens the
      /// menu. Returns the index that should be selected; Checking is passed on so deleteTab can
      /// report without removing.
      /// </summary>
      public int MouseClickMethod(bool Checking, MouseEventArgs e)
      {
         // Client coordinates mirrored for right-to-left layout, in the same space as the image
         // and closer rectangles.
         Point aPoint = MousePosition;
         int index = SelectedIndex;
         int activeIndex = ActiveIndex;

         if (ServiceMouseClicks)
         {
            bool handled = false;

            // Image clicks are checked only when a handler is attached and the tab has an image
            // index or key.
            if (activeIndex > -1 && TabImageClick != null)
            {
               if (TabPages[activeIndex].ImageIndex > -1 || !String.IsNullOrEmpty(TabPages[activeIndex].ImageKey))
               {
                  if (ImageRect(activeIndex).Contains(aPoint))
                  {
                     // index is read again because a TabImageClick handler may change the
                     // selection.
                     OnTabImageClick(new TabControlEventArgs(TabPages[activeIndex], activeIndex, TabControlAction.Selected));
                     index = SelectedIndex;
                     handled = true;
                  }
               }
            }

            // The close box is ignored in design mode and when the provider does not show it.
            if (!handled && !DesignMode && activeIndex > -1 && styleProvider.ShowTabCloser)
            {
               if (GetTabCloserRect(activeIndex).Contains(aPoint))
               {
                  // Only a left click closes, and only with more than two pages. Any button on the
                  // close box still counts as handled, so it neither toggles a selection nor opens
                  // the menu.
                  if (e.Button == MouseButtons.Left)
                  {
                     if (TabPages.Count > 2)
                     {
                        TabPage page = ActiveTab;
                        int indexToDelete = SelectedIndex;
                        // The selected tab's index is the focus target, while the page closed is
                        // the one under the pointer.
                        int indexToAssignFocusTo = indexToDelete;
                        index = deleteTab(this, page, indexToDelete, indexToAssignFocusTo, activeIndex, Checking);
                     }
                  }
                  handled = true;
               }
            }

            // Do not allow the user to select the tab with the plus button on it
            if (!handled && SelectedIndex < TabCount - 1)
            {
               if (e.Button == MouseButtons.Left)
               {
                  // Each page must hold a control named cbSelected somewhere in its tree; indexing
                  // the first match throws if there is none.
                  CheckBox cb = TabPages[SelectedIndex].Controls.Find("cbSelected", true)[0] as CheckBox;

                  // Ctrl+click toggles this page alone and leaves the other pages and the range
                  // anchor as they are.
                  if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                  {
                     cb.Checked = !cb.Checked;
                     cb.Refresh();
                  }
                  else
                  {
                     if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                     {
                        // A Shift+click with no anchor anchors at the clicked page itself.
                        if (ControlStartTabIndex < 0)
                        {
                           ControlStartTabIndex = SelectedIndex;
                        }
                        // Clears every ordinary page, then checks the range between anchor and
                        // click, both included. Example: anchor 1 and a click on 4 check pages 1
                        // to 4; a later click on 0 checks 0 to 1. The anchor stays put and only
                        // the end moves.
                        for (int i = 0; i < TabCount - 1; i++)
                        {
                           cb = TabPages[i].Controls.Find("cbSelected", true)[0] as CheckBox;
                           cb.Checked = false;
                        }
                        ControlStopTabIndex = SelectedIndex;
                        int First = ControlStartTabIndex;
                        int Last = ControlStopTabIndex;
                        if (Last < First)
                        {
                           int TempIndex = First;
                           First = Last;
                           Last = TempIndex;
                        }
                        for (int i = First; i <= Last; i++)
                        {
                           cb = TabPages[i].Controls.Find("cbSelected", true)[0] as CheckBox;
                           cb.Checked = true;
                        }
                     }
                     else
                     {
                        // A plain click clears every page, checks the clicked one and makes it
                        // both anchor and end of a new range.
                        for (int i = 0; i < TabCount - 1; i++)
                        {
                           CheckBox tabCb = TabPages[i].Controls.Find("cbSelected", true)[0] as CheckBox;
                           tabCb.Checked = false;
                        }
                        ControlStartTabIndex = SelectedIndex;
                        ControlStopTabIndex = ControlStartTabIndex;
                        cb.Checked = true;
                     }
                  }
               }
               else if (e.Button == MouseButtons.Right)
               {
                  // The menu opens only for a right click without Ctrl or Shift.
                  if ((Control.ModifierKeys & Keys.Control) != Keys.Control)
                  {
                     if ((Control.ModifierKeys & Keys.Shift) != Keys.Shift)
                     {
                        // Counts checked ordinary pages to decide whether the close item is
                        // offered.
                        int numSelected = 0;
                        for (int i = 0; i < TabCount - 1; i++)
                        {
                           CheckBox cb = TabPages[i].Controls.Find("cbSelected", true)[0] as CheckBox;
                           if (cb.Checked == true)
                              numSelected = numSelected + 1;
                        }

                        // The items are cleared and added again on every right click. The order is
                        // Restore and Sort, then Close when something is checked, then Breakout
                        // when the tab under the pointer is not the last.
                        contextMenuStrip1.Items.Clear();

                        this.restoreTabToolStripMenuItem.Name = "restoreTabToolStripMenuItem";
                        this.restoreTabToolStripMenuItem.Size = new System.Drawing.Size(136, 22);
                        this.restoreTabToolStripMenuItem.Text = "Restore Closed Tab";

                        this.sortTabToolStripMenuItem.Name = "sortTabToolStripMenuItem";
                        this.sortTabToolStripMenuItem.Size = new System.Drawing.Size(136, 22);
                        this.sortTabToolStripMenuItem.Text = "Sort Selected Tabs";

                        this.tabBreakoutToolStripMenuItem.Name = "tabBreakoutToolStripMenuItem";
                        this.tabBreakoutToolStripMenuItem.Size = new System.Drawing.Size(136, 22);
                        this.tabBreakoutToolStripMenuItem.Text = "Breakout Selected Tabs";

                        contextMenuStrip1.Items.Add(this.restoreTabToolStripMenuItem);
                        contextMenuStrip1.Items.Add(this.sortTabToolStripMenuItem);
                        if (numSelected > 0)
                        {
                           this.deleteTabToolStripMenuItem.Name = "deleteTabToolStripMenuItem";
                           this.deleteTabToolStripMenuItem.Size = new System.Drawing.Size(136, 22);
                           this.deleteTabToolStripMenuItem.Text = "Close Selected Tabs";
                           // Removing before adding keeps exactly one Click handler attached,
                           // however often the menu is rebuilt.
                           this.deleteTabToolStripMenuItem.Click -= new System.EventHandler(this.deleteTabToolStripMenuItem_Click);
                           this.deleteTabToolStripMenuItem.Click += new System.EventHandler(this.deleteTabToolStripMenuItem_Click);
                           contextMenuStrip1.Items.Add(this.deleteTabToolStripMenuItem);
                        }

                        if (activeIndex < TabCount - 1)
                        {
                           contextMenuStrip1.Items.Add(this.tabBreakoutToolStripMenuItem);
                        }

                        // e.Location is in client coordinates, which Show takes relative to this
                        // control.
                        contextMenuStrip1.Show(this, e.Location);
                     }
                  }
               }
            }

            // Repaints at once, so checkbox and tab changes show immediately.
            this.Refresh();
         }
         return index;
      }

      protected override void OnMouseClick(MouseEventArgs e)
      {
         // This control's own handling runs before the base raises MouseClick. ServiceMouseClicks
         // starts false, so MouseClickMethod ignores the first click unless a caller set the flag
         // earlier.
         MouseClickMethod(false, e);
         base.OnMouseClick(e);
         ServiceMouseClicks = true;
      }

      protected virtual void OnTabImageClick(TabControlEventArgs e)
      {
         if (TabImageClick != null)
         {
            TabImageClick(this, e);
         }
      }

      protected virtual Boolean OnTabMouseOver(CustomTabControl ct, int hoverIndex, Point mousePos, IntPtr hwnd)
      {
         // Always reports that the hover was not handled.
         return false;
      }

      protected virtual void OnTabClosing(TabControlCancelEventArgs e)
      {
         if (TabClosing != null)
         {
            TabClosing(this, e);
         }
      }

      protected virtual void OnHScroll(ScrollEventArgs e)
      {
         // Invalidates first, since scrolling moves the tab headers.
         this.Invalidate();
         if (HScroll != null)
         {
            HScroll(this, e);
         }

         // Only EndScroll records the position, so OldValue stays at the starting point for every
         // event during one scroll.
         if (e.Type == ScrollEventType.EndScroll)
         {
            lastHScrollPosition = e.NewValue;
         }
      }

      public void RefreshTime()
      {
         // Invalidates the control and its child controls, so the pages repaint too.
         this.Invalidate(true);
      }

      protected override void OnMouseMove(MouseEventArgs e)
      {
         base.OnMouseMove(e);

         // A left-drag with AllowDrop on any page but the last focuses the control and may start
         // dragging the selected page.
         if (e.Button == MouseButtons.Left && this.AllowDrop)
         {
            // Do not allow the user to select the first tab with the add button
            if (SelectedIndex < TabPages.Count - 1)
            {
               this.Select();
               MoveTabPage();
            }
         }


      }

      protected override void OnPaint(PaintEventArgs e)
      {
         // Nothing is drawn while anyPaints is false or the form is sleeping; with the Opaque
         // style no background is erased either.
         if (anyPaints && !CallingForm.windowsThreadSleeping)
         {
            // The full invalidate requested by a partial paint arrives here and draws the whole
            // control once, whatever the clip.
            if (requireRefresh)
            {
               PaintTransparentControl(e.Graphics);
               requireRefresh = false; //repaints automatically when moved
               return;
            }

            //only do an internal paint if the rectangle is invalid
            if (e.ClipRectangle.Equals(ClientRectangle))
            {
               // A paint covering the whole client area draws at once. A partial paint becomes a
               // full invalidate with requireRefresh set, so the composed image goes out over the
               // whole client area.
               PaintTransparentControl(e.Graphics);
            }
            else
            {
               requireRefresh = true;
               Invalidate();
            }
         }
      }

      /// <summary>
      /// Draws in three stages and is skipped when the control has no area. The parent's background
      /// is cached in backgroundImage_bmp and copied into the back buffer. The tabs are drawn onto
      /// surface_bmp and blended in with the provider's opacity, and the back buffer is drawn to
      /// the screen in one call.
      /// </summary>
      private void PaintTransparentControl(Graphics graphics)
      {
         
         if (Width > 0 && Height > 0)
         {
            
            // The parent is rendered again only when the cache was dropped by a resize, a move or
            // a change to the parent's background.
            if (backgroundImage_bmp == null)
            {
               backgroundImage_bmp = new Bitmap(Width, Height);
               Graphics g = Graphics.FromImage(backgroundImage_bmp);
               g.Clear(Color.Transparent);
               this.PaintTransparentBackground(g, ClientRectangle);
               g.Dispose();
            }

            // Both working buffers are cleared to transparent on each paint, so nothing from the
            // previous frame remains.
            backbuffer_graphics.Clear(Color.Transparent);
            backbuffer_graphics.SmoothingMode = SmoothingMode.HighQuality;

            // Draw background transparently. Without this there is nothing to blur from! 
            backbuffer_graphics.DrawImageUnscaled(backgroundImage_bmp, 0, 0);

            // Draw all tabs
            surface_graphics.Clear(Color.Transparent);
            if (TabCount > 0)
            {
               if ((Alignment == TabAlignment.Top || Alignment == TabAlignment.Bottom) && (!Multiline))
               {
                  // Single-row top or bottom tabs are clipped 3 pixels in from each side of the
                  // client area.
                  surface_graphics.Clip = new Region(
                     new RectangleF(ClientRectangle.X + 3, ClientRectangle.Y,
                     ClientRectangle.Width - (2 * 3), ClientRectangle.Height));
               }

               if (Multiline)
               {
                  //draw the current row's tabs
                  for (int r = 0; r < RowCount; r++)
                  {
                     // Rows are painted in order, so later rows overlap earlier ones. Within a
                     // row, tabs go from last to first, so each earlier tab is drawn over the one
                     // after it. With a single row, every unselected tab qualifies.
                     for (int i = TabCount - 1; i >= 0; i--)
                     {
                        if (i != SelectedIndex && (RowCount == 1 || GetTabRow(i) == r))
                        {
                           PaintTabBackground(i, surface_graphics);
                        }
                     }
                  }
               }
               else
               {
                  // Last to first, so each earlier tab is drawn over the one after it.
                  for (int i = TabCount - 1; i >= 0; i--)
                  {
                     if (i != SelectedIndex)
                     {
                        PaintTabBackground(i, surface_graphics);
                     }
                  }
               }

               // paint the selected tab last
               if (SelectedIndex > -1)
               {
                  // Drawn last, so the selected tab sits above its neighbours.
                  PaintTabBackground(SelectedIndex, surface_graphics);
               }
            }
            surface_graphics.Flush();

            // Resulting tabs are then transferred to backbuffer via a matrix (which applies the transparency to the tabs)
            ColorMatrix matrix = new ColorMatrix();

            // Identity for red, green and blue, while the alpha entry scales each pixel's alpha by
            // the provider's opacity. Example: Opacity 0.8 turns alpha 255 into 204.
            matrix.Matrix00 = matrix.Matrix11 = matrix.Matrix22 = matrix.Matrix44 = 1.0f;
            matrix.Matrix33 = styleProvider.Opacity;

            using (ImageAttributes imgAttributes = new ImageAttributes())
            {
               imgAttributes.SetColorMatrix(matrix);
               backbuffer_graphics.DrawImage(surface_bmp, new Rectangle(0, 0, surface_bmp.Width, surface_bmp.Height), 0, 0, surface_bmp.Width, surface_bmp.Height, GraphicsUnit.Pixel, imgAttributes);
            }
            backbuffer_graphics.Flush();

            // And finally everything is transfered once again onto the control
            if (RightToLeftLayout)
            { // Flip back...
               // With right-to-left layout the buffer is drawn one pixel to the left, unscaled.
               graphics.DrawImageUnscaled(backbuffer_bmp, -1, 0);
            }
            else
            {
               graphics.SmoothingMode = SmoothingMode.HighQuality;
               graphics.DrawImage(backbuffer_bmp, 0, 0);
            }

            
         }
      }

      /// <summary>
      /// Paint control onto a graphics object by invoking the OnPaintBackground/OnPaint methods
      /// Used to create background for a transparent containing TabControl 
      /// </summary>
      protected void PaintTransparentBackground(Graphics graphics, Rectangle clipRect)
      {
         // Without a parent nothing is drawn. Otherwise the transform shifts by the control's
         // location, so the parent paints the area behind this control at the buffer's origin.
         // Example: at Location (10, 20), the parent's point (10, 20) lands at (0, 0).
         if (Parent != null)
         {
            clipRect.Offset(this.Location);
            // Save and Restore keep the transform and smoothing changes from reaching later
            // drawing on the same graphics.
            GraphicsState pevst = graphics.Save();
            graphics.TranslateTransform(-this.Location.X, -this.Location.Y);
            graphics.SmoothingMode = SmoothingMode.None;

            PaintEventArgs p = new PaintEventArgs(graphics, clipRect);
            try
            {
               //did a direct invoke because have to paint with a clipRect not the controls
               InvokePaintBackground(this.Parent, p);
               // Background first, then the parent's own painting, both limited to the area behind
               // this control.
               InvokePaint(this.Parent, p);
            }
            finally
            {
               graphics.Restore(pevst);
               clipRect.Offset(-this.Location.X, -this.Location.Y);
            }
         }
      }


      /// <summary>
      /// First the background (tab + page).
      /// </summary>
      private void PaintTabBackground(int index, Graphics graphics)
      {
         // Fills the combined tab-and-page outline with the page's brush, then lets the provider
         // draw the tab and adds the image and the text. Any exception is discarded, so one tab
         // that fails to paint does not stop the others.
         try
         {
            graphics.SmoothingMode = SmoothingMode.HighQuality;

            using (GraphicsPath path = GetPath(index))
            {
               // Fill target tab with target page's back color - This ensures correct tab color when control Backcolor is Transparent.
               using (Brush br = styleProvider.GetPageBackgroundBrush(index))
                  graphics.FillPath(br, path);


               // With no style, only the fill is drawn.
               if (DisplayStyle != TabStyle.None)
               {
                  styleProvider.PaintTab(index, graphics);
                  PaintTabImage(index, graphics);
                  PaintTabContents(index, graphics);
               }
            }
         }
         catch (Exception) { }
      }

      /// <summary>
      /// Paints the tab border.
      /// </summary>
      private void PaintTabBorder(GraphicsPath path, int index, Graphics graphics)
      {
         // Border colour is chosen in this order: selected, then hovered when hot tracking is on,
         // then normal. The hover test reads ActiveIndex, which reports to the form while the left
         // button is down.
         graphics.SmoothingMode = SmoothingMode.None;

         Color borderColor;
         if (index == SelectedIndex)
         {
            borderColor = styleProvider.BorderColorSelected;
         }
         else if (styleProvider.HotTrack && index == ActiveIndex)
         {
            borderColor = styleProvider.BorderColorHot;
         }
         else
         {
            borderColor = styleProvider.BorderColor;
         }

         using (Pen pen = new Pen(borderColor))
            graphics.DrawPath(pen, path);
      }

      /// <summary>
      /// Paint tab text.
      /// </summary>
      private void PaintTabContents(int index, Graphics graphics)
      {
         graphics.SmoothingMode = SmoothingMode.HighQuality;
         graphics.TextRenderingHint = Drawing.Text.TextRenderingHint.ClearTypeGridFit;

         // Text
         Rectangle textRect = TabTextArea(index);
         // The selected colour wins even on a disabled page. Other enabled pages use TextColor,
         // and disabled ones use TextColorDisabled.
         if (SelectedIndex == index)
         {
            using (Brush brush = new SolidBrush(styleProvider.TextColorSelected))
               graphics.DrawString(TabPages[index].Text, Font, brush, textRect, GetStringFormat());
         }
         else if (TabPages[index].Enabled)
         {
            using (Brush brush = new SolidBrush(styleProvider.TextColor))
               graphics.DrawString(TabPages[index].Text, Font, brush, textRect, GetStringFormat());
         }
         else
         {
            using (Brush brush = new SolidBrush(styleProvider.TextColorDisabled))
               graphics.DrawString(TabPages[index].Text, Font, brush, textRect, GetStringFormat());
         }
      }

      private void PaintTabImage(int index, Graphics graphics)
      {
         Image tabImage = null;
         graphics.SmoothingMode = SmoothingMode.HighQuality;
         // An image index is used only when it lies inside the image list. Otherwise the key is
         // used, unless it is "(none)" or missing from the list. With neither, no image is drawn.
         if (TabPages[index].ImageIndex > -1 && ImageList != null && ImageList.Images.Count > TabPages[index].ImageIndex)
         {
            tabImage = ImageList.Images[TabPages[index].ImageIndex];
         }
         else if (!String.IsNullOrEmpty(TabPages[index].ImageKey) && !TabPages[index].ImageKey.Equals("(none)", StringComparison.OrdinalIgnoreCase) && ImageList != null && ImageList.Images.ContainsKey(TabPages[index].ImageKey))
         {
            tabImage = ImageList.Images[TabPages[index].ImageKey];
         }

         if (tabImage != null)
         {
            if (RightToLeftLayout)
            {
               // RotateFlip mirrors, in place, the image object the list returned, before it is
               // drawn.
               tabImage.RotateFlip(RotateFlipType.RotateNoneFlipX);
            }

            Rectangle imageBounds = ImageRect(index);
            if (TabPages[index].Enabled)
            {
               graphics.DrawImage(tabImage, imageBounds);
            }
            else
            {
               // Disabled pages get a greyed image drawn at the top-left of the image rectangle;
               // the rectangle's size is not applied in this call.
               ControlPaint.DrawImageDisabled(
                    graphics, tabImage, imageBounds.X, imageBounds.Y, Color.Transparent);
            }
         }
      }

      /// <summary>
      /// Return text format
      /// </summary>
      private StringFormat GetStringFormat()
      {
         // Left and Right alignments get vertical text, and every alignment centres the text both
         // ways.
         StringFormat format = null;
         switch (Alignment)
         {
            case TabAlignment.Top:
            case TabAlignment.Bottom:
               format = new StringFormat();
               break;
            case TabAlignment.Left:
            case TabAlignment.Right:
               format = new StringFormat(StringFormatFlags.DirectionVertical);
               break;
         }

         format.Alignment = StringAlignment.Center;
         format.LineAlignment = StringAlignment.Center;

         // The hotkey underline shows only when the containing form has KeyPreview set.
         if (FindForm() != null && FindForm().KeyPreview)
         {
            format.HotkeyPrefix = Drawing.Text.HotkeyPrefix.Show;
         }
         else
         {
            format.HotkeyPrefix = Drawing.Text.HotkeyPrefix.Hide;
         }

         if (RightToLeft == System.Windows.Forms.RightToLeft.Yes)
         {
            format.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
         }

         return format;
      }

      private GraphicsPath GetPath(int index)
      {
         // The caller disposes the path. The provider adds the tab outline and AddPageBorder
         // continues it round the page. Closing the figure joins the last point to the first, so
         // FillPath covers tab and page as one shape.
         GraphicsPath path = new GraphicsPath();
         Rectangle pageRect = GetPageBounds(index);
         Rectangle tabRect = styleProvider.GetTabRect(index);
         styleProvider.AddTabBorder(path, tabRect);
         path = AddPageBorder(path, pageRect, tabRect);
         path.CloseFigure();
         return path;
      }

      /// <summary>
      /// All of tab except header
      /// </summary>
      public Rectangle GetPageBounds(int index)
      {
         // There is no per-page bounds property, so the page's Bounds are grown by one pixel each
         // way and moved up-left by one to meet the tab.
         Rectangle bounds = new Rectangle();

         // There is no bounds property for individual pages, so must calculate...

         bounds = TabPages[index].Bounds;

         // Add a little extra to width and height for padding
         bounds.Width += 1;
         bounds.Height += 1;

         // Eliminate gap between tabs
         bounds.X -= 1;
         bounds.Y -= 1;

         // Ignore any pages outside display rectangle bottom range (Multiline - RowCount automatically adjusted)
         if (bounds.Bottom > this.Height - 4)
         {
            // Keeps the bottom at Height - 4. Example: Height 100 and Bounds (4, 30, 192, 68)
            // become (3, 29, 193, 69), with bottom 98; the height drops by (98 - 100) + 4 = 2 to
            // 67, so the bottom is 96.
            bounds.Height -= (bounds.Bottom - this.Height) + 4;
         }

         return bounds;
      }

      /// <summary>
      /// Text including image + closer
      /// </summary>
      private Rectangle TabTextArea(int index)
      {
         // Starts from the bounds of the provider's tab outline and insets them by alignment. It
         // then removes the space the image and close box take, and trims each end until it lies
         // inside the outline. Example: Top with bounds (10, 2, 80, 22) first becomes (10, 6, 80,
         // 16).
         Rectangle textRect = new Rectangle();
         using (GraphicsPath path = styleProvider.GetTabBorder(index))
         {
            RectangleF bounds = path.GetBounds();
            textRect = new Rectangle((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);

            switch (Alignment)
            {
               case TabAlignment.Top:
                  textRect.Y += 4;
                  textRect.Height -= (2 * 3);
                  break;
               case TabAlignment.Bottom:
                  textRect.Y += 2;
                  textRect.Height -= (2 * 3);
                  break;
               case TabAlignment.Left:
                  textRect.X += 4;
                  textRect.Width -= (2 * 3);
                  break;
               case TabAlignment.Right:
                  textRect.X += 2;
                  textRect.Width -= (2 * 3);
                  break;
            }

            // Image
            if (ImageList != null && (TabPages[index].ImageIndex > -1 || (!String.IsNullOrEmpty(TabPages[index].ImageKey) && !TabPages[index].ImageKey.Equals("(none)", StringComparison.OrdinalIgnoreCase))))
            {

               Rectangle imgRect = ImageRect(index);
               if ((Alignment == TabAlignment.Top || Alignment == TabAlignment.Bottom))
               {
                  if ((styleProvider.ImageAlign & NativeMethods.AnyLeftAlign) != 0)
                  {
                     // Text starts 4 pixels past the image, and the width is cut so the right edge
                     // comes back to the outline's right. Example: bounds right 90, width 80 and
                     // image right 34 give X 38 and a right edge of 118, so the width drops by 28
                     // to 52.
                     textRect.X = imgRect.Right + 4;

                     // -4 for right padding on text in Top/Bottom aligments
                     textRect.Width -= (textRect.Right - (int)bounds.Right);

                     // Close button
                     if (styleProvider.ShowTabCloser)
                     {
                        Rectangle closeRect = GetTabCloserRect(index);
                        if (RightToLeftLayout)
                        {
                           // Right-to-left: the close box is at the left, so the text starts 4
                           // pixels after it and the width shrinks by the same shift.
                           textRect.Width -= (closeRect.Right + 4) - textRect.X;
                           textRect.X = (closeRect.Right + 4);
                        }
                        else
                        {
                           // Left-to-right: the close box is at the right, so the text stops 4
                           // pixels before it.
                           textRect.Width -= ((int)bounds.Right - closeRect.X) + 4;
                        }
                     }
                  }
                  else if ((styleProvider.ImageAlign & NativeMethods.AnyCenterAlign) != 0)
                  {
                     // Close button
                     if (styleProvider.ShowTabCloser)
                     {
                        Rectangle closeRect = GetTabCloserRect(index);
                        if (RightToLeftLayout)
                        {
                           textRect.Width -= (closeRect.Right + 4) - textRect.X;
                           textRect.X = (closeRect.Right + 4);
                        }
                        else
                        {
                           textRect.Width -= ((int)bounds.Right - closeRect.X) + 4;
                        }
                     }
                  }
                  else
                  {
                     // -4 for right padding on text in Top/Bottom aligments
                     textRect.Width -= ((int)bounds.Right - imgRect.X) + 4;

                     // Close button
                     if (styleProvider.ShowTabCloser)
                     {
                        Rectangle closeRect = GetTabCloserRect(index);
                        if (RightToLeftLayout)
                        {
                           textRect.Width -= (closeRect.Right + 4) - textRect.X;
                           textRect.X = (closeRect.Right + 4);
                        }
                        else
                        {
                           textRect.Width -= ((int)bounds.Right - closeRect.X) + 4;
                        }
                     }
                  }
               }
               else
               {
                  if ((styleProvider.ImageAlign & NativeMethods.AnyLeftAlign) != 0)
                  {
                     // Vertical tabs mirror the horizontal case, with Y and height taking the
                     // roles of X and width.
                     textRect.Y = imgRect.Y + 4;

                     // -4 for bottom padding on text in Left/Right aligments
                     textRect.Height -= (textRect.Bottom - (int)bounds.Bottom);

                     // Close button
                     if (styleProvider.ShowTabCloser)
                     {
                        Rectangle closeRect = GetTabCloserRect(index);
                        if (RightToLeftLayout)
                        {
                           textRect.Height -= (closeRect.Bottom + 4) - textRect.Y;
                           textRect.Y = (closeRect.Bottom + 4);
                        }
                        else
                        {
                           textRect.Height -= ((int)bounds.Bottom - closeRect.Y) + 4;
                        }
                     }
                  }
                  else if ((styleProvider.ImageAlign & NativeMethods.AnyCenterAlign) != 0)
                  {
                     // Close button
                     if (styleProvider.ShowTabCloser)
                     {
                        Rectangle closeRect = GetTabCloserRect(index);
                        if (RightToLeftLayout)
                        {
                           textRect.Height -= (closeRect.Bottom + 4) - textRect.Y;
                           textRect.Y = (closeRect.Bottom + 4);
                        }
                        else
                        {
                           textRect.Height -= ((int)bounds.Bottom - closeRect.Y) + 4;
                        }
                     }
                  }
                  else
                  {
                     // -4 for bottom padding on text in Left/Right aligments
                     textRect.Height -= ((int)bounds.Bottom - imgRect.Y) + 4;

                     // Close button
                     if (styleProvider.ShowTabCloser)
                     {
                        Rectangle closeRect = GetTabCloserRect(index);
                        if (RightToLeftLayout)
                        {
                           textRect.Height -= (closeRect.Bottom + 4) - textRect.Y;
                           textRect.Y = (closeRect.Bottom + 4);
                        }
                        else
                        {
                           textRect.Height -= ((int)bounds.Bottom - closeRect.Y) + 4;
                        }
                     }
                  }
               }
            }
            else
            {
               // With no image, only the close box is cut out: at the right or bottom end, or at
               // the left or top with right-to-left layout.
               if (styleProvider.ShowTabCloser)
               {
                  Rectangle closeRect = GetTabCloserRect(index);
                  if (Alignment == TabAlignment.Top || Alignment == TabAlignment.Bottom)
                  {
                     if (RightToLeftLayout)
                     {
                        textRect.Width -= (closeRect.Right + 4) - textRect.X;
                        textRect.X = (closeRect.Right + 4);
                     }
                     else
                     {
                        textRect.Width -= ((int)bounds.Right - closeRect.X) + 4;
                     }
                  }
                  else
                  {
                     if (RightToLeftLayout)
                     {
                        textRect.Height -= (closeRect.Bottom + 4) - textRect.Y;
                        textRect.Y = (closeRect.Bottom + 4);
                     }
                     else
                     {
                        textRect.Height -= ((int)bounds.Bottom - closeRect.Y) + 4;
                     }
                  }
               }
            }

            // trim text width for horizontal tabs
            if (Alignment == TabAlignment.Top || Alignment == TabAlignment.Bottom)
            {
               // right trim width
               while (!path.IsVisible(textRect.Right, textRect.Y) && textRect.Width > 0)
               {
                  // Each trim loop moves an edge one pixel at a time until that end's top or left
                  // corner lies inside the tab outline or the size reaches 0. This keeps the text
                  // off the parts of the rectangle the outline does not cover.
                  textRect.Width -= 1;
               }

               // left trim width and move x over
               while (!path.IsVisible(textRect.X, textRect.Y) && textRect.Width > 0)
               {
                  textRect.X += 1;
                  textRect.Width -= 1;
               }
            }
            else
            {
               // trim text height for vertical tabs

               // bottom trim height
               while (!path.IsVisible(textRect.X, textRect.Bottom) && textRect.Height > 0)
               {
                  textRect.Height -= 1;
               }

               // top trim height and move y down
               while (!path.IsVisible(textRect.X, textRect.Y) && textRect.Height > 0)
               {
                  textRect.Y += 1;
                  textRect.Height -= 1;
               }
            }
         }
         return textRect;
      }

      public int GetTabRow(int index)
      {
         // The row number is the tab's offset across the strip divided by its size there. Example:
         // Top, tab height 20 and Y 22 give (22 - 2) / 20 = 1. Bottom counts from the far edge:
         // Height 200 and Y 178 give 20 / 20 - 1 = 0.
         Rectangle tabRect = GetTabRect(index);
         int row = -1;
         switch (Alignment)
         {
            case TabAlignment.Top:
               row = (tabRect.Y - 2) / tabRect.Height;
               break;
            case TabAlignment.Bottom:
               row = (Height - tabRect.Y - 2) / tabRect.Height - 1;
               break;
            case TabAlignment.Left:
               row = (tabRect.X - 2) / tabRect.Width;
               break;
            case TabAlignment.Right:
               row = (Width - tabRect.X - 2) / tabRect.Width - 1;
               break;
         }
         return row;
      }

      /// <summary>
      /// Returns the row as X and the position within the row as Y. Without multiline, or with one
      /// row, it is (0, index). Otherwise it counts, in index order, the tabs sharing this tab's
      /// row offset up to the tab itself, so the third tab in its row gives position 2. (0, 0)
      /// comes back when no tab matches.
      /// </summary>
      public Point GetTabPosition(int index)
      {
         if (!Multiline)
         {
            return new Point(0, index);
         }
         if (RowCount == 1)
         {
            return new Point(0, index);
         }
         int row = GetTabRow(index);
         Rectangle tabRect = GetTabRect(index);
         int pos = -1;
         for (int i = 0; i < TabCount; i++)
         {
            Rectangle rect = GetTabRect(i);
            if (Alignment == TabAlignment.Top || Alignment == TabAlignment.Bottom)
            {
               if (rect.Y == tabRect.Y)
               {
                  pos = pos + 1;
               }
            }
            else
            {
               if (rect.X == tabRect.X)
               {
                  pos = pos + 1;
               }
            }
            if (rect.Location.Equals(tabRect.Location))
            {
               return new Point(row, pos);
            }
         }
         return new Point(0, 0);
      }

      /// <summary>
      /// Is the tab index provided the first in the row - useful for drawing lines
      /// </summary>
      public Boolean IsFirstTabInRow(int index)
      {
         // A negative index is never first, and index 0 always is. Any other tab is first when its
         // rectangle starts 2 pixels along the strip.
         if (index < 0)
         {
            return false;
         }
         Boolean retval = index == 0;
         if (!retval)
         {
            if (Alignment == TabAlignment.Top || Alignment == TabAlignment.Bottom)
            {
               if (GetTabRect(index).X == 2)
               {
                  retval = true;
               }
            }
            else
            {
               if (GetTabRect(index).Y == 2)
               {
                  retval = true;
               }
            }
         }
         return retval;
      }

      /// <summary>
      /// Finish defining path 
      /// </summary>
      private GraphicsPath AddPageBorder(GraphicsPath path, Rectangle pageRect, Rectangle tabRect)
      {
         // Continues the path from where the tab outline ends, round the page edges and back to
         // the tab's start. The stretch of page edge under the tab stays open, so tab and page
         // share one outline. Example for Top: from the tab's right along the page top, down the
         // right side, along the bottom, up the left side and across to the tab's left.
         switch (Alignment)
         {
            case TabAlignment.Top:
               path.AddLine(tabRect.Right, pageRect.Y, pageRect.Right, pageRect.Y);
               path.AddLine(pageRect.Right, pageRect.Y, pageRect.Right, pageRect.Bottom);
               path.AddLine(pageRect.Right, pageRect.Bottom, pageRect.X, pageRect.Bottom);
               path.AddLine(pageRect.X, pageRect.Bottom, pageRect.X, pageRect.Y);
               path.AddLine(pageRect.X, pageRect.Y, tabRect.X, pageRect.Y);
               break;
            case TabAlignment.Bottom:
               path.AddLine(tabRect.X, pageRect.Bottom, pageRect.X, pageRect.Bottom);
               path.AddLine(pageRect.X, pageRect.Bottom, pageRect.X, pageRect.Y);
               path.AddLine(pageRect.X, pageRect.Y, pageRect.Right, pageRect.Y);
               path.AddLine(pageRect.Right, pageRect.Y, pageRect.Right, pageRect.Bottom);
               path.AddLine(pageRect.Right, pageRect.Bottom, tabRect.Right, pageRect.Bottom);
               break;
            case TabAlignment.Left:
               path.AddLine(pageRect.X, tabRect.Y, pageRect.X, pageRect.Y);
               path.AddLine(pageRect.X, pageRect.Y, pageRect.Right, pageRect.Y);
               path.AddLine(pageRect.Right, pageRect.Y, pageRect.Right, pageRect.Bottom);
               path.AddLine(pageRect.Right, pageRect.Bottom, pageRect.X, pageRect.Bottom);
               path.AddLine(pageRect.X, pageRect.Bottom, pageRect.X, tabRect.Bottom);
               break;
            case TabAlignment.Right:
               path.AddLine(pageRect.Right, tabRect.Bottom, pageRect.Right, pageRect.Bottom);
               path.AddLine(pageRect.Right, pageRect.Bottom, pageRect.X, pageRect.Bottom);
               path.AddLine(pageRect.X, pageRect.Bottom, pageRect.X, pageRect.Y);
               path.AddLine(pageRect.X, pageRect.Y, pageRect.Right, pageRect.Y);
               path.AddLine(pageRect.Right, pageRect.Y, pageRect.Right, tabRect.Y);
               break;
         }

         return path;
      }

      /// <summary>
      /// Image bounds needed before text bounds can be calculated - see TabTextArea method
      /// </summary>
      private Rectangle ImageRect(int index)
      {
         // Path used for trimming (reshaping) image bounds
         using (GraphicsPath path = styleProvider.GetTabBorder(index))
         {
            // The outline is disposed once the rectangle is computed.
            return ImageRect(path);
         }
      }

      private Rectangle ImageRect(GraphicsPath path)
      {
         // A 16 by 16 box, placed by the provider's ImageAlign inside the inset outline bounds and
         // centred across the strip at an offset of floor((height - 16) / 2), for example 3 for a
         // height of 22. Left alignment slides right until the top-left corner is inside the
         // outline, then 4 more. Right alignment slides left from the far edge, then 4 more.
         Rectangle imageRect = new Rectangle();
         RectangleF bounds = path.GetBounds();

         switch (Alignment)
         {
            case TabAlignment.Top:
               bounds.Y += 4;
               bounds.Height -= (2 * 3);
               break;
            case TabAlignment.Bottom:
               bounds.Y += 2;
               bounds.Height -= (2 * 3);
               break;
            case TabAlignment.Left:
               bounds.X += 4;
               bounds.Width -= (2 * 3);
               break;
            case TabAlignment.Right:
               bounds.X += 2;
               bounds.Width -= (2 * 3);
               break;
         }


         if (Alignment == TabAlignment.Top || Alignment == TabAlignment.Bottom)
         {
            if ((styleProvider.ImageAlign & NativeMethods.AnyLeftAlign) != 0)
            {
               imageRect = new Rectangle((int)(bounds.X), (int)bounds.Y + (int)Math.Floor((bounds.Height - 16) / 2.0), 16, 16);

               // trim the corners
               while (!path.IsVisible(imageRect.X, imageRect.Y))
               {
                  imageRect.X++;
               }
               imageRect.X += 4;

            }
            else if ((styleProvider.ImageAlign & NativeMethods.AnyCenterAlign) != 0)
            {
               // Centre alignment starts half of (width - height + 2) from the left edge.
               imageRect = new Rectangle((int)bounds.X + ((int)bounds.Right - (int)bounds.X - (int)bounds.Height + 2) / 2, (int)bounds.Y + (int)Math.Floor((bounds.Height - 16) / 2.0), 16, 16);
            }
            else
            {
               imageRect = new Rectangle((int)bounds.Right, (int)bounds.Y + (int)Math.Floor((bounds.Height - 16) / 2.0), 16, 16);

               // trim the corners
               while (!path.IsVisible(imageRect.Right, imageRect.Y))
               {
                  imageRect.X--;
               }

               imageRect.X -= 4;

               // shift over for tabCloser
               if (styleProvider.ShowTabCloser && !RightToLeftLayout)
               {
                  // Without right-to-left layout the close box is on the right, so a right-aligned
                  // image steps 10 more pixels left to clear it.
                  imageRect.X -= (10);
               }
            }
         }
         else
         {
            // Vertical tabs swap the axes: the box is centred across the strip and slides along Y.
            if ((styleProvider.ImageAlign & NativeMethods.AnyLeftAlign) != 0)
            {
               imageRect = new Rectangle((int)(bounds.X) + (int)Math.Floor((bounds.Width - 16) / 2.0), (int)bounds.Y, 16, 16);

               // trim the corners
               while (!path.IsVisible(imageRect.X, imageRect.Y))
               {
                  imageRect.Y++;
               }
               imageRect.Y += 4;

            }
            else if ((styleProvider.ImageAlign & NativeMethods.AnyCenterAlign) != 0)
            {
               imageRect = new Rectangle((int)bounds.X + (int)Math.Floor((bounds.Width - 16) / 2.0), (int)bounds.Y + ((int)bounds.Bottom - (int)bounds.Y - (int)bounds.Width + 2) / 2, 16, 16);
            }
            else
            {
               imageRect = new Rectangle((int)bounds.X + (int)Math.Floor((bounds.Width - 16) / 2.0), (int)bounds.Bottom, 16, 16);

               // trim the corners
               while (!path.IsVisible(imageRect.X, imageRect.Bottom))
               {
                  imageRect.Y--;
               }
               imageRect.Y -= 4;

               // shift over for tabCloser
               if (styleProvider.ShowTabCloser && !RightToLeftLayout)
               {
                  imageRect.Y -= (10);
               }
            }
         }

         return imageRect;
      }

      /// <summary>
      /// Get tab close button bounds
      /// </summary> 
      public Rectangle GetTabCloserRect(int index)
      {
         // A 6 by 6 box starts at the outline's far edge, or its near edge with right-to-left
         // layout. It steps inward one pixel at a time until its leading corner is inside the
         // outline or it passes the control's edge, then moves 4 more. The last step moves it 6
         // left and 1 up and grows it to 9 by 9; MouseClickMethod tests clicks against this larger
         // box.
         Rectangle closerRect = new Rectangle();

         using (GraphicsPath path = styleProvider.GetTabBorder(index))
         {
            RectangleF bounds = path.GetBounds();
            // Create a padded area for the tab closer - padding being dependang on aligment
            switch (Alignment)
            {
               case TabAlignment.Top:
                  bounds.Y += 4;
                  bounds.Height -= (2 * 3);
                  break;
               case TabAlignment.Bottom:
                  bounds.Y += 2;
                  bounds.Height -= (2 * 3);
                  break;
               case TabAlignment.Left:
                  bounds.X += 4;
                  bounds.Width -= (2 * 3);
                  break;
               case TabAlignment.Right:
                  bounds.X += 2;
                  bounds.Width -= (2 * 3);
                  break;
            }

            if (Alignment == TabAlignment.Top || Alignment == TabAlignment.Bottom)
            {
               if (RightToLeftLayout)
               {
                  closerRect = new Rectangle((int)bounds.Left, (int)bounds.Y + (int)Math.Floor((bounds.Height - 6) / 2.0), 6, 6);

                  // The Width bound ends the search when no point inside the outline is found.
                  while (!path.IsVisible(closerRect.Left, closerRect.Y) && closerRect.Right < Width)
                  {
                     // Trim the top > right corner of the rect by shifting over until we are in bounds
                     closerRect.X++;
                  }

                  closerRect.X += 4;
               }
               else
               {
                  closerRect = new Rectangle((int)bounds.Right, (int)bounds.Y + (int)Math.Floor((bounds.Height - 6) / 2.0), 6, 6);

                  while (!path.IsVisible(closerRect.Right, closerRect.Y) && closerRect.Right > -6)
                  {
                     // Trim the top > right corner of the rect by shifting down until we are in bounds
                     closerRect.X--;
                  }

                  closerRect.X -= 4;
               }
            }
            else
            {
               if (RightToLeftLayout)
               {
                  closerRect = new Rectangle((int)bounds.X + (int)Math.Floor((bounds.Width - 6) / 2.0), (int)bounds.Top, 6, 6);

                  while (!path.IsVisible(closerRect.X, closerRect.Top) && closerRect.Bottom < Height)
                  {
                     // Trim the top > right corner of the rect by shifting over until we are in bounds
                     closerRect.Y++;
                  }

                  closerRect.Y += 4;
               }
               else
               {
                  closerRect = new Rectangle((int)bounds.X + (int)Math.Floor((bounds.Width - 6) / 2.0), (int)bounds.Bottom, 6, 6);

                  while (!path.IsVisible(closerRect.X, closerRect.Bottom) && closerRect.Top > -6)
                  {
                     // Trim the top > right corner of the rect by shifting down until we are in bounds
                     closerRect.Y--;
                  }

                  closerRect.Y -= 4;
               }
            }
         }
         // move it over and down to be more central - looks a bit nicer
         closerRect.X -= 6;
         closerRect.Y -= 1;
         closerRect.Width += 3;
         closerRect.Height += 3;

         return closerRect;
      }

      /// <summary>
      /// Gets the position of the mouse relative to the control being the origin (0,0)
      /// </summary>
      public Point MousePosition
      {
         get
         {
            // Hides Control.MousePosition inside this class: unqualified MousePosition here means
            // client coordinates, while Control.MousePosition still means screen coordinates.
            Point p = this.PointToClient(Control.MousePosition);

            // Correct for RTL controls
            if (RightToLeftLayout == true)
            { // Flip!
               // Measured from the right edge: with Width 200, client X 30 becomes 170.
               p.X = this.Width - p.X;
            }

            return p;
         }
      }

      private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
      {
         // Counting stops at 2, since only none, one or more matter. Restore needs room under
         // MaxExplorerTabs, at least one closed path and at most one checked page; Sort needs more
         // than two pages. Every page, the last included, must hold a cbSelected control.
         int numSelected = 0;
         
         if (contextMenuStrip1 != null)
         {
            foreach (TabPage tp in TabPages)
            {
               CheckBox cb = tp.Controls.Find("cbSelected", true)[0] as CheckBox;
               if (cb.Checked == true)
               {
                  numSelected += 1;
                  if (numSelected > 1)
                     break;
               }
            }
            restoreTabToolStripMenuItem.Enabled = (this.TabCount <= CallingForm.MaxExplorerTabs)
               && (Form1.arClosedPaths.Count > 0)
               && (numSelected < 2);

            deleteTabToolStripMenuItem.Enabled = true;
            sortTabToolStripMenuItem.Enabled = this.TabCount > 2;
            tabBreakoutToolStripMenuItem.Enabled = true;
         }
      }

      private void restoreTabToolStripMenuItem_Click(object sender, EventArgs e)
      {
         // Closed paths are restored newest first: the last entry is reopened through RunExec and
         // then removed.
         int newestIndex = Form1.arClosedPaths.Count - 1;
         CallingForm.RunExec(CallingForm.theExe[0].ToString(), Form1.arClosedPaths[newestIndex].ToString(),true);
         Form1.arClosedPaths.RemoveAt(newestIndex);
      }

      private void deleteTabToolStripMenuItem_Click(object sender, EventArgs e)
      {
         // Works on a copy so pages can be removed inside the loop. A checked page with text is
         // closed while more than two pages remain, and its text is added to arClosedPaths for
         // Restore.
         foreach (TabPage tp in new ArrayList(TabPages))
         {
            CheckBox cb = tp.Controls.Find("cbSelected", true)[0] as CheckBox;
            if (cb.Checked == true && TabPages.Count > 2 && tp.Text != "")
            {
               Form1.arClosedPaths.Add(tp.Text);
               TabPages.Remove(tp);
               tp.Dispose();
            }
            // Resets the Shift-click range, so the next Shift-click sets a new anchor.
            ControlStartTabIndex = -1;
            ControlStopTabIndex = -1;
         }
      }

      /// <summary>
      /// These hooks of the control do nothing; BreakOutOneTab calls the form's versions instead.
      /// </summary>
      public virtual void BeforeTabBreakout() { }
      public virtual void AfterTabBreakout() { }

      private void BreakOutOneTab(TabPage tab)
      {
         // Turns off the form's windows thread flag and runs the form's before and after hooks
         // around the breakout. The page is unchecked first, so a later Breakout pass skips it,
         // and its index is read before the form acts on it.
         this.CallingForm.windowsThreadEnabled = false;
         CallingForm.BeforeTabBreakout();         
         int index = TabPages.IndexOf(tab);
         CheckBox cb = tab.Controls.Find("cbSelected", true)[0] as CheckBox;
         cb.Checked = false;
         CallingForm.tabBreakout(index, true);
         CallingForm.AfterTabBreakout();
      }

      private void tabBreakoutToolStripMenuItem_Click(object sender, EventArgs e)
      {
         foreach (TabPage tp in new ArrayList(TabPages))
         {
            CheckBox cb = tp.Controls.Find("cbSelected", true)[0] as CheckBox;
            // Same rule as closing: checked, with non-empty text, and more than two pages at that
            // moment.
            if (cb.Checked == true && TabPages.Count > 2)
            {
               if (tp.Text.Length != 0)
               {
                  BreakOutOneTab(tp);
               }
            }
            ControlStartTabIndex = -1;
            ControlStopTabIndex = -1;
         }
      }

      public void tabBreakoutAll()
      {
         // Breaks out every page with text while more than one page remains. A page is kept when
         // its lower-cased text contains the saved first path or equals "computer".
         foreach (TabPage tp in new ArrayList(TabPages))
         {
            if ((TabPages.Count > 1) && (tp.Text.Length != 0))
            {
               string TheTabPageText = tp.Text.Trim().ToLower();
               if (!TheTabPageText.Contains(BrightExplorer.Properties.Settings.Default.strFirstPath.Trim().ToLower())
                  && TheTabPageText != "computer")
               {
                  BreakOutOneTab(tp);
               }
            }
         }
      }

      public virtual void BeforeSortingTabs() { }
      public virtual void AfterSortingTabs() { }

      /// <summary>
      /// Sorts pages by text with the last page held aside. Each page is taken out and put back
      /// before the first page whose text compares greater. If that moves it and it differs from
      /// the page now at its old index, the scan restarts from 0. Example: [C, A, B]: C moves to
      /// the end, giving [A, B, C] and a restart; A and B then stay put and the loop ends.
      /// </summary>
      private void sortTabToolStripMenuItem_Click(object sender, EventArgs e)
      {
         // Painting is paused and the form's hooks run around the reorder, so intermediate orders
         // are not drawn.
         anyPaints = false;
         CallingForm.BeforeSortingTabs();
         int i = 0;
         int j = 0;
         TabPage aTP = TabPages[TabPages.Count - 1];  // get the last one
         TabPages.RemoveAt(TabPages.Count - 1);       // remove the last one
         while (i < TabPages.Count - 1)
         {
            TabPage thePage = TabPages[i];
            TabPages.RemoveAt(i);

            // find the place to insert it
            j = 0;
            while (j < TabPages.Count)
            {
               // CompareTo is culture-sensitive, so case and accents sort as the current culture
               // orders them.
               if (TabPages[j].Text.CompareTo(thePage.Text) > 0)
                  break;
               j++;
            }
            TabPages.Insert(j, thePage);

            if (j != i && TabPages[j].Text.CompareTo(TabPages[i].Text) != 0)
            {
               i = 0; // start over
               continue;
            }
            i++;
         }
         // The held-aside page goes back at the end, so it stays last.
         TabPages.Add(aTP);
         CallingForm.AfterSortingTabs();
         anyPaints = true;
         // Drag-and-drop reordering is switched on after every sort.
         this.AllowDrop = true;
      }


      public static ArrayList GetAllWindows(IntPtr startHandle)
      {
         ArrayList windows = new ArrayList();
         NativeMethods.EnumedWindow callback = NativeMethods.GetWindowHandle;

         // Fills the list through the callback for each child window of startHandle, so the start
         // window itself is not in it; StartLogging adds it.
         NativeMethods.EnumChildWindows(startHandle, callback, windows);
         return windows;
      }


      private void CustomTabControl_TabIndexChanged(object sender, EventArgs e)
      {

      }

      private void CustomTabControl_SelectedIndexChanged(object sender, EventArgs e)
      {
      }

      private void CustomTabControl_DragLeave(object sender, EventArgs e)
      {
      }

      private void ctc_QueryContinueDrag(object sender,
    System.Windows.Forms.QueryContinueDragEventArgs e)
      {

         // Cancels the drag while the form reports it is busy dragging a tab. cancelDrag works
         // once: it cancels one drag and is reset.
         if (CallingForm.busyDraggingaTab)
         {
            e.Action = DragAction.Cancel;
         }

         if (CallingForm.cancelDrag)
         {
            e.Action = DragAction.Cancel;
            CallingForm.cancelDrag = false;
         }
      }

      private void CustomTabControl_KeyUp(object sender, KeyEventArgs e)
      {
      }

      private void CustomTabControl_DragDrop(object sender, DragEventArgs e)
      {


      }

   }
}
