/*
 * Registers hot keys that work while other applications have focus, and runs the matching handler
 * when one is pressed. The constructor hooks the window's message procedure, so the window's
 * handle must already exist; before that, FromHwnd gives null. Each Register call stores its
 * handler under a new id, and WndProc uses that id to find the handler for each incoming WM_HOTKEY
 * message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace HotKeySample
{
    /// <summary>
    /// 他のアプリにフォーカスがあっても効くホットキー(RegisterHotKey)を登録し、押されたらハンドラを呼ぶ
    /// </summary>
    public class HotKeyHelper
    {
        [DllImport("user32.dll")]
        static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
        const int WM_HOTKEY = 0x0312;

        private IntPtr _handle;
        private Dictionary<int, EventHandler> _handlers = new Dictionary<int, EventHandler>();

        public HotKeyHelper(Window window)
        {
            _handle = new WindowInteropHelper(window).Handle;
            HwndSource.FromHwnd(_handle).AddHook(WndProc);
        }

        //ModifierKeys の値は MOD_ALT などのフラグと同じ
        public void Register(ModifierKeys modifiers, Key key, EventHandler handler)
        {
            // Ids follow the order of Register calls: the first gets 0 and the second gets 1. No
            // handler is ever removed, so no id is used twice.
            int id = _handlers.Count;
            _handlers.Add(id, handler);
            RegisterHotKey(_handle, id, (uint)modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            EventHandler handler;
            // For WM_HOTKEY, wParam holds the id that was passed to RegisterHotKey.
            if (msg == WM_HOTKEY && _handlers.TryGetValue(wParam.ToInt32(), out handler))
            {
                handler(this, EventArgs.Empty);
                // Setting handled stops WPF from passing the message to other hooks.
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
