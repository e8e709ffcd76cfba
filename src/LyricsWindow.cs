/*
 * A borderless, always-on-top WPF window that first shows a pairing code from a LocalBridge and
 * then displays three lyric lines (previous, current, next) from the Snapshot values the bridge
 * delivers. Bridge events and tray-menu clicks are posted to the window's dispatcher, where they
 * update shared fields such as snapshot, connected, locked and displayed and then call PaintLyrics
 * for the text and PaintChrome for the frame and buttons. A 40 ms DispatcherTimer repaints while
 * connected or in demo mode and switches to a paused message when updates stop. Locking sets a
 * Win32 extended style so clicks pass through, and a global hotkey, the tray menu or activating
 * the window undoes it. Width, position, font size, lyric color and timer visibility go to a JSON
 * settings file and are read back at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Renleno.DesktopLyrics
{
    internal sealed class LyricsWindow : Window
    {
        /// <summary>
        /// Win32 entry points for changing the extended window style (click-through locking) and
        /// for the global lock shortcut handled in WindowMessages.
        /// </summary>
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);

        private static readonly Brush Paper = Brush("#F0E4CE");
        private static readonly Brush Amber = Brush("#E8AE76");
        private static readonly Brush Soft = Brush("#C3B5A9");
        private static readonly Brush Ink = Brush("#211C20");
        private static readonly Brush LightShell = Brush("#FAF0DF");
        private static readonly Brush LightAccent = Brush("#784624");
        private static readonly Brush MutedInk = Brush("#57453B");
        /// <summary>
        /// 24-bit RGB value (no alpha byte). ApplyLyricColor checks for this exact value to keep
        /// the Soft brush on the side lines.
        /// </summary>
        private const int DefaultLyricColor = 0xF0E4CE;
        /// <summary>
        /// Preset choices for the Color menu. Each value is stored in its menu item's Tag so that
        /// the Opened handler can tick the item whose value equals lyricColor.
        /// </summary>
        private static readonly KeyValuePair<string, int>[] LyricColors = {
            new KeyValuePair<string, int>("Warm white", DefaultLyricColor),
            new KeyValuePair<string, int>("White", 0xFFFFFF),
            new KeyValuePair<string, int>("Charcoal", 0x211C20),
            new KeyValuePair<string, int>("Amber", 0xFFC86E),
            new KeyValuePair<string, int>("Mint", 0xACDFBE)
        };

        /// <summary>
        /// Two implicit Button styles. PaintChrome swaps the one registered under typeof(Button)
        /// when the frame switches between its dark and light surfaces.
        /// </summary>
        private readonly Style darkButtons = MakeButtonStyle(false);
        private readonly Style lightButtons = MakeButtonStyle(true);
        private readonly Border shell = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 12, 20, 14), Background = Ink };
        private readonly Grid root = new Grid();
        private readonly StackPanel pairing = new StackPanel();
        private readonly StackPanel lyrics = new StackPanel();
        private readonly StackPanel controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        private readonly TextBlock pairCode = Text("", 28, Amber);
        private readonly TextBlock pairDetail = Text("", 13, Soft);
        private readonly TextBlock title = Text("Renleno Lyrics", 12, Soft);
        private readonly TextBlock clock = Text("", 14, Paper);
        private readonly TextBlock previous = Text("", 20, Soft);
        private readonly TextBlock current = Text("", 32, Paper);
        private readonly TextBlock next = Text("", 20, Soft);
        private readonly TextBlock hint = Text("Drag to move · Ctrl+Alt+L to lock", 11, Soft);
        private readonly Button lockButton;
        private readonly Button timerButton;
        private readonly Button colorButton;
        private readonly Thumb grip;
        private readonly Forms.NotifyIcon tray;
        private readonly Drawing.Icon appIcon;
        private readonly Forms.ToolStripMenuItem trayLock;
        private readonly Forms.ToolStripMenuItem trayTimer;
        private readonly DispatcherTimer tick;
        private readonly LocalBridge bridge;
        /// <summary>
        /// Settings file under the per-user local application data folder. SaveSettings creates the
        /// folder on first write.
        /// </summary>
        private readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renleno", "lyrics-settings.json");

        private Snapshot snapshot = new Snapshot();
        /// <summary>
        /// Reference to the snapshot line list that groupedLines was last built from. PaintLyrics
        /// rebuilds the groups only when a different list object arrives.
        /// </summary>
        private List<LyricLine> preparedSource;
        private List<LyricLine> groupedLines = new List<LyricLine>();
        /// <summary>
        /// Key of the last painted lyric state (revision, index and active text). Setting it to ""
        /// forces the next PaintLyrics to rewrite the text and replay the slide-in animation.
        /// </summary>
        private string displayed = "";
        private bool connected;
        private bool locked;
        private bool showTimer;
        private bool shortcutAvailable;
        private bool demo;
        private bool darkLyricColor;
        private bool lightChrome;
        private string shortcut = "the tray icon";
        private double lyricSize = 32;
        private int lyricColor = DefaultLyricColor;
        /// <summary>
        /// Position in groupedLines used only for plain (unsynced) lyrics. The mouse wheel and
        /// arrow keys move it, and a new revision resets it to 0.
        /// </summary>
        private int plainIndex;
        /// <summary>
        /// Native window handle. It stays IntPtr.Zero until SourceInitialized, so SetLocked skips
        /// the style change before then.
        /// </summary>
        private IntPtr handle;

        public LyricsWindow(bool local, bool demonstration)
        {
            demo = demonstration;
            Title = "Renleno Lyrics";
            Width = 620;
            Height = 278;
            MinWidth = 400;
            MaxWidth = 1200;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = true;
            ShowActivated = true;
            FontFamily = new FontFamily("Segoe UI");
            // Default placement: centered horizontally and 70 units above the bottom of the work
            // area. ReadSettings may override it with a saved position.
            Left = Math.Max(0, (SystemParameters.WorkArea.Width - Width) / 2);
            Top = Math.Max(0, SystemParameters.WorkArea.Bottom - Height - 70);
            // Runs after MinWidth and MaxWidth are set because it validates the saved width
            // against them. It only stores lyricSize and lyricColor, which are applied by
            // ChangeFont(0) and ApplyLyricColor at the end of the constructor.
            ReadSettings();
            // Registers the dark style as the implicit Button style for this window. PaintChrome
            // later replaces this same resource key.
            Resources.Add(typeof(Button), darkButtons);

            shell.Child = root;
            Content = shell;
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Rows are: the header (auto height), the body (takes the remaining space) and a
            // footer fixed at 38 units.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });

            var header = new Grid { Height = 30, Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.HorizontalAlignment = HorizontalAlignment.Left;
            title.Background = Ink;
            title.Padding = new Thickness(5, 3, 5, 3);
            header.Children.Add(title);
            clock.VerticalAlignment = VerticalAlignment.Center;
            clock.Margin = new Thickness(16, 0, 4, 0);
            clock.Background = Ink;
            clock.Padding = new Thickness(5, 3, 5, 3);
            Grid.SetColumn(clock, 1);
            header.Children.Add(clock);
            // Dragging the header moves the window unless it is locked. DragMove returns when the
            // drag ends, so SaveSettings records the final position. DragMove throws
            // InvalidOperationException when the left button is no longer down, and that case is
            // ignored.
            header.MouseLeftButtonDown += (sender, e) =>
            {
                if (!locked && e.LeftButton == MouseButtonState.Pressed)
                {
                    try { DragMove(); SaveSettings(); } catch (InvalidOperationException) { }
                }
            };
            root.Children.Add(header);

            var body = new Grid { Margin = new Thickness(0, 12, 0, 8) };
            Grid.SetRow(body, 1);
            root.Children.Add(body);
            pairing.VerticalAlignment = VerticalAlignment.Center;
            pairing.Children.Add(Text("Your lyrics, on the desktop.", 22, Paper));
            var pairDescription = Text("In Renleno, open Lyrics → Desktop lyrics.\nEnter this pairing code to connect.", 13, Soft);
            pairDescription.Margin = new Thickness(0, 9, 0, 8);
            pairing.Children.Add(pairDescription);
            pairCode.FontFamily = new FontFamily("Consolas");
            pairCode.FontWeight = FontWeights.SemiBold;
            pairing.Children.Add(pairCode);
            pairDetail.Margin = new Thickness(0, 4, 0, 0);
            pairing.Children.Add(pairDetail);
            body.Children.Add(pairing);

            lyrics.VerticalAlignment = VerticalAlignment.Center;
            lyrics.Visibility = Visibility.Collapsed;
            foreach (var line in new[] { previous, current, next })
            {
                line.TextAlignment = TextAlignment.Center;
                line.TextWrapping = TextWrapping.Wrap;
                line.TextTrimming = TextTrimming.CharacterEllipsis;
                line.Margin = new Thickness(0, 3, 0, 3);
                // The current line may wrap to a few rows, while the side lines are limited to
                // about one row. ChangeFont later resets these heights from lyricSize.
                line.MaxHeight = line == current ? 88 : 32;
                lyrics.Children.Add(line);
            }
            current.FontWeight = FontWeights.SemiBold;
            body.Children.Add(lyrics);

            var footer = new Grid();
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.TextTrimming = TextTrimming.CharacterEllipsis;
            hint.Margin = new Thickness(0, 0, 10, 0);
            footer.Children.Add(hint);
            AddButton(controls, "A−", "Smaller lyrics", () => ChangeFont(-2));
            AddButton(controls, "A+", "Larger lyrics", () => ChangeFont(2));
            // The Color button only opens its context menu. The menu is assigned on the next line
            // because MakeColorMenu reads colorButton as its PlacementTarget, so colorButton must
            // already be set.
            colorButton = AddButton(controls, "Color", "Choose lyric text color", () => colorButton.ContextMenu.IsOpen = true);
            colorButton.ContextMenu = MakeColorMenu();
            timerButton = AddButton(controls, "Timer", "Show or hide the focus timer", ToggleTimer);
            lockButton = AddButton(controls, "Lock", "Lock lyrics and allow clicks through", () => SetLocked(!locked));
            AddButton(controls, "Close", "Quit Renleno Lyrics", Close);
            Grid.SetColumn(controls, 1);
            footer.Children.Add(controls);

            grip = new Thumb
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = Cursors.SizeWE,
                BorderBrush = Soft,
                Opacity = 0.65
            };
            grip.Template = GripTemplate();
            // Horizontal resize through the corner grip. The new width is clamped to
            // MinWidth..MaxWidth, e.g. 620 + 700 gives 1200. The saved width is written once, when
            // the drag completes.
            grip.DragDelta += (sender, e) =>
            {
                if (!locked) Width = Math.Max(MinWidth, Math.Min(MaxWidth, Width + e.HorizontalChange));
            };
            grip.DragCompleted += (sender, e) => SaveSettings();
            Grid.SetRowSpan(grip, 3);
            root.Children.Add(grip);

            MouseEnter += (sender, e) => PaintChrome();
            MouseLeave += (sender, e) => PaintChrome();
            IsKeyboardFocusWithinChanged += (sender, e) => PaintChrome();
            // Any activation of a locked window unlocks it, for example after the tray's Show
            // command or a task-bar click.
            Activated += (sender, e) => { if (locked) SetLocked(false); };
            // Wheel scrolling pages through plain lyrics only. A negative Delta (scrolling down)
            // moves forward, and the index is clamped to the last group. With 5 groups at index 4,
            // scrolling down keeps 4. Clearing displayed forces a repaint even when the index
            // stays the same.
            PreviewMouseWheel += (sender, e) =>
            {
                if (connected && snapshot.Kind == "plain")
                {
                    plainIndex = Math.Max(0, Math.Min(groupedLines.Count - 1, plainIndex + (e.Delta < 0 ? 1 : -1)));
                    displayed = "";
                    PaintLyrics();
                    e.Handled = true;
                }
            };
            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.Escape && locked) SetLocked(false);
                // Escape only unlocks. Up and Down step through plain lyrics using the same
                // clamping as the wheel handler.
                if (connected && snapshot.Kind == "plain" && (e.Key == Key.Down || e.Key == Key.Up))
                {
                    plainIndex = Math.Max(0, Math.Min(groupedLines.Count - 1, plainIndex + (e.Key == Key.Down ? 1 : -1)));
                    displayed = "";
                    PaintLyrics();
                    e.Handled = true;
                }
            };

            appIcon = Drawing.Icon.ExtractAssociatedIcon(typeof(LyricsWindow).Assembly.Location);
            // Falls back to the generic application icon when no icon can be extracted from the
            // assembly file.
            tray = new Forms.NotifyIcon { Icon = appIcon ?? Drawing.SystemIcons.Application, Text = "Renleno Lyrics", Visible = true };
            var menu = new Forms.ContextMenuStrip();
            // Tray menu clicks arrive as Windows Forms events, so each action is posted through
            // Dispatcher.BeginInvoke to run on the WPF dispatcher.
            menu.Items.Add("Show / unlock", null, (sender, e) => Dispatcher.BeginInvoke(new Action(() => { SetLocked(false); Show(); Activate(); })));
            trayLock = new Forms.ToolStripMenuItem("Lock lyrics", null, (sender, e) => Dispatcher.BeginInvoke(new Action(() => SetLocked(!locked))));
            menu.Items.Add(trayLock);
            trayTimer = new Forms.ToolStripMenuItem("Show focus timer", null, (sender, e) => Dispatcher.BeginInvoke(new Action(ToggleTimer)));
            menu.Items.Add(trayTimer);
            menu.Items.Add("Larger lyrics", null, (sender, e) => Dispatcher.BeginInvoke(new Action(() => ChangeFont(2))));
            menu.Items.Add("Smaller lyrics", null, (sender, e) => Dispatcher.BeginInvoke(new Action(() => ChangeFont(-2))));
            menu.Items.Add("Pair another browser", null, (sender, e) => Dispatcher.BeginInvoke(new Action(() => { SetLocked(false); bridge.ResetPairing(); })));
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("Quit", null, (sender, e) => Dispatcher.BeginInvoke(new Action(Close)));
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (sender, e) => Dispatcher.BeginInvoke(new Action(() => { SetLocked(false); Show(); Activate(); }));

            bridge = new LocalBridge(local, null);
            // A completed pairing leaves demo mode, marks the window connected and starts the
            // repaint timer. The lyrics appear with the first Changed snapshot or the next tick.
            bridge.Paired += () => Dispatcher.BeginInvoke(new Action(() => { demo = false; connected = true; displayed = ""; pairCode.Text = bridge.Code; tick.Start(); }));
            // Each received snapshot replaces the current one. When its Revision differs, plain
            // scrolling returns to the top and the display key is cleared so the text is
            // rewritten.
            bridge.Changed += value => Dispatcher.BeginInvoke(new Action(() => { if (snapshot.Revision != value.Revision) { plainIndex = 0; displayed = ""; } snapshot = value; connected = true; PaintLyrics(); PaintChrome(); }));
            // On disconnect the window drops the snapshot, stops the timer, unlocks so it can be
            // clicked again, and returns to the pairing view.
            bridge.Disconnected += () => Dispatcher.BeginInvoke(new Action(() => { demo = false; connected = false; snapshot = new Snapshot(); tick.Stop(); SetLocked(false); ShowPairing(); }));
            SourceInitialized += (sender, e) =>
            {
                handle = new WindowInteropHelper(this).Handle;
                HwndSource.FromHwnd(handle).AddHook(WindowMessages);
                // Hotkey id 1 uses Ctrl (0x0002) + Alt (0x0001) + L (0x4C), with 0x4000
                // suppressing auto-repeat. If that combination is taken, Shift (0x0004) is added.
                // The registered text goes into shortcut for the hints.
                shortcutAvailable = RegisterHotKey(handle, 1, 0x0001 | 0x0002 | 0x4000, 0x4C);
                if (shortcutAvailable) shortcut = "Ctrl+Alt+L";
                else
                {
                    shortcutAvailable = RegisterHotKey(handle, 1, 0x0001 | 0x0002 | 0x0004 | 0x4000, 0x4C);
                    if (shortcutAvailable) shortcut = "Ctrl+Alt+Shift+L";
                }
                // bridge.Start throwing SocketException leaves the window on the pairing panel
                // with an error in place of the code. In that case the demo is not started.
                try
                {
                    bridge.Start();
                    ShowPairing();
                    if (demo) StartDemo();
                }
                catch (SocketException)
                {
                    pairCode.Text = "Connection unavailable";
                    pairCode.FontSize = 20;
                    pairDetail.Text = "Port 43821 is in use. Close another assistant and reopen this one.";
                }
                PaintChrome();
            };
            // Teardown on close: stop the timer, release the bridge, unregister the hotkey only if
            // it was registered, hide and dispose the tray icon (and its extracted icon), then
            // write the settings a last time.
            Closed += (sender, e) =>
            {
                tick.Stop();
                bridge.Dispose();
                if (shortcutAvailable) UnregisterHotKey(handle, 1);
                tray.Visible = false;
                tray.Dispose();
                if (appIcon != null) appIcon.Dispose();
                SaveSettings();
            };
            // Created after the bridge handlers that call tick.Start and tick.Stop. Those handlers
            // only run later, through the dispatcher, by which time the field is set.
            tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            tick.Tick += (sender, e) =>
            {
                if (demo) PaintLyrics();
                else if (connected)
                {
                    // If no snapshot has arrived for more than 8 seconds, the lyrics are replaced
                    // with a paused message. displayed is set to "stale" so the next fresh
                    // PaintLyrics no longer matches and rewrites the lines.
                    if ((DateTime.UtcNow - snapshot.Received).TotalSeconds > 8)
                    {
                        displayed = "stale";
                        title.Text = "renleno · Connection paused";
                        clock.Text = "";
                        clock.Visibility = Visibility.Collapsed;
                        previous.Text = "";
                        current.Text = "Open Renleno to reconnect.";
                        next.Text = "";
                        return;
                    }
                    PaintLyrics();
                }
            };
            // Must run last, because PaintChrome (called from ApplyLyricColor) uses
            // colorButton.ContextMenu, lockButton, timerButton, the grip and the tray items.
            // ChangeFont(0) applies the saved size without changing it and also sets the window
            // Height.
            ApplyLyricColor();
            ChangeFont(0);
        }

        private static Brush Brush(string hex)
        {
            // Frozen brushes are immutable and can be shared by every element and by both button
            // styles.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            brush.Freeze();
            return brush;
        }

        private static TextBlock Text(string text, double size, Brush color)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = color };
        }

        /// <summary>
        /// Builds a Button style whose template is a rounded Border named "outline". The hover
        /// trigger changes Background, which the Border picks up through its template binding. The
        /// focus trigger adds a one-unit border by targeting "outline". light selects dark text
        /// with a pale hover color instead of light text on a dark hover color.
        /// </summary>
        private static Style MakeButtonStyle(bool light)
        {
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.ForegroundProperty, light ? Ink : Paper));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 7, 9, 7)));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0)));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            var frame = new FrameworkElementFactory(typeof(Border));
            frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            frame.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            frame.Name = "outline";
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            frame.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = frame };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, Brush(light ? "#E6D8C5" : "#44363A")));
            template.Triggers.Add(hover);
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, light ? LightAccent : Amber, "outline"));
            focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1), "outline"));
            template.Triggers.Add(focus);
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Draws only the right and bottom edges, 2 units wide, as a corner mark. The color comes
        /// from the Thumb's BorderBrush, so PaintChrome can recolor it.
        /// </summary>
        private static ControlTemplate GripTemplate()
        {
            var visual = new FrameworkElementFactory(typeof(Border));
            visual.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            visual.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 2, 2));
            visual.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            return new ControlTemplate(typeof(Thumb)) { VisualTree = visual };
        }

        /// <summary>
        /// Uses the description as both the tooltip and the UI Automation name, so the short labels
        /// such as "A+" get a readable name. The button is returned so the caller can keep a
        /// reference to it.
        /// </summary>
        private static Button AddButton(Panel parent, string text, string description, Action action)
        {
            var button = new Button { Content = text, ToolTip = description };
            AutomationProperties.SetName(button, description);
            button.Click += (sender, e) => action();
            parent.Children.Add(button);
            return button;
        }

        private ContextMenu MakeColorMenu()
        {
            var menu = new ContextMenu { PlacementTarget = colorButton, Placement = PlacementMode.Top };
            foreach (var color in LyricColors)
            {
                // Copied into a per-item local so that each Click handler and Tag keeps its own
                // color value.
                int rgb = color.Value;
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new Border
                {
                    Width = 12,
                    Height = 12,
                    Margin = new Thickness(0, 0, 8, 0),
                    Background = new SolidColorBrush(Rgb(rgb)),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(new TextBlock { Text = color.Key, VerticalAlignment = VerticalAlignment.Center });
                var item = new MenuItem { Header = row, IsCheckable = true, Tag = rgb };
                AutomationProperties.SetName(item, color.Key);
                item.Click += (sender, e) => ChangeLyricColor(rgb);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var custom = new MenuItem { Header = "Custom…", IsCheckable = true };
            custom.Click += (sender, e) => { menu.IsOpen = false; ChooseCustomColor(); };
            menu.Items.Add(custom);
            // The tick marks are recomputed each time the menu opens. The preset whose Tag equals
            // lyricColor is ticked, and "Custom…" is ticked when no preset matches (e.g. after
            // choosing a color from the dialog). PaintChrome runs on open and close because an
            // open menu keeps the frame visible.
            menu.Opened += (sender, e) =>
            {
                bool known = false;
                foreach (var item in menu.Items.OfType<MenuItem>())
                {
                    item.IsChecked = item.Tag is int && (int)item.Tag == lyricColor;
                    if (item.IsChecked) known = true;
                }
                custom.IsChecked = !known;
                PaintChrome();
            };
            menu.Closed += (sender, e) => PaintChrome();
            return menu;
        }

        private void ChooseCustomColor()
        {
            var selected = Rgb(lyricColor);
            using (var dialog = new Forms.ColorDialog { FullOpen = true, Color = Drawing.Color.FromArgb(selected.R, selected.G, selected.B) })
            {
                // Passing the WPF window handle as owner makes the dialog modal to this window.
                // ToArgb includes alpha in the top byte, and the mask keeps only the 24-bit RGB
                // form used everywhere else.
                if (dialog.ShowDialog(new DialogOwner(handle)) == Forms.DialogResult.OK)
                    ChangeLyricColor(dialog.Color.ToArgb() & 0xFFFFFF);
            }
        }

        private static Color Rgb(int rgb)
        {
            // Splits a 24-bit value into bytes, and each cast keeps the low 8 bits. For example
            // 0xFFC86E gives R 255, G 200, B 110.
            return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        /// <summary>
        /// Converts an sRGB channel to linear light for the luminance formula. 0 gives 0 and 255
        /// gives 1, and values up to 0.04045 (about 10 of 255) use the straight-line segment.
        /// </summary>
        private static double LinearChannel(byte channel)
        {
            double value = channel / 255.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        private void ChangeLyricColor(int rgb)
        {
            lyricColor = rgb;
            ApplyLyricColor();
            SaveSettings();
        }

        /// <summary>
        /// Applies lyricColor to the three lines and sets darkLyricColor, which PaintChrome reads
        /// to choose a light frame behind dark text.
        /// </summary>
        private void ApplyLyricColor()
        {
            var color = Rgb(lyricColor);
            var brush = new SolidColorBrush(color);
            var secondary = new SolidColorBrush(color) { Opacity = 0.82 };
            brush.Freeze();
            secondary.Freeze();
            // Relative luminance from linearized channels. White gives 1.0 (a light color, so the
            // shadow is black). The Charcoal preset (33, 28, 32) gives about 0.013, below 0.179,
            // so it counts as dark and gets a white shadow.
            double luminance = 0.2126 * LinearChannel(color.R) + 0.7152 * LinearChannel(color.G) + 0.0722 * LinearChannel(color.B);
            darkLyricColor = luminance < 0.179;
            var shadow = new DropShadowEffect
            {
                BlurRadius = 4,
                ShadowDepth = 1.5,
                Opacity = 1,
                Color = darkLyricColor ? Colors.White : Colors.Black
            };
            shadow.Freeze();
            current.Foreground = brush;
            // The default color keeps the Soft brush on the side lines. Any other color uses the
            // same hue at 82% opacity.
            previous.Foreground = next.Foreground = lyricColor == DefaultLyricColor ? Soft : secondary;
            previous.Effect = current.Effect = next.Effect = shadow;
            PaintChrome();
        }

        /// <summary>
        /// Shows the pairing panel with the bridge's current code, also exposed as the automation
        /// name. The hint names whichever shortcut registered, or points to the tray icon.
        /// </summary>
        private void ShowPairing()
        {
            title.Text = "renleno · Desktop lyrics";
            clock.Text = "";
            clock.Visibility = Visibility.Collapsed;
            pairCode.Text = bridge.Code;
            AutomationProperties.SetName(pairCode, "Pairing code: " + bridge.Code);
            pairDetail.Text = "Keep Renleno open. Pairing stays on this computer.";
            pairDetail.TextWrapping = TextWrapping.Wrap;
            hint.Text = shortcutAvailable ? "Drag to move · " + shortcut + " to unlock" : "Drag to move · tray icon unlocks";
            pairing.Visibility = Visibility.Visible;
            lyrics.Visibility = Visibility.Collapsed;
            PaintChrome();
        }

        private void PaintLyrics()
        {
            // Nothing is painted until a pairing, a snapshot or the demo sets connected, so the
            // pairing panel stays in place.
            if (!connected) return;
            pairing.Visibility = Visibility.Collapsed;
            lyrics.Visibility = Visibility.Visible;
            title.Text = snapshot.Title.Length > 0 ? snapshot.Title + (snapshot.Artist.Length > 0 ? " · " + snapshot.Artist : "") : "renleno · Desktop lyrics";
            clock.Text = showTimer ? snapshot.CurrentTimer : "";
            clock.ToolTip = snapshot.TimerLabel;
            clock.Visibility = showTimer ? Visibility.Visible : Visibility.Collapsed;
            // Regroups only when the snapshot carries a different list object. A loop index at i
            // scans forward while following lines share line i's Time, then joins their non-empty
            // texts with newlines. For example, times 1000, 1000, 2000 produce two groups, the
            // first with two rows. Plain lyrics never merge, and groups whose text is empty are
            // dropped.
            if (!ReferenceEquals(preparedSource, snapshot.Lines))
            {
                preparedSource = snapshot.Lines;
                groupedLines = new List<LyricLine>();
                for (int i = 0; i < snapshot.Lines.Count; )
                {
                    int end = i;
                    while (end + 1 < snapshot.Lines.Count && snapshot.Lines[end + 1].Time == snapshot.Lines[i].Time) end++;
                    if (snapshot.Kind == "plain") end = i;
                    string combined = string.Join("\n", snapshot.Lines.Skip(i).Take(end - i + 1).Select(line => line.Text).Where(line => line.Length > 0));
                    if (combined.Length > 0) groupedLines.Add(new LyricLine { Time = snapshot.Lines[i].Time, Text = combined });
                    i = end + 1;
                }
            }
            // Synced lyrics take the index from Snapshot.ActiveIndex at the current position.
            // Plain lyrics use plainIndex, capped at the last group. With no groups the cap is −1,
            // so before and after are empty and active falls back to the snapshot's message or the
            // prompt text.
            int index = snapshot.Kind == "synced" ? Snapshot.ActiveIndex(groupedLines, snapshot.CurrentPosition) : Math.Min(plainIndex, groupedLines.Count - 1);
            string before = index > 0 ? groupedLines[index - 1].Text : "";
            string active = index >= 0 && index < groupedLines.Count ? groupedLines[index].Text : groupedLines.Count > 0 ? "…" : snapshot.Message.Length > 0 ? snapshot.Message : "Choose a song and lyrics in Renleno.";
            string after = index + 1 < groupedLines.Count ? groupedLines[index + 1].Text : "";
            // Text and animation are reset only when the revision, index or active text changes,
            // so the 40 ms ticks do not restart the 200 ms slide-in on every frame.
            string stateKey = snapshot.Revision + ":" + index + ":" + active;
            if (displayed != stateKey)
            {
                displayed = stateKey;
                previous.Text = before;
                current.Text = active;
                next.Text = after;
                // Respects the system setting for client-area animations. When it is off, the text
                // simply changes in place.
                if (SystemParameters.ClientAreaAnimation)
                {
                    var transform = new TranslateTransform(0, 5);
                    lyrics.RenderTransform = transform;
                    transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(5, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                }
            }
            hint.Text = snapshot.Kind == "plain" ? "Plain lyrics · scroll to read" : shortcutAvailable ? "Drag to move · " + shortcut + " unlocks" : "Drag to move · tray icon unlocks";
        }

        private void PaintChrome()
        {
            // The frame is always shown while unpaired. Once connected, it shows only while
            // unlocked and either hovered, focused or with the color menu open. Otherwise the
            // background turns transparent and only the lyrics remain.
            bool visible = !connected || (!locked && (IsMouseOver || IsKeyboardFocusWithin || colorButton.ContextMenu.IsOpen));
            bool lightSurface = visible && connected && darkLyricColor;
            // lightChrome caches the last surface, so the implicit style and colors are swapped
            // only when the surface actually changes. Repeated calls still update opacity,
            // visibility and the lock and timer states.
            if (lightSurface != lightChrome)
            {
                lightChrome = lightSurface;
                Resources[typeof(Button)] = lightSurface ? lightButtons : darkButtons;
                title.Background = clock.Background = lightSurface ? LightShell : Ink;
                title.Foreground = hint.Foreground = grip.BorderBrush = lightSurface ? MutedInk : Soft;
                clock.Foreground = lightSurface ? Ink : Paper;
            }
            shell.Background = visible ? (lightSurface ? LightShell : Ink) : Brushes.Transparent;
            title.Opacity = visible ? 1 : .8;
            controls.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            hint.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            lockButton.Content = locked ? "Unlock" : "Lock";
            timerButton.Foreground = lightSurface
                ? (showTimer ? LightAccent : Ink)
                : (showTimer ? Amber : Paper);
            trayLock.Checked = locked;
            trayTimer.Checked = showTimer;
        }

        private void ToggleTimer()
        {
            showTimer = !showTimer;
            PaintLyrics();
            PaintChrome();
            SaveSettings();
        }

        private void ChangeFont(double amount)
        {
            lyricSize = Math.Max(22, Math.Min(42, lyricSize + amount));
            current.FontSize = lyricSize;
            current.MaxHeight = lyricSize * 2.7;
            // The clamp keeps the size between 22 and 42. At the default 32: current max height
            // 86.4, side lines max(16, 21.12) = 21.12 with max height 28.8, and window height
            // max(278, 266) = 278. At 42 the window grows to 321, and at 22 the side lines stay at
            // the 16 floor.
            previous.FontSize = next.FontSize = Math.Max(16, lyricSize * .66);
            previous.MaxHeight = next.MaxHeight = lyricSize * .9;
            Height = Math.Max(278, lyricSize * 5.5 + 90);
            SaveSettings();
        }

        private void SetLocked(bool value)
        {
            // Locking is refused while not connected, so the pairing view can always be clicked.
            if (value && !connected) return;
            bool unlocking = locked && !value;
            locked = value;
            if (handle != IntPtr.Zero)
            {
                // The extended style is at index −20, and setting the 0x20 transparent bit lets
                // mouse clicks fall through to windows below. Clearing the bit restores hit
                // testing.
                const int WsExTransparent = 0x20;
                int extended = GetWindowLong(handle, -20);
                SetWindowLong(handle, -20, value ? extended | WsExTransparent : extended & ~WsExTransparent);
            }
            // Unlocking a locked window also activates it. That raises Activated again, but locked
            // is already false by then, so the handler at the Activated subscription does not
            // recurse. A window that was not locked keeps the focus where it is.
            if (unlocking) Activate();
            PaintChrome();
        }

        private IntPtr WindowMessages(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // 0x0312 is the Win32 hotkey message. wParam carries the id given to RegisterHotKey,
            // and only id 1 toggles the lock.
            if (message == 0x0312 && wParam.ToInt32() == 1)
            {
                SetLocked(!locked);
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void ReadSettings()
        {
            try
            {
                // The settings must parse as a map of names to numbers. A missing file, unreadable
                // file or malformed content raises one of the exception types filtered in the
                // catch below, and those leave the defaults in place.
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, double>>(File.ReadAllText(settingsPath));
                if (values == null) return;
                double number;
                if (values.TryGetValue("width", out number) && number >= MinWidth && number <= MaxWidth) Width = number;
                if (values.TryGetValue("font", out number) && number >= 22 && number <= 42) lyricSize = number;
                // The color must be a whole number within 24 bits, so that it matches the form
                // SaveSettings writes and the Tag values of the color menu.
                if (values.TryGetValue("lyricColor", out number) && number >= 0 && number <= 0xFFFFFF && number == Math.Truncate(number)) lyricColor = (int)number;
                if (values.TryGetValue("timer", out number)) showTimer = number == 1;
                if (values.TryGetValue("left", out number) && !double.IsNaN(number)) Left = number;
                if (values.TryGetValue("top", out number) && !double.IsNaN(number)) Top = number;
                // Screen areas are in pixels while Left and Top are device-independent units, so
                // the areas are scaled by the primary screen's width in units over its pixels.
                double scale = SystemParameters.PrimaryScreenWidth / Forms.Screen.PrimaryScreen.Bounds.Width;
                // The saved position counts as visible if it lies inside some screen's working
                // area, leaving at least 80 units of overlap horizontally and 60 units above the
                // bottom. Otherwise the window returns to the default centered spot near the
                // bottom.
                bool visible = Forms.Screen.AllScreens.Any(screen => {
                    var area = screen.WorkingArea;
                    return Left + Width > area.Left * scale + 80 && Left < area.Right * scale - 80 && Top > area.Top * scale - 20 && Top < area.Bottom * scale - 60;
                });
                if (!visible)
                {
                    Left = Math.Max(0, (SystemParameters.WorkArea.Width - Width) / 2);
                    Top = Math.Max(0, SystemParameters.WorkArea.Bottom - Height - 70);
                }
            }
            catch (Exception exception)
            {
                // Only I/O, access, argument and invalid-operation failures are ignored. Any other
                // exception type is rethrown.
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is InvalidOperationException)) throw;
            }
        }

        /// <summary>
        /// Called after every move, resize, font, color or timer change. Write failures from I/O or
        /// permissions are ignored, so the window keeps working without persistence.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                // Every value is written as a number, with the timer as 1 or 0, which matches the
                // number map ReadSettings expects.
                File.WriteAllText(settingsPath, new JavaScriptSerializer().Serialize(new
                {
                    left = Left, top = Top, width = Width, font = lyricSize, lyricColor = lyricColor, timer = showTimer ? 1 : 0
                }));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Fills a local synced snapshot with 60 lines spaced 5000 apart, cycling the four sample
        /// texts, and starts the timer so each tick repaints. A later pairing clears demo and the
        /// bridge snapshots take over.
        /// </summary>
        private void StartDemo()
        {
            snapshot = new Snapshot
            {
                Revision = "demo",
                Title = "窗边小调",
                Artist = "Renleno demo",
                Kind = "synced",
                Playing = true,
                TimerValue = "25:00",
                TimerLabel = "Focus timer"
            };
            string[] demoLines = { "把今天的忙碌轻轻放下", "让一首歌陪你慢慢走", "窗外的灯照着回家的路", "此刻也可以为自己停留" };
            for (int i = 0; i < 60; i++) snapshot.Lines.Add(new LyricLine { Time = i * 5000, Text = demoLines[i % demoLines.Length] });
            connected = true;
            PaintLyrics();
            PaintChrome();
            tick.Start();
        }

        /// <summary>
        /// Wraps the native window handle so a Windows Forms dialog can use the WPF window as its
        /// owner.
        /// </summary>
        private sealed class DialogOwner : Forms.IWin32Window
        {
            public DialogOwner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }
}
