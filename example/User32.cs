// What a client declares to take its WM_NFC messages from its window's queue: user32's PeekMessage.
using System;
using System.Runtime.InteropServices;

internal static class User32
{
    private const uint WM_NFC = 0x0400 + 2527;
    private const uint PM_REMOVE = 1;

    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public UIntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int x, y;
        public uint lPrivate;
    }

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    // The window's oldest WM_NFC message as "wParam,lParam", taken off its queue; null when there is none.
    public static string TakeMessage(IntPtr window)
    {
        MSG msg;
        return PeekMessage(out msg, window, WM_NFC, WM_NFC, PM_REMOVE) ? msg.wParam + "," + msg.lParam : null;
    }
}
