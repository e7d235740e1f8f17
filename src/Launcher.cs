/*
 * Builds and runs the launcher's main window, unless the first argument selects one of the special
 * modes handled before any UI exists. The window comes from an embedded XAML resource, and its
 * controls are looked up by name and wired to window commands. An optional intro animation, drawn
 * by IntroScene, is laid over the window and removed when it finishes or Escape is pressed. Update
 * controls are attached only when the embedded update URL is non-empty. IntroScene draws each
 * frame on demand from a stopwatch; eased 0–1 progress values drive every fade, offset and sweep.
 */
using System;
using EltevelStudioOnboardingLauncher;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

internal static class Launcher {
    [STAThread]
    private static void Main(string[] args) {
        // These mode checks come before any WPF object is created, so the bridge and install modes
        // return without ever building a window. The bridge's return value becomes the process
        // exit code.
        if (args.Length > 0 && args[0] == "--jn-java-bridge") {
            Environment.ExitCode = PrismDesktop.RunJava(args);
            return;
        }
        if (args.Length >= 1 && args[0] == LauncherUpdater.InstallOption) {
            LauncherUpdater.Install(args);
            return;
        }
        // Cleanup needs exactly one extra argument and, unlike the two modes above, does not
        // return, so the normal launcher starts afterwards.
        if (args.Length == 2 && args[0] == "--cleanup-launcher-update") {
            LauncherUpdater.Cleanup(args[1]);
        }
        Assembly assembly = Assembly.GetExecutingAssembly();
        // The handler is attached before the XAML is loaded and before any window exists.
        AppDomain.CurrentDomain.AssemblyResolve += MicrosoftLoginView.ResolveSdkAssembly;
        Application application = new Application();
        Window window;
        using (Stream xaml = assembly.GetManifestResourceStream("Launcher.xaml")) {
            window = (Window)XamlReader.Load(xaml);
        }
        using (Stream icon = assembly.GetManifestResourceStream("Launcher.ico")) {
            window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        TextBlock launcherVersion = (TextBlock)window.FindName("LauncherVersion");
        launcherVersion.Text = "런처 " + assembly.GetName().Version.ToString(3);
        AnimateSafetyTape((Button)window.FindName("MicrosoftSignIn"));
        Button minimizeButton = (Button)window.FindName("MinimizeButton");
        Button maximizeButton = (Button)window.FindName("MaximizeButton");
        Button closeButton = (Button)window.FindName("CloseButton");
        minimizeButton.Click += delegate { SystemCommands.MinimizeWindow(window); };
        maximizeButton.Click += delegate {
            if (window.WindowState == WindowState.Maximized) {
                SystemCommands.RestoreWindow(window);
            } else {
                SystemCommands.MaximizeWindow(window);
            }
        };
        closeButton.Click += delegate { SystemCommands.CloseWindow(window); };
        // Keeps the maximize button's glyph and accessible name in step with the real window
        // state, including changes not made through the button.
        window.StateChanged += delegate {
            bool maximized = window.WindowState == WindowState.Maximized;
            maximizeButton.Content = maximized ? "⧉" : "□";
            AutomationProperties.SetName(maximizeButton, maximized ? "복원" : "최대화");
        };
        string intro = ReadIntro(assembly);
        // A single command-line argument naming a known intro style overrides the embedded choice;
        // any other argument leaves it unchanged.
        if (args.Length == 1 && Array.IndexOf(new[] { "merge", "outline", "shine" }, args[0]) >= 0) { intro = args[0]; }
        // The intro is skipped when the embedded value is "none" or when Windows client-area
        // animation is turned off.
        if (intro != "none" && SystemParameters.ClientAreaAnimation) {
            Decorator host = (Decorator)window.FindName("IntroHost");
            IntroScene scene = new IntroScene(intro, (Geometry)window.Resources["Monogram"],
                (Brush)window.Resources["MonogramFill"]);
            host.Child = scene;
            host.Visibility = Visibility.Visible;
            // The delegate is declared first and assigned second so that the Finished handler and
            // the Escape handler can share it.
            Action dismiss = null;
            dismiss = delegate {
                scene.Stop();
                host.Visibility = Visibility.Collapsed;
                host.Child = null;
            };
            scene.Finished += delegate { dismiss(); };
            // If Escape already dismissed the intro before the first render, Child is null and the
            // scene is never started.
            window.ContentRendered += delegate { if (host.Child != null) { scene.Start(); } };
            window.PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e) {
                if (e.Key == System.Windows.Input.Key.Escape && host.Visibility == Visibility.Visible) {
                    dismiss();
                    e.Handled = true;
                }
            };
        }
        // An empty UpdateUrl.txt turns off updating entirely: no TLS setting is changed and no
        // update controls are created.
        using (StreamReader updateUrl = new StreamReader(assembly.GetManifestResourceStream("UpdateUrl.txt"))) {
            string url = updateUrl.ReadToEnd().Trim();
            if (url.Length > 0) {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string operatorHost; int panelPort;
                // ServerTarget.txt must hold the host on its first line and an integer port on its
                // second. A missing or non-numeric port makes int.Parse throw during startup.
                using (StreamReader target = new StreamReader(
                    assembly.GetManifestResourceStream("ServerTarget.txt"))) {
                    operatorHost = target.ReadLine();
                    panelPort = int.Parse(target.ReadLine(), CultureInfo.InvariantCulture);
                }
                new UpdateControls(window, new Uri(url, UriKind.Absolute),
                    new ServerTarget(operatorHost, panelPort).ForOperatorHost());
            }
        }
        application.Run(window);
    }
    private static string ReadIntro(Assembly assembly) {
        using (StreamReader reader = new StreamReader(
                assembly.GetManifestResourceStream("Intro.txt"))) {
            return reader.ReadToEnd().Trim();
        }
    }
    /// <summary>
    /// Runs on each visibility change. Any running animation is cleared first, so showing the
    /// button again restarts the animation rather than stacking a second one.
    /// </summary>
    private static void AnimateSafetyTape(Button button) {
        TranslateTransform shift = null;
        button.IsVisibleChanged += delegate {
            if (shift != null) { shift.BeginAnimation(TranslateTransform.XProperty, null); shift = null; }
            if (!button.IsVisible || !SystemParameters.ClientAreaAnimation) { return; }
            // ApplyTemplate makes sure the template's named parts exist before SafetyTape is
            // looked up.
            button.ApplyTemplate();
            FrameworkElement tape = (FrameworkElement)button.Template.FindName("SafetyTape", button);
            shift = new TranslateTransform(-16, 0);
            tape.RenderTransform = shift;
            // Moves the tape from x = -16 to 0 every 850 ms and then jumps back, giving an endless
            // scrolling loop.
            shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
                -16, 0, TimeSpan.FromMilliseconds(850)) {
                RepeatBehavior = RepeatBehavior.Forever
            });
        };
    }
}

