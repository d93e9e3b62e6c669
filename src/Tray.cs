/*
 * Puts an icon in the notification area and keeps it alive from a hidden window and its message
 * pump. Run registers a window class whose procedure is WndProc, creates the window, adds the icon
 * and starts a one-second timer. From then on WndProc refreshes the tooltip on each tick and opens
 * Menu on a click. Data builds every NOTIFYICONDATAW from the shared hwnd and icon fields, so both
 * must be set before its first call. Quit destroys the window, which ends the pump and lets Run
 * remove the icon.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RedlineLink;

// ---- The system tray icon, by hand, in C#, in one file --------------------
//
// No toolstrip. The tray is a window that speaks the Win32 notification-icon
// protocol and a message pump, which means the whole thing is a screenful of
// P/Invoke.

// Win32 in C# means calling C with giant integers, and letting .NET do the
// bookkeeping around it. Everything below is a function in user32, shell32 or
// kernel32 that already exists on the machine — nothing third party. The one
// piece of C# magic is the [UnmanagedCallersOnly] callback: it gives us a C
// function pointer out of an ordinary named method, so the runtime does the
// thunking and we do not have to hand-write any.

public static partial class Tray
{
    /// <summary>
    /// Both are set once by Run and read by Data and Menu, and they stay zero until Run has created
    /// the window and picked the icon.
    /// </summary>
    private static nint hwnd, icon;
    // The icon's messages come back to the window as WM_TRAY; NIF_* say which fields Data fills.
    private const uint WM_TRAY = 0x8001;
    private const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;

    // ---- what Windows calls (user32 and shell32, all already there) -------

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe ushort RegisterClassExW(WNDCLASSEXW* wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint ex, nint cls, nint name,
        uint style, int x, int y, int w, int h, nint parent, nint menu,
        nint inst, nint param);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint h, uint m, nint w, nint l);

    [DllImport("user32.dll")]
    private static extern unsafe int GetMessageW(MSG* m, nint h,
        uint min, uint max);

    [DllImport("user32.dll")]
    private static extern unsafe int TranslateMessage(MSG* m);

    [DllImport("user32.dll")]
    private static extern unsafe nint DispatchMessageW(MSG* m);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int code);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe int AppendMenuW(nint menu, uint flags,
        nuint id, char* text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(nint menu, uint flags,
        int x, int y, int reserved, nint h, nint rect);

    [DllImport("user32.dll")]
    private static extern int DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern unsafe int GetCursorPos(POINT* p);

    [DllImport("user32.dll")]
    private static extern int SetForegroundWindow(nint h);

    [DllImport("user32.dll")]
    private static extern nuint SetTimer(nint h, nuint id, uint ms, nint fn);

    [DllImport("user32.dll")]
    private static extern int DestroyWindow(nint h);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadIconW(nint inst, nint name);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe int Shell_NotifyIconW(uint msg,
        NOTIFYICONDATAW* d);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe uint ExtractIconExW(char* file, int index,
        nint* large, nint* small, uint n);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(nint name);

    // ---- a Run-key value turns the companion on when Windows logs in ------

    private static bool StartsWithWindows()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            // Returns true only when the value exists and is a string. A missing key or value, or
            // any registry error, reads as off.
            return k?.GetValue("Redline Link") is string;
        }
        catch (Exception) { return false; }
    }

    private static void SetStartWithWindows(bool on)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            // The path is quoted so a folder with spaces still starts as one command. DeleteValue
            // with false makes turning off a missing value a no-op, and any failure leaves the
            // setting as it was.
            if (on)
                k.SetValue("Redline Link", $"\"{Environment.ProcessPath}\"");
            else
                k.DeleteValue("Redline Link", false);
        }
        catch (Exception) { }
    }

    // ---- the menu, which is an ordinary Win32 popup menu ------------------

    /// <summary>AppendMenuW takes a wide, null-terminated buffer. A .NET
    /// string pins as one, but only while it is fixed — hence the explicit
    /// pin, done once per item.</summary>
    private static unsafe void Add(nint menu, uint flags, nuint id, string text)
    {
        // An empty string still pins to a valid pointer at its terminator, which the separators
        // rely on.
        fixed (char* t = text)
            AppendMenuW(menu, flags, id, t);
    }

    private static unsafe void Menu()
    {
        var menu = CreatePopupMenu();
        const uint MF_STRING = 0x0000, MF_GRAYED = 0x0001,
                   MF_SEPARATOR = 0x0800, MF_CHECKED = 0x0008;

        // Item 1 is grayed, so it only shows the status. Ids 2 to 4 are the ones acted on below,
        // and the separators use 0.
        Add(menu, MF_GRAYED, 1, "Redline Link: " + Program.Status());
        Add(menu, MF_SEPARATOR, 0, "");
        Add(menu, MF_STRING, 2, "Open the folder");
        // The check mark mirrors the registry at the moment the menu opens.
        Add(menu, MF_STRING | (StartsWithWindows() ? MF_CHECKED : 0), 3,
            "Start with Windows");
        Add(menu, MF_SEPARATOR, 0, "");
        Add(menu, MF_STRING, 4, "Quit");

        POINT p; GetCursorPos(&p);
        // The hidden window is brought forward so the menu closes when the user clicks elsewhere.
        SetForegroundWindow(hwnd);
        // With RETURNCMD the chosen id comes back as the return value instead of as a WM_COMMAND,
        // and 0 means nothing was picked. That lets the menu be destroyed right away.
        int pick = TrackPopupMenu(menu, 0x0102 /*RETURNCMD|RIGHTBUTTON*/,
                                  p.x, p.y, 0, hwnd, IntPtr.Zero);
        DestroyMenu(menu);

        if (pick == 2) try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", $"\"{Program.Dir}\"")
                { UseShellExecute = false });
        }
        catch (Exception) { }
        // Reads the registry again and flips that value, so the toggle follows the real setting
        // even if it changed while the menu was open.
        if (pick == 3) SetStartWithWindows(!StartsWithWindows());
        // Destroying the window sends WM_DESTROY, and the PostQuitMessage there ends the pump in
        // Run.
        if (pick == 4) { Program.Quit = true; DestroyWindow(hwnd); }
    }

    // ---- the message loop --------------------------------------------------

    /// <summary>The window procedure needs a real C function pointer.
    /// [UnmanagedCallersOnly] is how you get one without writing the
    /// trampoline yourself: the runtime generates it.</summary>
    [UnmanagedCallersOnly]
    private static unsafe nint WndProc(nint h, uint m, nint w, nint l)
    {
        const uint WM_RBUTTONUP = 0x0205,
                   WM_LBUTTONUP = 0x0202, WM_TIMER = 0x0113;
        // The icon was added with WM_TRAY as its callback message, so lParam carries the mouse
        // message. Releasing either button opens the menu.
        if (m == WM_TRAY && ((uint)l == WM_RBUTTONUP ||
                             (uint)l == WM_LBUTTONUP))
        {
            Menu();
            return 0;
        }
        if (m == WM_TIMER)
        {
            // The tooltip is how someone with their game full screen sees the
            // two numbers that matter.
            var d = Data(NIF_TIP);
            // 1 is NIM_MODIFY, and with only NIF_TIP set only the tooltip is replaced. This
            // happens once a second from the timer Run starts.
            Shell_NotifyIconW(1, &d);
            return 0;
        }
        // WM_DESTROY comes from Quit's DestroyWindow. Posting WM_QUIT makes GetMessageW return 0
        // in Run.
        if (m == 2 /*WM_DESTROY*/) { PostQuitMessage(0); return 0; }
        return DefWindowProcW(h, m, w, l);
    }

    /// <summary>The hidden window that owns the icon, and its pump. Returns
    /// once the menu's Quit has destroyed the window.</summary>
    public static unsafe void Run()
    {
        nint inst = GetModuleHandleW(0);
        // The class name stays pinned across both calls that read it, and the same string doubles
        // as the window title.
        fixed (char* name = "RedlineLink")
        {
            var wc = new WNDCLASSEXW
            {
                cbSize = (uint)sizeof(WNDCLASSEXW), hInstance = inst,
                lpfnWndProc = (nint)(delegate* unmanaged<nint, uint, nint, nint, nint>)&WndProc,
                lpszClassName = (nint)name
            };
            RegisterClassExW(&wc);
            // The window has no style and zero size, so it is never shown and exists only to
            // receive the icon's and the timer's messages.
            hwnd = CreateWindowExW(0, (nint)name, (nint)name, 0, 0, 0, 0, 0,
                                   0, 0, inst, 0);
        }

        // The program's own icon if its file has one, else the stock one.
        nint small = 0;
        // Asks for one small icon at index 0 of the running executable. When the file has none,
        // small stays 0 and the stock icon is used.
        fixed (char* exe = Environment.ProcessPath)
            ExtractIconExW(exe, 0, null, &small, 1);
        icon = small != 0 ? small : LoadIconW(0, 32512 /*IDI_APPLICATION*/);

        // The first add sets the callback message, icon and tip together. Later calls from WndProc
        // only update the tip.
        var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        Shell_NotifyIconW(0 /*NIM_ADD*/, &d);
        // Timer id 1 has no callback function, so each tick arrives as WM_TIMER in WndProc.
        SetTimer(hwnd, 1, 1000, 0);

        MSG m;
        // GetMessageW returns 0 on WM_QUIT and -1 on error, and both end the loop.
        while (GetMessageW(&m, 0, 0, 0) > 0)
        {
            TranslateMessage(&m);
            DispatchMessageW(&m);
        }
        // Removal only needs hWnd and uID to find the icon, so no flags are set.
        d = Data(0);
        Shell_NotifyIconW(2 /*NIM_DELETE*/, &d);
    }

    /// <summary>This icon's entry, with the status and the forwarded count
    /// as its tip, cut to the 128-char field.</summary>
    private static unsafe NOTIFYICONDATAW Data(uint flags)
    {
        // uID 1 together with hwnd identifies this icon across add, modify and delete.
        var d = new NOTIFYICONDATAW
        {
            cbSize = (uint)sizeof(NOTIFYICONDATAW), hWnd = hwnd, uID = 1,
            uFlags = flags, uCallbackMessage = WM_TRAY, hIcon = icon
        };
        string tip = "Redline Link: " + Program.Status() +
                     $", {Program.Forwarded} forwarded";
        // At most 127 chars are copied and the struct starts zeroed, so index 127 stays the
        // terminator. A 140-char tip keeps its first 127 chars.
        tip.AsSpan(0, Math.Min(tip.Length, 127))
           .CopyTo(new Span<char>(d.szTip, 128));
        return d;
    }

    /// <summary>CharSet.Unicode buffers, in the shape
    /// Shell_NotifyIconW expects. Building this per call costs nothing; it
    /// happens a handful of times a second at most.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct NOTIFYICONDATAW
    {
        /// <summary>
        /// Field order and sizes follow the shell's layout, which it reads by offset, and cbSize
        /// tells it how many fields are present.
        /// </summary>
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        public fixed char szTip[128];
        public uint dwState, dwStateMask;
        public fixed char szInfo[256];
        public uint uVersion;
        public fixed char szInfoTitle[64];
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MSG
    {
        /// <summary>
        /// The layout must match the native MSG, since GetMessageW writes into it directly. x and y
        /// hold the message's point.
        /// </summary>
        public nint hwnd; public uint message;
        public nint wParam, lParam;
        public uint time; public int x, y;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct POINT { public int x, y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        /// <summary>
        /// Run fills in only cbSize, lpfnWndProc, hInstance and lpszClassName, and the rest stay
        /// zero.
        /// </summary>
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public nint lpszMenuName, lpszClassName, hIconSm;
    }
}
