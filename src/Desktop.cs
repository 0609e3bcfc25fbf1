using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ElleTra;

/// <summary>The shared screen and the technician's input, through Win32; every call comes from the UI thread.</summary>
public static class Desktop
{
    const uint KEYEVENTF_KEYUP = 2;
    const uint MOUSEEVENTF_WHEEL = 0x800;
    const uint DESKTOP_SWITCHDESKTOP = 0x100;

    static readonly HashSet<int> keys = [];
    static readonly HashSet<string> buttons = [];

    [DllImport("user32.dll")]
    static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);

    [DllImport("user32.dll")]
    static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);

    [DllImport("user32.dll")]
    static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    static extern bool CloseDesktop(IntPtr desktop);

    public static byte[] Capture(Rectangle bounds)
    {
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }

    public static void Apply(Message input, Rectangle bounds)
    {
        if (input.Key is { } key)
        {
            Key(key, input.Down == true);
            return;
        }
        if (input.X is { } x && input.Y is { } y)
            SetCursorPos(bounds.X + (int)Math.Clamp(x * bounds.Width, 0, bounds.Width - 1), bounds.Y + (int)Math.Clamp(y * bounds.Height, 0, bounds.Height - 1));
        if (input.Button is { } button) Button(button, input.Down == true);
        if (input.Delta is { } delta) mouse_event(MOUSEEVENTF_WHEEL, 0, 0, delta, 0);
    }

    public static void Release()
    {
        foreach (var key in keys.ToArray()) Key(key, false);
        foreach (var button in buttons.ToArray()) Button(button, false);
    }

    /// <summary>False while the secure desktop (a UAC prompt, Ctrl+Alt+Del) takes the input.</summary>
    public static bool IsAvailable()
    {
        var desktop = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
        if (desktop == IntPtr.Zero) return false;
        CloseDesktop(desktop);
        return true;
    }

    static void Key(int key, bool down)
    {
        keybd_event((byte)key, 0, down ? 0 : KEYEVENTF_KEYUP, 0);
        if (down) keys.Add(key); else keys.Remove(key);
    }

    static void Button(string button, bool down)
    {
        // Each button's up flag is twice its down flag.
        uint flag = button switch { "right" => 0x8, "middle" => 0x20, _ => 0x2 };
        mouse_event(down ? flag : flag * 2, 0, 0, 0, 0);
        if (down) buttons.Add(button); else buttons.Remove(button);
    }
}
