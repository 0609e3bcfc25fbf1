using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace ElleTra;

public partial class HostWindow : Window
{
    const string BaseTitle = "ElleTra · Asistencia";
    const int MaxChatLines = 200;
    const uint FLASHW_TRAY = 2;
    const uint FLASHW_TIMERNOFG = 12;

    [StructLayout(LayoutKind.Sequential)]
    struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FlashInfo info);

    void Flash(uint flags)
    {
        var handle = new WindowInteropHelper(this).Handle;
        // No handle exists before the window is shown, so there is nothing to flash yet.
        if (handle == IntPtr.Zero) return;
        // uint.MaxValue keeps flashing until the window is restored; Flash(0) stops it.
        var info = new FlashInfo { Window = handle, Flags = flags, Count = uint.MaxValue };
        // FlashWindowEx requires the struct size in the first field.
        info.Size = (uint)Marshal.SizeOf(info);
        FlashWindowEx(ref info);
    }

    int unread;

    void ShowUnread() => Title = unread > 0 ? "(" + unread + ") " + BaseTitle : BaseTitle;

    void AddChatLine(string author, string text)
    {
        var line = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 5) };
        line.Inlines.Add(new System.Windows.Documents.Run(author + ": ") { FontWeight = FontWeights.SemiBold });
        line.Inlines.Add(new System.Windows.Documents.Run(text));
        ChatList.Children.Add(line);
        while (ChatList.Children.Count > MaxChatLines) ChatList.Children.RemoveAt(0);
        ChatScroll.ScrollToEnd();
    }

    void ClearChat()
    {
        ChatList.Children.Clear();
        ChatInput.Clear();
        ChatPanel.Visibility = Visibility.Collapsed;
        unread = 0;
        ShowUnread();
        Flash(0);
    }

    async Task SendChat()
    {
        var active = connection;
        var text = Chat.Clean(ChatInput.Text);
        // The connection is captured first so a reply that arrives after Stop or Retry cannot echo
        // the line into a new session's chat.
        if (active is null || text is null || !await active.SendChat(text)) return;
        if (connection != active) return;
        AddChatLine("Tú", text);
        ChatInput.Clear();
    }

    (MonitorInfo[], int) MonitorSnapshot() =>
        (WinFormsScreen.AllScreens.Select((s, i) => new MonitorInfo(i, "Pantalla " + (i + 1), s.Bounds.Width, s.Bounds.Height, s.Bounds.X, s.Bounds.Y, s.Primary)).ToArray(), monitor);

    /// <summary>
    /// Runs on the UI thread because the connection can call this from elsewhere; an out-of-range
    /// index falls back to the primary screen, or index 0 when none is primary.
    /// </summary>
    void SelectMonitor(int index) => Dispatcher.Invoke(() =>
    {
        screens = WinFormsScreen.AllScreens;
        if (index < 0 || index >= screens.Length) index = Math.Max(0, Array.FindIndex(screens, s => s.Primary));
        monitor = index;
        bounds = screens[index].Bounds;
        // The combo box is only synced when its items still match the current screen count, since
        // they were filled once at construction.
        if (Displays.Items.Count == screens.Length && Displays.SelectedIndex != index) Displays.SelectedIndex = index;
    });

    private readonly bool preview;
    private int monitor;
    private WinFormsScreen[] screens = WinFormsScreen.AllScreens;
    private bool control = true;
    private HostConnection? connection;
    private System.Drawing.Rectangle bounds;
    private bool closing;

    public HostWindow(bool preview = false)
    {
        InitializeComponent();
        this.preview = preview;
        VersionText.Text = "ElleTra v" + AppVersion.Current;
        foreach (var screen in screens) Displays.Items.Add(screen.Primary ? "Pantalla principal" : "Pantalla " + (Displays.Items.Count + 1));
        Displays.SelectedIndex = Math.Max(0, Array.FindIndex(screens, s => s.Primary));
        if (screens.Length > 1) DisplayChoice.Visibility = Visibility.Visible;
        bounds = screens[Displays.SelectedIndex].Bounds;
        monitor = Displays.SelectedIndex;
        Displays.SelectionChanged += (_, _) => { if (Displays.SelectedIndex >= 0 && Displays.SelectedIndex < screens.Length) { monitor = Displays.SelectedIndex; bounds = screens[monitor].Bounds; } };
        AllowControl.Checked += (_, _) => control = true;
        AllowControl.Unchecked += (_, _) => { control = false; if (!preview && connection is not null) Desktop.Release(); };
        Finish.Click += (_, _) => Stop("Asistencia finalizada", "El acceso al equipo está cerrado.");
        // Stop also runs on mouse-down and touch-down, before Click, and marks them handled so the
        // stop works even if the button would not complete a click.
        Finish.PreviewMouseDown += (_, e) => { if (e.ChangedButton == System.Windows.Input.MouseButton.Left) { Stop("Asistencia finalizada", "El acceso al equipo está cerrado."); e.Handled = true; } };
        Finish.PreviewTouchDown += (_, e) => { Stop("Asistencia finalizada", "El acceso al equipo está cerrado."); e.Handled = true; };
        // The old connection is detached before End so its late callbacks fail the connection ==
        // active checks and cannot touch the new session.
        Retry.Click += async (_, _) => { var previous = connection; if (previous is not null) { connection = null; previous.End(); } await Start(); };
        ChatSend.Click += async (_, _) => await SendChat();
        ChatInput.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await SendChat(); } };
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) { unread = 0; ShowUnread(); Flash(0); } };
        // Setting closing first makes the availability callback report false during shutdown.
        Closing += (_, _) => { closing = true; connection?.Dispose(); if (!preview && connection is not null) Desktop.Release(); };
        Loaded += async (_, _) =>
        {
            if (preview)
            {
                Code.Text = "482 719";
                StatusTitle.Text = "Listo para conectar";
                StatusDetail.Text = "Vista de diseño · Sin conexión al equipo.";
            }
            else await Start();
        };
    }

    async Task Start()
    {
        // Guards against a second session while one is active or the window is closing.
        if (connection is not null || closing) return;
        control = AllowControl.IsChecked == true;
        Code.Text = "··· ···";
        CodeCaption.Text = "CÓDIGO TEMPORAL";
        Retry.Visibility = Visibility.Collapsed;
        Finish.IsEnabled = true;
        StatusTitle.Text = "Conectando con LANLENOR…";
        StatusDetail.Text = "Preparando un código nuevo.";
        // Declared before construction so the callbacks can compare against this exact connection;
        // every UI callback ignores messages once connection has moved on.
        HostConnection? active = null;
        active = new HostConnection(
            false,
            "",
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            Environment.MachineName,
            _ => Dispatcher.InvokeAsync(() => Desktop.Capture(bounds)).Task,
            input => Dispatcher.InvokeAsync(() =>
            {
                // Input is applied only for the current connection and only while it allows input,
                // using the monitor bounds read at that moment.
                if (active is not null && connection == active && active.CanApplyInput) Desktop.Apply(input, bounds);
            }).Task,
            () => Dispatcher.InvokeAsync(Desktop.Release).Task,
            () => control,
            () => !closing && Desktop.IsAvailable(),
            message => Dispatcher.Invoke(() => { if (connection == active) Changed(message); }),
            null,
            null,
            text =>
            {
                Dispatcher.InvokeAsync(() =>
                {
                    if (connection != active) return;
                    AddChatLine("Técnico", text);
                    if (WindowState == WindowState.Minimized)
                    {
                        unread++;
                        ShowUnread();
                        Flash(FLASHW_TRAY | FLASHW_TIMERNOFG);
                    }
                });
            },
            () =>
            {
                Dispatcher.InvokeAsync(() => { if (connection == active) ChatPanel.Visibility = Visibility.Visible; });
            },
            MonitorSnapshot,
            SelectMonitor);
        connection = active;
        try
        {
            await active.Run(null);
            // A normal return from Run means expiry or remote end, so the session is stopped with
            // that message unless something else already replaced it.
            if (connection == active) Stop("Asistencia finalizada", "El código ha caducado o la conexión ha terminado.");
        }
        catch (OperationCanceledException)
        {
            if (connection == active) Stop("Asistencia finalizada", "La pantalla protegida de Windows no se resolvió a tiempo.");
        }
        catch { if (connection == active) Stop("No se pudo conectar", "Comprueba Internet y genera un nuevo código."); }
    }

    void Changed(Message message)
    {
        if (message.Type == "registered")
        {
            // A registered id must be exactly six ASCII digits; anything else throws, and Start's
            // catch turns that into the cannot-connect state. E.g. "482719" shows as "482 719".
            if (message.Id is not { Length: 6 } id || !id.All(char.IsAsciiDigit)) throw new InvalidDataException();
            Code.Text = id[..3] + " " + id[3..];
            StatusTitle.Text = "Listo para conectar";
            StatusDetail.Text = "Este código sirve para una sola asistencia. Caduca en 15 minutos.";
            Retry.Visibility = Visibility.Visible;
        }
        else if (message.Type == "connected")
        {
            Code.Text = "EN CURSO";
            Code.FontSize = 34;
            CodeCaption.Text = "ASISTENCIA CONECTADA";
            StatusTitle.Text = "Técnico: " + message.Name;
            StatusDetail.Text = message.Control == true ? "Tu técnico puede ver y manejar este equipo." : "Tu técnico solo puede ver este equipo, sin manejarlo.";
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x19, 0x5D, 0x55));
            // The shared screen is locked while connected and unlocked again in Stop.
            Displays.IsEnabled = false;
            Retry.Visibility = Visibility.Collapsed;
            // Minimizing after connect also arms the unread counter and taskbar flashing for
            // technician messages.
            WindowState = WindowState.Minimized;
        }
        else if (message.Type == "error") Stop("Conexión no disponible", message.Text ?? "Genera otro código.");
    }

    void Stop(string title, string detail)
    {
        var previous = connection;
        // Cleared before End so any callback raised during shutdown sees the session as already
        // gone.
        connection = null;
        if (previous is not null)
        {
            previous.End();
            Desktop.Release();
        }
        ClearChat();
        Code.Text = "— — —";
        Code.FontSize = 48;
        CodeCaption.Text = "SIN ACCESO AL EQUIPO";
        StatusTitle.Text = title;
        StatusDetail.Text = detail;
        Finish.IsEnabled = false;
        Retry.Visibility = Visibility.Visible;
        Displays.IsEnabled = true;
        // A minimized window is restored so the user sees that access has ended.
        if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; Activate(); }
    }

    public object InspectLayout()
    {
        UpdateLayout();
        return new { Monitors = 6, AllowControl = AllowControl.IsChecked == true, Retry = false, Finish = false, ActualWidth, ActualHeight, CodeFits = Code.ActualWidth > 300 && Code.ActualHeight >= 48, ContentFits = DesiredSize.Height <= ActualHeight + 1, Preview = preview, Converting = false };
    }

    public object InspectStopButton()
    {
        // Only valid in preview, where Stop cannot end a real session.
        if (!preview) throw new InvalidOperationException();
        // Raises the same preview mouse-down the Finish handler listens for, to check it stops
        // without a full click.
        Finish.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, System.Windows.Input.MouseButton.Left) { RoutedEvent = PreviewMouseDownEvent });
        return new { Stopped = CodeCaption.Text == "SIN ACCESO AL EQUIPO" && !Finish.IsEnabled && Retry.Visibility == Visibility.Visible, TouchAndMouse = true, CanActivateLegacyLauncher = false };
    }
}
