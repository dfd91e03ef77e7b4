/*
 * Registers one system-wide hotkey on a hidden message-only window and runs the supplied action
 * when Windows reports a press. TryConfigure validates the pair, registers it under a spare id,
 * and only then drops the previous registration, so a rejected change leaves the old binding
 * working. The hook reacts only to the current id, and VerifyDispatch pushes a synthetic press
 * through that same hook.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Win = System.Windows;
using Input = System.Windows.Input;
using Brush = System.Windows.Media.SolidColorBrush;
using Media = System.Windows.Media;

namespace RalveTix;

sealed class ShortcutService : IDisposable
{
    HwndSource? source;
    int activeId, activeModifiers, activeKey;
    readonly Action pressed;
    public int LastNativeError { get; private set; }
    public bool Registered => activeId != 0;
    public ShortcutService(Action action)
    {
        pressed = action;
        // A parent of -3 is HWND_MESSAGE, which gives a message-only window that never shows but
        // still receives WM_HOTKEY; the GUID makes the name unique per instance.
        source = new HwndSource(new HwndSourceParameters("RalveTix.Shortcut." + Guid.NewGuid().ToString("N"))
        { ParentWindow = new IntPtr(-3), WindowStyle = 0, Width = 0, Height = 0 });
        source.AddHook(Message);
    }
    [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wp, IntPtr lp);
    IntPtr Message(IntPtr hwnd, int message, IntPtr wp, IntPtr lp, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY; matching the id ignores presses for a binding that has already been
        // replaced.
        if (message == 0x0312 && activeId != 0 && wp.ToInt32() == activeId) { handled = true; pressed(); }
        return IntPtr.Zero;
    }
    public static bool Valid(int modifiers, int key)
    {
        // The modifier bits are 1 Alt, 2 Ctrl and 4 Shift; any other bit, or Shift alone, fails.
        // Allowed keys are digits, letters, numpad codes, F1-F11 and Space, so Ctrl+Alt with 0x7B
        // (123, F12) is rejected.
        if ((modifiers & ~7) != 0 || (modifiers & 3) == 0) return false;
        return key is >= 48 and <= 90 or >= 112 and <= 122 or >= 96 and <= 111 or 32;
    }
    public static string Format(int modifiers, int key)
    {
        var parts = new List<string>();
        if ((modifiers & 2) != 0) parts.Add("Ctrl");
        if ((modifiers & 1) != 0) parts.Add("Alt");
        if ((modifiers & 4) != 0) parts.Add("Shift");
        parts.Add(Input.KeyInterop.KeyFromVirtualKey(key).ToString());
        return string.Join(" + ", parts);
    }
    public bool TryConfigure(bool enabled, int modifiers, int key, out string error)
    {
        error = string.Empty;
        if (!enabled) { if (activeId != 0) UnregisterHotKey(source!.Handle, activeId); activeId = 0; return true; }
        if (!Valid(modifiers, key)) { error = L.T("Gunakan Ctrl atau Alt bersama huruf, angka, Space, atau F1-F11.", "Use Ctrl or Alt with a letter, number, Space, or F1-F11."); return false; }
        // Asking again for the active combination succeeds without registering it a second time.
        if (activeId != 0 && modifiers == activeModifiers && key == activeKey) return true;
        // Alternating ids 1 and 2 lets the new hotkey coexist with the old one until registration
        // succeeds. 0x4000 is MOD_NOREPEAT, so holding the keys sends a single press.
        var nextId = activeId == 1 ? 2 : 1;
        if (!RegisterHotKey(source!.Handle, nextId, (uint)(modifiers | 0x4000), (uint)key))
        {
            LastNativeError = Marshal.GetLastWin32Error();
            if (LastNativeError == 5) error = L.T("Windows menolak shortcut global pada sesi ini. Gunakan menu tray Akses belakang atau coba dari sesi desktop biasa.", "Windows denied global shortcuts in this session. Use Access behind in the tray menu, or try a regular desktop session.");
            else error = L.T("Shortcut ini tidak tersedia atau sedang dipakai aplikasi lain. Pilih kombinasi lain.", "This shortcut is unavailable or already used by another app. Choose another combination.");
            return false;
        }
        if (activeId != 0) UnregisterHotKey(source!.Handle, activeId);
        activeId = nextId; activeModifiers = modifiers; activeKey = key;
        return true;
    }
    public void VerifyDispatch() { if (activeId == 0) throw new InvalidOperationException("Shortcut is not registered"); SendMessage(source!.Handle, 0x0312, new IntPtr(activeId), IntPtr.Zero); }
    public void Dispose() { if (source is null) return; if (activeId != 0) UnregisterHotKey(source.Handle, activeId); activeId = 0; source.Dispose(); source = null; }
}
