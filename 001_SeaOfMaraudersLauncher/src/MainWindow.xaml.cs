/*
 * Builds a borderless launcher window entirely in code, stacking a backdrop image, gradient
 * shades, a drag strip, a logo, a news panel and a footer with status text, a progress bar and two
 * buttons. Once the window has loaded, Start creates the Patcher and runs Work. Work fetches the
 * manifest, may hand off to a launcher self-update, waits for a running game to exit, then
 * downloads and applies changed files and sets _ready. Work, Play and SetButtons share the _ready
 * and _working flags, which gate the buttons and block overlapping runs. Report is the one
 * progress sink and may be called from background threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SeaOfMarauders.Launcher
{
    // The frameless window: a painted backdrop, brass buttons, and parchment type.
    // No chrome, no title bar — the image is the whole window.
    internal sealed class MainWindow : Window
    {
        /// <summary>
        /// Shared colours; elsewhere translucent variants are made by copying their R, G and B into
        /// FromArgb with a new alpha byte.
        /// </summary>
        static readonly System.Windows.Media.Color Gold = System.Windows.Media.Color.FromRgb(242, 194, 92);
        static readonly System.Windows.Media.Color Parchment = System.Windows.Media.Color.FromRgb(234, 223, 196);
        static readonly System.Windows.Media.Color Ink = System.Windows.Media.Color.FromRgb(11, 20, 28);

        const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

        readonly TextBlock _status = new TextBlock();
        readonly TextBlock _footer = new TextBlock();
        readonly Border _fill = new Border();
        /// <summary>
        /// The bar's length is this horizontal scale on _fill: ScaleX 0 is empty and 1 is full, and
        /// Report writes its progress value straight into it, so 0.5 fills half the track.
        /// </summary>
        readonly ScaleTransform _fillScale = new ScaleTransform(0.0, 1.0);
        /// <summary>
        /// Both buttons are created in the constructor before SetButtons first runs; SetButtons
        /// dereferences them, so it cannot be called earlier.
        /// </summary>
        readonly Button _play, _repair;
        readonly StackPanel _news = new StackPanel();
        /// <summary>
        /// Non-null only while the indeterminate animation is running; Report uses it to decide
        /// whether to start or stop that animation.
        /// </summary>
        Storyboard _busyAnim;

        Patcher _patcher;
        Manifest _man;
        /// <summary>
        /// _ready means the game executable was found and Play may launch it; _working means a Work
        /// run is in progress and makes further Work calls return at once.
        /// </summary>
        bool _ready;
        bool _working;
        /// <summary>
        /// Read once at construction; either flag makes Work end the application when it finishes
        /// (or launch the game for --auto-play) instead of waiting for the user.
        /// </summary>
        readonly bool _auto = App.Has("--auto") || App.Has("--auto-play");

        public MainWindow()
        {
            Title = "Sea of Marauders";
            Width = 1100;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize;
            Background = new SolidColorBrush(Ink);
            UseLayoutRounding = true;

            // Any failure loading the icon resource is swallowed, so window creation continues
            // with the default icon.
            try { Icon = BitmapFrame.Create(App.ResourceStream("icon.ico")); } catch { }

            FontFamily = new FontFamily("Segoe UI");

            // Every child added to root shares its single cell, so they draw in add order and each
            // later element paints over the earlier ones.
            Grid root = new Grid();
            Content = root;

            // ---- backdrop ----
            root.Children.Add(new Image
            {
                Source = Bitmap("background.jpg"),
                Stretch = Stretch.UniformToFill
            });
            // a soft vignette and a darker floor for the text
            root.Children.Add(new Border
            {
                Background = Gradient(0, 0, 1, 0,
                    new[] { (Ink, 0.85), (Ink, 0.35), (Ink, 0.0) })
            });
            // A vertical shade with four evenly spaced stops at offsets 0, 1/3, 2/3 and 1,
            // darkening the top edge and most strongly the bottom, where the footer sits.
            root.Children.Add(new Border
            {
                Background = Gradient(0, 0, 0, 1,
                    new[] { (Ink, 0.55), (Ink, 0.0), (Ink, 0.0), (Ink, 0.9) })
            });

            // ---- title bar: draggable, with close ----
            DockPanel bar = new DockPanel
            {
                Height = 36,
                VerticalAlignment = VerticalAlignment.Top,
                Background = System.Windows.Media.Brushes.Transparent,
                LastChildFill = false
            };
            // WindowStyle.None removes the system title bar, so this strip moves the window with
            // DragMove, which is only called while the left button is pressed.
            bar.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            Button close = ChromeButton("✕");
            close.Click += (s, e) => Close();
            Button min = ChromeButton("—");
            min.Click += (s, e) => WindowState = WindowState.Minimized;
            // Both buttons dock right in the order they are added, so close sits at the far right
            // with minimize to its left; LastChildFill false keeps the title text at its natural
            // width on the left.
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(min, Dock.Right);
            bar.Children.Add(close);
            bar.Children.Add(min);
            bar.Children.Add(new TextBlock
            {
                Text = "Sea of Marauders",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(176, Parchment.R, Parchment.G, Parchment.B)),
                Margin = new Thickness(14, 9, 0, 0),
                FontSize = 12
            });
            root.Children.Add(bar);

            // ---- logo ----
            root.Children.Add(new Image
            {
                Source = Bitmap("logo.png"),
                Width = 420,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(36, 34, 0, 0),
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Opacity = 0.7 }
            });

            // ---- harbor news ----
            Border newsPanel = new Border
            {
                Width = 380,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 56, 32, 150),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 14, 26, 36)),
                CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, Gold.R, Gold.G, Gold.B)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(20, 16, 20, 16)
            };
            DockPanel newsDock = new DockPanel();
            TextBlock newsTitle = new TextBlock
            {
                Text = "Harbor News",
                FontFamily = new FontFamily("Georgia"),
                FontSize = 22,
                Foreground = new SolidColorBrush(Gold),
                Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(newsTitle, Dock.Top);
            newsDock.Children.Add(newsTitle);
            newsDock.Children.Add(new ScrollViewer
            {
                Content = _news,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            newsPanel.Child = newsDock;
            root.Children.Add(newsPanel);
            // Placeholder item shown until LoadNews replaces the list.
            ShowNews(new News { Items = new List<NewsItem> { new NewsItem { Title = "Loading news…", Body = "" } } });

            // ---- footer: progress + play ----
            Grid footer = new Grid
            {
                Height = 118,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(232, Ink.R, Ink.G, Ink.B))
            };
            // The star column takes the remaining width for status and progress; the auto column
            // sizes to the buttons.
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel info = new StackPanel { Margin = new Thickness(36, 20, 28, 0) };
            _status.Foreground = new SolidColorBrush(Parchment);
            _status.FontSize = 15;
            _status.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(_status);
            // ClipToBounds keeps the scaled fill inside the rounded track.
            Border progressTrack = new Border
            {
                Height = 12,
                Margin = new Thickness(0, 10, 0, 8),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 44, 56)),
                ClipToBounds = true
            };
            _fill.CornerRadius = new CornerRadius(6);
            _fill.Background = Gradient(0, 0, 1, 0,
                new[] { (System.Windows.Media.Color.FromRgb(200, 138, 46), 1.0), (Gold, 1.0) });
            // With the default transform origin at the top-left, scaling grows the fill rightward
            // from the track's left edge.
            _fill.RenderTransform = _fillScale;
            progressTrack.Child = _fill;
            info.Children.Add(progressTrack);
            _footer.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(153, Parchment.R, Parchment.G, Parchment.B));
            _footer.FontSize = 11.5;
            info.Children.Add(_footer);
            footer.Children.Add(info);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 32, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(buttons, 1);

            // Buttons are parsed from XAML strings so their control templates can carry triggers
            // for hover, press and disabled looks.
            _repair = (Button)XamlReader.Parse(SecondaryButtonXaml);
            _repair.Content = "Repair";
            _repair.ToolTip = "Re-check every game file and fix damaged or missing ones";
            // Repair reruns Work with repair set; a click during a run is ignored by Work's
            // _working guard.
            _repair.Click += async (s, e) => await Work(repair: true);

            _play = (Button)XamlReader.Parse(PlayButtonXaml);
            _play.Content = "PLAY";
            _play.Click += (s, e) => Play();

            buttons.Children.Add(_repair);
            buttons.Children.Add(_play);
            footer.Children.Add(buttons);
            root.Children.Add(footer);

            // At this point _ready is false and _patcher is null, so both buttons start disabled
            // and the footer reads "not installed".
            SetButtons();
            Footer(null);
            // SelfUpdate.CleanUp runs before Start, so it completes before the patcher is created
            // and any update work begins.
            Loaded += async (s, e) =>
            {
                SelfUpdate.CleanUp();
                await Start();
            };
        }

        async Task Start()
        {
            // Report is passed as the patcher's callback; it marshals itself onto the UI thread,
            // so the patcher can call it from background tasks.
            _patcher = new Patcher(App.PatchUrl(), App.GameDir(), App.Resource("patch_key.xml"))
            {
                Report = Report
            };
            Log.Write("patch url " + _patcher.BaseUrl + ", game dir " + _patcher.GameDir);
            // LoadNews is not awaited, so news loading runs alongside the update while only Work
            // is awaited.
            LoadNews();
            // Passing --repair on the command line makes the first run a repair run.
            await Work(repair: App.Has("--repair"));
        }

        async Task Work(bool repair)
        {
            // All of Work's code between awaits runs on the UI thread, so this check and the set
            // below cannot be interleaved with another click.
            if (_working) return;
            _working = true;
            _ready = false;
            SetButtons();
            string err = null;
            bool restarting = false;
            try
            {
                // Blocking patcher calls run on the thread pool; each await resumes on the UI
                // thread, so field writes and UI updates happen there.
                _man = await Task.Run(() => _patcher.FetchManifest());
                // Now that _man is set, the footer can add the latest version when it differs from
                // the installed one.
                Footer(null);

                // The launcher updates itself first; if that fails we keep going with this one.
                if (!App.Has("--no-self-update") && App.Opt("--updated-from") == null
                    && SelfUpdate.Needed(_man))
                {
                    // On success restarting is set before Shutdown, so the finally block and the
                    // trailing auto logic are skipped and the buttons stay disabled while the
                    // application exits.
                    if (await Task.Run(() => SelfUpdate.Run(_patcher, _man, App.Args, Report)))
                    {
                        restarting = true;
                        Application.Current.Shutdown(0);
                        return;
                    }
                    // A failed self-update only logs a status; patching continues with this
                    // launcher.
                    Report("Launcher update failed; continuing with this launcher", 0);
                }

                // Never patch while the game is running — every file is locked open.
                Process running;
                // Polls in two-second steps via WaitForExit(2000) until RunningGame returns null,
                // repeating the status message on each pass.
                while ((running = _patcher.RunningGame(_man)) != null)
                {
                    Report("Sea of Marauders is running. Close the game to update it.", 0);
                    await Task.Run(() => running.WaitForExit(2000));
                }

                // The repair flag is passed through to Changed; Download must finish before Apply
                // uses the same list.
                List<FileEntry> todo = await Task.Run(() => _patcher.Changed(_man, repair));
                if (todo.Count > 0)
                {
                    await Task.Run(() => _patcher.Download(todo));
                    await Task.Run(() => _patcher.Apply(_man, todo));
                }
                // Ready only if the executable named by the manifest exists once the files are in
                // place.
                _ready = File.Exists(_patcher.ExePath(_man));
                // For example, no changed files on a repair run gives "All game files verified",
                // and three changed files gives "Updated to " plus the manifest version and "(3
                // files)".
                Report(
                    todo.Count == 0
                        ? (repair ? "All game files verified. Ready to sail!" : "Ready to sail!")
                        : "Updated to " + _man.Version + " (" + todo.Count + " files). Ready to sail!",
                    1);
            }
            catch (Exception ex)
            {
                // PatchException messages are shown as they are; for any other exception the
                // innermost exception's message is shown.
                err = ex is PatchException ? ex.Message : ex.GetBaseException().Message;
                Log.Write("work failed: " + ex);
                string exe = _patcher.ExePath(_man);
                // After a failure, play stays allowed only if the executable exists and no
                // _launcher_stage folder is present in the game directory.
                _ready = File.Exists(exe) && !Directory.Exists(Path.Combine(_patcher.GameDir, "_launcher_stage"));
                Report(err + (_ready ? "  ·  You can still play the installed version." : "  ·  Press Repair to try again."), 0);
            }
            finally
            {
                if (!restarting)
                {
                    _working = false;
                    SetButtons();
                    Footer(null);
                }
            }

            if (restarting) return;
            if (_auto)
            {
                // With --auto-play and a ready game the game is launched; in every other auto case
                // the application exits with code 1 after an error and 0 otherwise.
                if (App.Has("--auto-play") && _ready) Play();
                else
                {
                    Log.Write("auto: done (" + (err == null ? "ok" : "failed: " + err) + ")");
                    Application.Current.Shutdown(err != null ? 1 : 0);
                }
            }
        }

        void Play()
        {
            // Does nothing unless a Work run has finished and marked the game ready.
            if (!_ready || _working) return;
            string exe = _patcher.ExePath(_man);
            // The version handed to the game is the manifest version, else the installed version,
            // else the literal "unknown".
            string deployed = _man?.Version ?? _patcher.LocalVersion() ?? "unknown";
            try
            {
                // The command line is "--from-launcher" and the quoted version, followed by the
                // --game-args value after a space when that option is given.
                Process.Start(new ProcessStartInfo(exe,
                    "--from-launcher " + SelfUpdate.Quote(deployed)
                    + (App.Opt("--game-args") is string a ? " " + a : ""))
                {
                    UseShellExecute = false,
                    WorkingDirectory = _patcher.GameDir
                });
                Log.Write("started the game " + deployed + ": " + exe);
                Report("Setting sail…", 1);
                // Play is disabled at once, and the timer ends the launcher 1.5 seconds after the
                // game starts.
                _play.IsEnabled = false;
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    Application.Current.Shutdown(0);
                };
                t.Start();
            }
            catch (Exception ex)
            {
                Log.Write("could not start the game: " + ex);
                Report("Could not start the game: " + ex.GetBaseException().Message + "  ·  Try Repair.", 0);
                // In auto mode a failed launch exits with code 1; otherwise the launcher stays
                // open with a Repair hint.
                if (_auto) Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// Fetches news.json through the patcher; a failed fetch, empty text or a parsed result
        /// with no items falls back to a single welcome item, so the panel is never left empty.
        /// </summary>
        async Task LoadNews()
        {
            News news = null;
            try
            {
                string text = await Task.Run(() => _patcher.FetchText("news.json", 8));
                if (!String.IsNullOrEmpty(text))
                    news = Json.Parse<News>(text);
            }
            catch (Exception ex)
            {
                Log.Write("news: " + ex.GetBaseException().Message);
            }
            if (news?.Items == null || news.Items.Count == 0)
                news = new News
                {
                    Items = new List<NewsItem>
                    {
                        new NewsItem { Title = "Welcome aboard, Captain", Body = "Raise your sails, gather a crew and claim the seas. News from the harbor appears here when the server can be reached." }
                    }
                };
            ShowNews(news);
        }

        /// <summary>
        /// A negative progress starts the indeterminate animation; zero or more sets the bar
        /// directly, with 1 meaning full.
        /// </summary>
        void Report(string status, double progress)
        {
            // Calls from other threads re-post themselves to the dispatcher and return, so every
            // UI change happens on the window's thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => Report(status, progress))); return; }
            _status.Text = status;
            if (progress < 0)
            {
                // indeterminate: a sliding sliver
                if (_busyAnim == null)
                {
                    // Swings ScaleX between 0.05 and 0.35 over 0.9 seconds, back and forth
                    // forever; created only while _busyAnim is null, so repeated negative reports
                    // do not stack animations.
                    _busyAnim = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
                    var a = new DoubleAnimation(0.05, 0.35, TimeSpan.FromSeconds(0.9));
                    Storyboard.SetTarget(a, _fill);
                    Storyboard.SetTargetProperty(a, new PropertyPath("RenderTransform.ScaleX"));
                    _busyAnim.Children.Add(a);
                    // Begun as controllable, so Stop(_fill) can halt it later.
                    _busyAnim.Begin(_fill, true);
                }
            }
            else
            {
                // Stopping the storyboard releases its hold on ScaleX, so the value set next
                // becomes visible.
                if (_busyAnim != null) { _busyAnim.Stop(_fill); _busyAnim = null; }
                _fillScale.ScaleX = progress;
            }
        }

        void Footer(string a)
        {
            // With no patcher yet the game part reads "not installed"; "Latest" is added only when
            // a manifest exists and its version differs from the installed one, including when
            // nothing is installed.
            string local = _patcher?.LocalVersion() ?? "not installed";
            _footer.Text = "Launcher " + App.Version + "   ·   Game " + local
                + (_man != null && _man.Version != local ? "   ·   Latest " + _man.Version : "");
        }

        void SetButtons()
        {
            _play.IsEnabled = _ready && !_working;
            // Repair also needs _patcher, so it stays disabled until Start has created it.
            _repair.IsEnabled = !_working && _patcher != null;
        }

        void ShowNews(News news)
        {
            // Rebuilds the whole list on each call; an item's date and body lines are added only
            // when non-empty, but its title line always is.
            _news.Children.Clear();
            foreach (NewsItem item in news.Items)
            {
                var block = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                if (!String.IsNullOrEmpty(item.Date))
                    block.Children.Add(new TextBlock
                    {
                        Text = item.Date,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(153, Parchment.R, Parchment.G, Parchment.B))
                    });
                block.Children.Add(new TextBlock
                {
                    Text = item.Title,
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Parchment),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 3)
                });
                if (!String.IsNullOrEmpty(item.Body))
                    block.Children.Add(new TextBlock
                    {
                        Text = item.Body,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(208, Parchment.R, Parchment.G, Parchment.B)),
                        TextWrapping = TextWrapping.Wrap
                    });
                _news.Children.Add(block);
            }
        }

        // ------------------------------------------------------------------
        static ImageSource Bitmap(string name)
        {
            // OnLoad decodes the stream fully during EndInit, so the image does not depend on the
            // stream afterwards; Freeze makes it read-only and usable across threads.
            var b = new BitmapImage();
            b.BeginInit();
            b.StreamSource = App.ResourceStream(name);
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.EndInit();
            b.Freeze();
            return b;
        }

        static Brush Gradient(double x0, double y0, double x1, double y1, params (System.Windows.Media.Color, double)[] stops)
        {
            // Stops are evenly spaced, with offset i/(n-1), so three stops land at 0, 0.5 and 1
            // and a single stop sits at 0; alpha is the fraction times 255 truncated, so 0.85
            // gives 216.
            var g = new LinearGradientBrush { StartPoint = new Point(x0, y0), EndPoint = new Point(x1, y1) };
            for (int i = 0; i < stops.Length; i++)
                g.GradientStops.Add(new GradientStop(
                    System.Windows.Media.Color.FromArgb((byte)(stops[i].Item2 * 255), stops[i].Item1.R, stops[i].Item1.G, stops[i].Item1.B),
                    stops.Length == 1 ? 0 : (double)i / (stops.Length - 1)));
            g.Freeze();
            return g;
        }

        static Button ChromeButton(string glyph)
        {
            // Each call parses the XAML again, so every chrome button is a separate instance.
            var b = (Button)XamlReader.Parse(ChromeButtonXaml);
            b.Content = glyph;
            return b;
        }

        /// <summary>
        /// Template for the main button: full opacity normally, 0.92 on hover, 0.8 while pressed
        /// and 0.35 when disabled.
        /// </summary>
        const string PlayButtonXaml =
@"<Button xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Width='230' Height='66' Cursor='Hand' FontFamily='Georgia' FontSize='26' FontWeight='Bold' Foreground='#3A2208'>
  <Button.Template><ControlTemplate TargetType='Button'>
    <Border x:Name='b' CornerRadius='10' BorderBrush='#FFF6DC8A' BorderThickness='1.5'>
      <Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#FFF8D77A' Offset='0'/><GradientStop Color='#FFE0A43A' Offset='0.55'/><GradientStop Color='#FFB97A22' Offset='1'/></LinearGradientBrush></Border.Background>
      <Border.Effect><DropShadowEffect BlurRadius='16' ShadowDepth='0' Color='#FFF2C25C' Opacity='0.45'/></Border.Effect>
      <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
    <ControlTemplate.Triggers>
      <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.92'/></Trigger>
      <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.8'/></Trigger>
      <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.35'/></Trigger>
    </ControlTemplate.Triggers>
  </ControlTemplate></Button.Template>
</Button>";

        /// <summary>
        /// Secondary button: a faint fill that brightens on hover, and opacity 0.4 when disabled.
        /// </summary>
        const string SecondaryButtonXaml =
@"<Button xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Width='110' Height='44' Margin='0,0,16,0' Cursor='Hand' FontSize='14' Foreground='#FFEADFC4'>
  <Button.Template><ControlTemplate TargetType='Button'>
    <Border x:Name='b' CornerRadius='8' Background='#33EADFC4' BorderBrush='#66EADFC4' BorderThickness='1'>
      <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
    <ControlTemplate.Triggers>
      <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#55EADFC4'/></Trigger>
      <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.4'/></Trigger>
    </ControlTemplate.Triggers>
  </ControlTemplate></Button.Template>
</Button>";

        const string ChromeButtonXaml =
@"<Button xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Width='46' Height='36' Cursor='Hand' FontSize='13' Foreground='#CCEADFC4'>
  <Button.Template><ControlTemplate TargetType='Button'>
    <Border x:Name='b' Background='Transparent'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
    <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#33FFFFFF'/></Trigger></ControlTemplate.Triggers>
  </ControlTemplate></Button.Template>
</Button>";
    }
}