/// <summary>
/// Frame-by-frame intro overlay. Start hooks the per-frame render callback and Stop unhooks it.
/// Every frame stores the stopwatch time, fades the whole element near the end, and redraws.
/// Finished is raised once elapsed time reaches Duration.
/// </summary>
internal sealed class IntroScene : FrameworkElement {
    /// <summary>
    /// Point, in milliseconds, at which the whole scene starts fading out; it is fully transparent
    /// at Duration.
    /// </summary>
    internal const double RevealStarts = 1040;
    internal const double Duration = 1410;
    private static readonly Color Mint = Color.FromRgb(85, 216, 187);
    private static readonly Rect MarkBounds = new Rect(0, 0, 100, 100);
    /// <summary>
    /// The left clip reaches x = 52.25 and the right clip starts at x = 52, so the two halves
    /// overlap by 0.25 units instead of meeting at an exact edge.
    /// </summary>
    private static readonly Geometry LeftHalf = Freeze(new RectangleGeometry(new Rect(0, 0, 52.25, 100)));
    private static readonly Geometry RightHalf = Freeze(new RectangleGeometry(new Rect(52, 0, 48, 100)));
    private static readonly Brush Backdrop = Freeze(new LinearGradientBrush(Color.FromRgb(17, 24, 25), Color.FromRgb(16, 20, 22), 60));
    private static readonly Brush Halo = Freeze(new RadialGradientBrush(Color.FromArgb(40, 42, 152, 128), Color.FromArgb(0, 42, 152, 128)));

    private readonly Geometry mark;
    private readonly Brush markFill;
    private readonly double outlineLength;
    private readonly Stopwatch clock = new Stopwatch();
    private readonly string mode;
    private double elapsed;

