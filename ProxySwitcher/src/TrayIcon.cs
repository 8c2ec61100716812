/*
 * Shows a notification-area icon for the app and turns clicks on it into the open, stop and exit
 * callbacks passed to the constructor. The constructor decodes the embedded .ico resource into an
 * icon, registers a window class once per process, creates a window that is never shown, stores a
 * handle to this object in that window and adds the icon to the shell. Shell callbacks reach
 * StaticWndProc, which finds the object from the window and forwards to InstanceWndProc. That
 * method re-adds the icon when the taskbar is recreated, calls onOpen on double-click and shows a
 * popup menu on right-click. Dispose undoes these steps in reverse and may be called more than
 * once.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace ProxySwitcher;

internal sealed class TrayIcon : IDisposable
{
    private const uint WM_DESTROY = 0x0002;
    private const uint WM_COMMAND = 0x0111;
    private const uint WM_LBUTTONUP = 0x0202;
    private const uint WM_LBUTTONDBLCLK = 0x0203;
    private const uint WM_RBUTTONUP = 0x0205;
    private const uint WM_CONTEXTMENU = 0x007B;
    /// <summary>
    /// Private callback message the shell sends to the window for events on this icon;
    /// InstanceWndProc reads the event from the low 16 bits of lParam.
    /// </summary>
    private const uint WM_TRAY_CALLBACK = 0x802A;
    private const uint WM_NULL = 0x0000;

    private const uint NIM_ADD = 0x00000000;
    private const uint NIM_MODIFY = 0x00000001;
    private const uint NIM_DELETE = 0x00000002;

    private const uint NIF_MESSAGE = 0x00000001;
    private const uint NIF_ICON = 0x00000002;
    private const uint NIF_TIP = 0x00000004;

    private const uint TPM_RIGHTBUTTON = 0x0002;
    private const uint TPM_RETURNCMD = 0x0100;

    private const uint MF_STRING = 0x00000000;
    private const uint MF_SEPARATOR = 0x00000800;
    private const int CMD_OPEN = 1001;
    private const int CMD_STOP = 1002;
    private const int CMD_EXIT = 1003;

    private static int nextUid;
    /// <summary>
    /// Zero until RegisterClassW succeeds; shared by all instances and guarded by classSync.
    /// </summary>
    private static ushort registeredClassAtom;
    /// <summary>
    /// Message id for the shell's TaskbarCreated broadcast; zero means not yet registered, and
    /// InstanceWndProc then never matches it.
    /// </summary>
    private static uint wmTaskbarCreated;
    private static readonly object classSync = new();
    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// Kept in a static field so the delegate whose function pointer is registered as the window
    /// procedure stays reachable for the whole process.
    /// </summary>
    private static readonly WndProcDelegate SharedStaticWndProc = StaticWndProc;

    private readonly string tooltipText;
    private readonly Action onOpen;
    private readonly Action onStop;
    private readonly Action onExit;
    private readonly WndProcDelegate wndProcDelegate;

    private nint hwnd;
    /// <summary>
    /// Normal, unpinned handle to this object; its integer form is stored in the window so
    /// StaticWndProc can find the instance.
    /// </summary>
    private GCHandle selfPin;
    private nint hIcon;
    private bool visible;
    /// <summary>
    /// Interlocked so instances built on different threads get distinct ids; the first is 1. With
    /// the window handle it identifies the icon to the shell.
    /// </summary>
    private readonly uint uid = (uint)Interlocked.Increment(ref nextUid);
    /// <summary>
    /// Records whether NIM_ADD succeeded, so Dispose only sends NIM_DELETE for an icon the shell
    /// accepted.
    /// </summary>
    private bool addedToShell;
    private bool disposed;

    /// <summary>
    /// True only when not disposed and both window and icon handles exist; a failed NIM_ADD does
    /// not make it false.
    /// </summary>
    public bool IsVisible => visible && !disposed && hwnd != IntPtr.Zero && hIcon != IntPtr.Zero;
    public bool Visible => IsVisible;
    public nint IconHandle => hIcon;

    public TrayIcon(string tooltip, Action onOpen, Action onStop, Action onExit)
    {
        tooltipText = tooltip;
        this.onOpen = onOpen;
        this.onStop = onStop;
        this.onExit = onExit;
        wndProcDelegate = InstanceWndProc;
        // Loaded before the try block: if this fails there is no window or handle to release yet.
        hIcon = LoadEmbeddedIcon();
        if (hIcon == IntPtr.Zero)
        {
            throw new InvalidOperationException("Не удалось загрузить значок трея.");
        }

        try
        {
            // Must precede CreateWindowExW, which looks the class up by the same name string.
            EnsureWindowClassRegistered();
            selfPin = GCHandle.Alloc(this);
            nint instance = GetModuleHandleW(null);
            // Messages sent during creation arrive before the object handle is stored, so
            // StaticWndProc passes them to DefWindowProcW.
            hwnd = CreateWindowExW(0, "ProxySwitcher.TrayMessageHost", "ProxySwitcherTray", unchecked((uint)0x80000000), 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
            if (hwnd == IntPtr.Zero)
            {
                throw new InvalidOperationException("Не удалось создать служебное окно трея.");
            }

            // Stores the handle at index -21, the slot StaticWndProc reads and Dispose clears.
            SetWindowLongPtrW(hwnd, -21, GCHandle.ToIntPtr(selfPin));
            visible = true;
            NotifyIconDataW data = CreateNotifyData(tooltipText);
            // A false result does not throw; the icon can still be added later on TaskbarCreated.
            addedToShell = Shell_NotifyIconW(NIM_ADD, ref data);
        }
        catch
        {
            // Releases whatever was created so far; Dispose checks each handle before freeing it.
            Dispose();
            throw;
        }
    }

    public void InvokeExitForTest()
    {
        onExit();
    }

    /// <summary>
    /// Runs the same load and decode as LoadEmbeddedIcon but destroys the icon at once and returns
    /// the raw file bytes; throws if the resource is missing or no icon can be made from it.
    /// </summary>
    public static byte[] DecodeEmbeddedIconBytesForTest()
    {
        var uri = new Uri("/Assets/Brand/app.ico", UriKind.Relative);
        var resource = Application.GetResourceStream(uri) ?? throw new InvalidOperationException("Не найден встроенный значок ProxySwitcher.");

        byte[] bytes;
        using (resource.Stream)
        using (var ms = new MemoryStream())
        {
            resource.Stream.CopyTo(ms);
            bytes = ms.ToArray();
        }

        nint icon = CreateSmallIconFromIcoBytes(bytes);
        if (icon == IntPtr.Zero)
        {
            throw new InvalidOperationException("Не удалось декодировать встроенный значок.");
        }

        DestroyIcon(icon);
        return bytes;
    }

    /// <summary>
    /// Throws when the resource is absent but returns zero when the bytes cannot be decoded; the
    /// constructor turns zero into an exception.
    /// </summary>
    private static nint LoadEmbeddedIcon()
    {
        var uri = new Uri("/Assets/Brand/app.ico", UriKind.Relative);
        var resource = Application.GetResourceStream(uri) ?? throw new InvalidOperationException("Не найден встроенный значок ProxySwitcher.");

        byte[] bytes;
        using (resource.Stream)
        using (var ms = new MemoryStream())
        {
            resource.Stream.CopyTo(ms);
            bytes = ms.ToArray();
        }

        return CreateSmallIconFromIcoBytes(bytes);
    }

    /// <summary>
    /// Parses the ICO header (reserved 0, type 1, entry count) and its 16-byte directory entries,
    /// picks the entry closest to targetSize and builds an icon from that image; returns zero for a
    /// malformed header or out-of-range image.
    /// </summary>
    private static nint CreateSmallIconFromIcoBytes(byte[] bytes)
    {
        // Requires the 6-byte header plus at least one directory entry.
        if (bytes.Length < 6 + 16 ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes) != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(2)) != 1)
        {
            return IntPtr.Zero;
        }

        int count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4));
        // count comes from a ushort, so this rejects zero entries and a directory that runs past
        // the end of the data.
        if (count <= 0 || 6 + (count * 16) > bytes.Length)
        {
            return IntPtr.Zero;
        }

        int targetSize = Math.Max(16, GetSystemMetrics(49));
        int best = 0;
        int bestScore = int.MaxValue;
        for (int i = 0; i < count; i++)
        {
            int entryOffset = 6 + (i * 16);
            // A stored width byte of 0 stands for 256 pixels.
            int width = bytes[entryOffset] == 0 ? 256 : bytes[entryOffset];
            // Widths at or above the target score by their excess; smaller ones add 1000, so any
            // larger-or-equal entry wins. With target 20 and widths 16 and 32, 16 scores 1004 and
            // 32 scores 12, so 32 is chosen. Strict < keeps the first entry on ties.
            int score = width >= targetSize ? width - targetSize : (targetSize - width) + 1000;
            if (score < bestScore)
            {
                bestScore = score;
                best = i;
            }
        }

        int directoryOffset = 6 + (best * 16);
        uint imageSize = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(directoryOffset + 8));
        uint imageOffset = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(directoryOffset + 12));
        // Summed as ulong so a huge offset plus size cannot wrap around and pass the check.
        if (imageSize == 0 || (ulong)imageOffset + imageSize > (ulong)bytes.Length)
        {
            return IntPtr.Zero;
        }

        // Pinned so the address handed to native code stays fixed during the call; released in
        // finally even if the call throws.
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            return CreateIconFromResourceEx(pin.AddrOfPinnedObject() + (int)imageOffset, imageSize, true, 0x00030000, targetSize, targetSize, 0);
        }
        finally
        {
            pin.Free();
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint dwMessage, ref NotifyIconDataW lpData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassW(ref WndClassW lpWndClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern nint SetWindowLongPtrW(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CreateIconFromResourceEx(nint presbits, uint dwResSize, [MarshalAs(UnmanagedType.Bool)] bool fIcon, uint dwVer, int cxDesired, int cyDesired, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint hMenu, uint uFlags, nuint uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint lpPoint);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint hMenu, uint uFlags, int x, int y, nint hwnd, nint lptpm);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string lpString);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Field order and Unicode marshaling must match the native layout; only fields through the
    /// 128-character tooltip buffer are declared, and cbSize is computed from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconDataW
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? szTip;
    }

    /// <summary>
    /// Passed by ref to RegisterClassW, so the sequential field order must match the native
    /// structure; unset fields stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassW
    {
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string? lpszClassName;
    }

    /// <summary>
    /// The tooltip is cut to 0x78 characters, so a 130-character text keeps its first 120 and fits
    /// the 128-slot buffer.
    /// </summary>
    private NotifyIconDataW CreateNotifyData(string tooltip)
    {
        return new NotifyIconDataW
        {
            cbSize = (uint)Marshal.SizeOf<NotifyIconDataW>(),
            hWnd = hwnd,
            uID = uid,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAY_CALLBACK,
            hIcon = hIcon,
            szTip = tooltip.Length > 0x78 ? tooltip.Substring(0, 0x78) : tooltip
        };
    }

    private void ShowContextMenu()
    {
        // Also guards a menu request arriving after Dispose has started.
        if (disposed || hwnd == IntPtr.Zero)
        {
            return;
        }

        nint menu = CreatePopupMenu();
        if (menu == IntPtr.Zero)
        {
            return;
        }

        try
        {
            AppendMenuW(menu, MF_STRING, (nuint)CMD_OPEN, "Открыть ProxySwitcher");
            AppendMenuW(menu, MF_STRING, (nuint)CMD_STOP, "Отключить");
            AppendMenuW(menu, MF_SEPARATOR, (nuint)0, null);
            AppendMenuW(menu, MF_STRING, (nuint)CMD_EXIT, "Выход");

            GetCursorPos(out NativePoint point);
            // Bringing the window forward before tracking, and posting a null message after, lets
            // the menu close when the user clicks elsewhere.
            SetForegroundWindow(hwnd);
            // TPM_RETURNCMD makes the call return the chosen id, or zero when dismissed, instead
            // of posting WM_COMMAND; zero matches no case.
            int command = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, point.X, point.Y, hwnd, IntPtr.Zero);
            PostMessageW(hwnd, WM_NULL, IntPtr.Zero, IntPtr.Zero);
            switch (command)
            {
                case CMD_OPEN:
                    onOpen();
                    break;
                case CMD_STOP:
                    onStop();
                    break;
                case CMD_EXIT:
                    onExit();
                    break;
            }
        }
        finally
        {
            // Runs even if a callback throws, so the menu handle is still released.
            DestroyMenu(menu);
        }
    }

    private nint InstanceWndProc(nint window, uint msg, nint wParam, nint lParam)
    {
        // After the taskbar is recreated the shell has lost its icons, so the add is repeated
        // while this instance is live.
        if (wmTaskbarCreated != 0 && msg == wmTaskbarCreated && visible && !disposed)
        {
            NotifyIconDataW data = CreateNotifyData(tooltipText);
            addedToShell = Shell_NotifyIconW(NIM_ADD, ref data);
            return IntPtr.Zero;
        }

        if (msg == WM_TRAY_CALLBACK)
        {
            uint mouseMessage = unchecked((uint)(lParam.ToInt64() & 0xffff));
            if (mouseMessage == WM_LBUTTONDBLCLK)
            {
                onOpen();
                return IntPtr.Zero;
            }

            // Both right-button release and context-menu events open the menu.
            if (mouseMessage == WM_CONTEXTMENU || mouseMessage == WM_RBUTTONUP)
            {
                ShowContextMenu();
                return IntPtr.Zero;
            }
        }

        return DefWindowProcW(window, msg, wParam, lParam);
    }

    private static nint StaticWndProc(nint window, uint msg, nint wParam, nint lParam)
    {
        // Zero before the constructor stores the handle and after Dispose clears it; both cases
        // fall through to DefWindowProcW.
        nint raw = GetWindowLongPtrW(window, -21);
        if (raw != IntPtr.Zero)
        {
            GCHandle handle = GCHandle.FromIntPtr(raw);
            if (handle.Target is TrayIcon icon)
            {
                return icon.InstanceWndProc(window, msg, wParam, lParam);
            }
        }

        return DefWindowProcW(window, msg, wParam, lParam);
    }

    private static void EnsureWindowClassRegistered()
    {
        // The lock makes concurrent constructors register the message and class only once.
        lock (classSync)
        {
            if (wmTaskbarCreated == 0)
            {
                wmTaskbarCreated = RegisterWindowMessageW("TaskbarCreated");
            }

            if (registeredClassAtom != 0)
            {
                return;
            }

            var wc = new WndClassW
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(SharedStaticWndProc),
                hInstance = GetModuleHandleW(null),
                lpszClassName = "ProxySwitcher.TrayMessageHost"
            };

            // On failure the atom stays zero: this constructor's CreateWindowExW then fails and
            // throws, and the next call retries registration.
            registeredClassAtom = RegisterClassW(ref wc);
        }
    }

    public void Dispose()
    {
        // Repeat calls return here, since the constructor's catch and callers may both dispose.
        if (disposed)
        {
            return;
        }

        disposed = true;
        visible = false;

        // Done before DestroyWindow because the delete is keyed on the window handle.
        if (addedToShell && hwnd != IntPtr.Zero)
        {
            // Delete needs only the window and uid that identify the icon, so the tooltip is left
            // empty.
            NotifyIconDataW data = CreateNotifyData(string.Empty);
            // Each native release has its own try so one failure does not skip the later steps.
            try
            {
                Shell_NotifyIconW(NIM_DELETE, ref data);
            }
            catch
            {
            }

            addedToShell = false;
        }

        if (hwnd != IntPtr.Zero)
        {
            // Clearing the slot first sends messages during destruction to DefWindowProcW, so they
            // never touch the GCHandle freed below.
            SetWindowLongPtrW(hwnd, -21, IntPtr.Zero);
            try
            {
                DestroyWindow(hwnd);
            }
            catch
            {
            }

            hwnd = IntPtr.Zero;
        }

        // Checked because Dispose may run from the constructor before Alloc.
        if (selfPin.IsAllocated)
        {
            selfPin.Free();
        }

        if (hIcon != IntPtr.Zero)
        {
            try
            {
                DestroyIcon(hIcon);
            }
            catch
            {
            }

            hIcon = IntPtr.Zero;
        }
    }
}
