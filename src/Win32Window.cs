using System;
using System.Windows;
using System.Windows.Interop;

namespace Scriptia
{
    /// <summary>
    /// WPF の Window を WinForms のダイアログの親として渡すためのラッパー
    /// </summary>
    public class Win32Window : System.Windows.Forms.IWin32Window
    {
        public Win32Window(Window window)
        {
            Handle = new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle { get; }
    }
}