    internal event EventHandler Finished;

    internal IntroScene(string mode, Geometry mark, Brush markFill) {
        this.mode = mode; this.mark = mark; this.markFill = markFill;
        this.outlineLength = MeasureOutline(mark);
        ClipToBounds = true;
        Unloaded += delegate { Stop(); };
    }

    internal void Start() {
        // Calling Start again while the clock is running returns early, so the frame handler is
        // never subscribed twice.
        if (clock.IsRunning) { return; }
        clock.Restart();
        CompositionTarget.Rendering += NextFrame;
    }

    internal void Stop() {
        CompositionTarget.Rendering -= NextFrame;
        clock.Stop();
    }

    private void NextFrame(object sender, EventArgs e) {
        elapsed = clock.Elapsed.TotalMilliseconds;
        // Once Duration is reached the handler unsubscribes before raising Finished, so no frame
        // is drawn after the handler runs.
        if (elapsed >= Duration) {
            Stop();
            EventHandler handler = Finished;
            if (handler != null) { handler(this, EventArgs.Empty); }
            return;
        }
        Opacity = SceneOpacity(elapsed);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing) { Draw(drawing, RenderSize, mode, elapsed); }

    /// <summary>
    /// Example: at 1225 ms, Progress(1225, 1040, 1410) = 0.5 and Ease(0.5) = 0.5, giving opacity
    /// 0.5. Before 1040 ms the opacity stays at 1.
    /// </summary>
    public static double SceneOpacity(double milliseconds) {
        return 1 - Ease(Progress(milliseconds, RevealStarts, Duration));
    }

    private void Draw(DrawingContext drawing, Size size, string mode, double milliseconds) {
        drawing.DrawRectangle(Backdrop, null, new Rect(size));
        // Fits a 430×270 design area into the element; an 860×540 size gives scale 2. When the
        // size is zero only the backdrop is drawn, and the early return comes before any push, so
        // nothing needs popping.
        double scale = Math.Min(size.Width / 430, size.Height / 270);
        if (scale <= 0) { return; }
        drawing.PushTransform(new TranslateTransform(size.Width / 2, size.Height / 2));
        drawing.PushTransform(new ScaleTransform(scale, scale));
        // The halo brightens from 36% to full opacity over the first 580 ms.
        double glow = Ease(Progress(milliseconds, 0, 580));
        drawing.PushOpacity(0.36 + 0.64 * glow);
        drawing.DrawEllipse(Halo, null, new Point(0, 0), 158, 108);
        drawing.Pop();
        double settle = Ease(Progress(milliseconds, 0, 780));
        // The mark starts 5 units low and settles to 0 by 780 ms.
        double settleY = 5 * (1 - settle);
        // A 100-unit square scaled by 0.72 spans 72 units, so shifting it by -36 centres it on the
        // origin set above.
        drawing.PushTransform(new TranslateTransform(-36, -36 + settleY));
        drawing.PushTransform(new ScaleTransform(0.72, 0.72));
        // An unrecognised mode draws only the backdrop and halo.
        switch (mode) {
            case "merge": DrawMerge(drawing, milliseconds); break;
            case "outline": DrawOutline(drawing, milliseconds); break;
            case "shine": DrawShine(drawing, milliseconds); break;
        }
        // These four pops undo the two translations and two scales pushed above, in reverse order.
        drawing.Pop();
        drawing.Pop();
        drawing.Pop();
        drawing.Pop();
    }

    private void DrawMerge(DrawingContext drawing, double time) {
        // From 710 ms on, the whole mark is drawn in one piece instead of as two clipped halves.
        if (time >= 710) { drawing.DrawGeometry(markFill, null, mark); return; }
        double travel = Ease(Progress(time, 40, 665));
        double fade = Ease(Progress(time, 0, 345));
        // The halves start 43 units apart sideways and 7 units apart vertically, in opposite
        // directions, and meet at the centre as travel eases to 1 between 40 and 665 ms.
        DrawHalf(drawing, LeftHalf, -43 * (1 - travel), 7 * (1 - travel), fade);
        DrawHalf(drawing, RightHalf, 43 * (1 - travel), -7 * (1 - travel), fade);
    }

