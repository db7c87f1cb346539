/*
 * Wraps the user32 calls for finding and naming top-level windows, sending messages, reading key
 * state and walking child windows. EnumChildWindows has two forms: a private native import, and a
 * public overload that passes each child handle, together with a managed list, to an EnumedWindow
 * callback. GetWindowHandle is a callback that fits that overload. ToIntPtr, LoWord and HiWord
 * move values between managed data and message parameters.
 */
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Windows.Forms
{
   /// <summary>
   /// The user32 imports and helpers that CustomTabControl and Form1 call.
   /// </summary>
   internal static class NativeMethods
   {
      /// <summary>
      /// The tab control's hit-test message, which is sent with a pointer to a TCHITTESTINFO.
      /// </summary>
      public const int TCM_HITTEST = 0x130D;

      /// <summary>
      /// ContentAlignment values are single bits, so masking an alignment with one of these tells
      /// whether it is in that column.
      /// </summary>
      public const ContentAlignment AnyLeftAlign = ContentAlignment.TopLeft | ContentAlignment.MiddleLeft | ContentAlignment.BottomLeft;
      public const ContentAlignment AnyCenterAlign = ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter;

      /// <summary>
      /// Sequential layout matches the native structure: a point, then the flags the hit test
      /// writes back.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct TCHITTESTINFO
      {
         public Point pt;
         public int flags;

         public TCHITTESTINFO(Point point)
         {
            pt = point;
            flags = 0;
         }
      }

      public delegate bool EnumedWindow(IntPtr handleWindow, ArrayList handles);
      private delegate bool EnumWindowProc(IntPtr hWnd, IntPtr lParam);

      [DllImport("user32.dll")]
      public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

      /// <summary>
      /// The high bit of the result is set while the key is down.
      /// </summary>
      [DllImport("user32.dll")]
      public static extern short GetAsyncKeyState(int vKey);

      [DllImport("user32.dll")]
      public static extern IntPtr GetForegroundWindow();

      /// <summary>
      /// Passing the last handle found as hwndChildAfter resumes the search after it; Form1 loops
      /// this way until IntPtr.Zero comes back.
      /// </summary>
      [DllImport("user32.dll")]
      public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

      [DllImport("user32.dll")]
      public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

      [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
      private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowProc lpEnumFunc, IntPtr lParam);

      /// <summary>
      /// The list stays on the managed side: the native callback only hands each handle on.
      /// </summary>
      public static bool EnumChildWindows(IntPtr hWndParent, EnumedWindow callback, ArrayList handles)
      {
         // EnumChildWindows returns only after its last callback, so the anonymous delegate only
         // has to live for this call.
         return EnumChildWindows(hWndParent, delegate(IntPtr hWnd, IntPtr lParam) { return callback(hWnd, handles); }, IntPtr.Zero);
      }

      public static bool GetWindowHandle(IntPtr handleWindow, ArrayList handles)
      {
         // Returning true keeps the enumeration going, so every child is collected.
         handles.Add(handleWindow);
         return true;
      }

      public static IntPtr ToIntPtr(object structure)
      {
         // The caller owns this CoTaskMem block and frees it with Marshal.FreeCoTaskMem.
         IntPtr lparam = Marshal.AllocCoTaskMem(Marshal.SizeOf(structure));
         Marshal.StructureToPtr(structure, lparam, false);
         return lparam;
      }

      public static int LoWord(IntPtr dWord)
      {
         // Going through long keeps a 64-bit handle from overflowing; unchecked keeps only the low
         // 32 bits. For (5 << 16) | 8, LoWord gives 8 and HiWord gives 5.
         return unchecked((int)(long)dWord) & 0xffff;
      }

      public static int HiWord(IntPtr dWord)
      {
         return (unchecked((int)(long)dWord) >> 16) & 0xffff;
      }
   }
}