    /// <summary>
    /// Opacity, offset and clip are pushed in that order and popped in reverse. The clip is pushed
    /// after the translation, so it moves with its half.
    /// </summary>
    private void DrawHalf(DrawingContext drawing, Geometry clip, double x, double y, double opacity) {
        drawing.PushOpacity(opacity);
        drawing.PushTransform(new TranslateTransform(x, y));
        drawing.PushClip(clip);
        drawing.DrawGeometry(markFill, null, mark);
        drawing.Pop();
        drawing.Pop();
        drawing.Pop();
    }

    private void DrawOutline(DrawingContext drawing, double time) {
        // The stroke is traced between 55 and 590 ms. The fill fades in between 445 and 805 ms,
        // overlapping the end of the trace.
        double stroke = Ease(Progress(time, 55, 590));
        double fill = Ease(Progress(time, 445, 805));
        drawing.PushOpacity(fill);
        drawing.DrawGeometry(markFill, null, mark);
        drawing.Pop();
        // Once the fill is fully opaque, the outline is no longer drawn.
        if (stroke <= 0 || fill >= 1) { return; }
        Pen pen = new Pen(new SolidColorBrush(Mint), 2) {
            DashCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        if (stroke < 1) {
            // WPF dash lengths are multiples of the pen thickness (2), hence the halving. The gap
            // is longer than the whole outline, so only one growing dash shows. Example: with an
            // outline of 400 and stroke 0.5, the dash is 100 × 2 = 200 units, half the outline.
            pen.DashStyle = new DashStyle(new[] { outlineLength * stroke / 2, outlineLength / 2 + 2 }, 0);
        }
        drawing.PushOpacity(1 - fill);
        drawing.DrawGeometry(null, pen, mark);
        drawing.Pop();
    }

    private void DrawShine(DrawingContext drawing, double time) {
        drawing.PushOpacity(Ease(Progress(time, 0, 415)));
        drawing.DrawGeometry(markFill, null, mark);
        // The sweep is not eased for the range check, so the beam is drawn only while 200 < time <
        // 850 ms. Its centre moves from x = -60 to 165, fully crossing the 100-unit mark area.
        double sweep = Progress(time, 200, 850);
        if (sweep > 0 && sweep < 1) {
            double x = -60 + 225 * Ease(sweep);
            LinearGradientBrush beam = new LinearGradientBrush {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(x - 20, 42), EndPoint = new Point(x + 20, 58),
                GradientStops = new GradientStopCollection {
                    new GradientStop(Color.FromArgb(0, 223, 255, 248), 0), new GradientStop(Color.FromArgb(160, 223, 255, 248), 0.52),
                    new GradientStop(Color.FromArgb(0, 223, 255, 248), 1)
                }
            };
            // The beam is clipped to the mark's shape, so the highlight appears only on the mark
            // itself. It also stays under the fade-in opacity pushed at the top.
            drawing.PushClip(mark);
            drawing.DrawRectangle(beam, null, MarkBounds);
            drawing.Pop();
        }
        drawing.Pop();
    }

    private static double MeasureOutline(Geometry mark) {
        // Only the first figure is measured. Flattening leaves only line-type segments, and the
        // closing edge back to the start point is added at the end.
        PathFigure figure = mark.GetFlattenedPathGeometry().Figures[0];
        Point current = figure.StartPoint;
        double length = 0;
        foreach (PathSegment segment in figure.Segments) {
            PolyLineSegment poly = segment as PolyLineSegment;
            if (poly != null) {
                foreach (Point next in poly.Points) { length += (next - current).Length; current = next; }
            } else if (segment is LineSegment) {
                Point next = ((LineSegment)segment).Point;
                length += (next - current).Length;
                current = next;
            }
        }
        return length + (figure.StartPoint - current).Length;
    }

    private static double Progress(double value, double start, double end) {
        // Clamps to 0–1. Example: Progress(352.5, 40, 665) = 312.5 / 625 = 0.5, and any value
        // outside 40–665 yields 0 or 1.
        return Math.Max(0, Math.Min(1, (value - start) / (end - start)));
    }

    /// <summary>
    /// Smoothstep: 0 and 1 map to themselves and 0.5 to 0.5, while 0.25 maps to 0.15625, so motion
    /// starts and ends gently.
    /// </summary>
    private static double Ease(double t) { return t * t * (3 - 2 * t); }

    private static T Freeze<T>(T value) where T : Freezable {
        value.Freeze();
        return value;
    }
}
