/*
 * Checks for, downloads and installs a newer launcher executable, and drives the WPF scene shown
 * while that happens. LauncherUpdater.Latest reads a small manifest next to the release URL. Stage
 * downloads the build named by its hash beside the running executable, checks it, writes the
 * manifest beside it, copies the running executable as a helper and starts that helper with the
 * install option, the current process id and the target path. Install expects exactly those
 * arguments: it waits for the parent, re-checks the files, swaps the target and starts it with a
 * cleanup option that Cleanup acts on. LauncherUpdateScene only updates the UI and never calls the
 * updater.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EltevelStudioOnboardingLauncher {
/// <summary>
/// All staged files share the name pattern "&lt;executable&gt;.update-&lt;32 hex digits&gt;" plus a
/// suffix, and Install and Cleanup parse that pattern back from the path.
/// </summary>
internal sealed class LauncherUpdater : IDisposable {
    /// <summary>
    /// Install reads three arguments: this flag, the parent process id and the quoted target path.
    /// </summary>
    internal const string InstallOption = "--install-launcher-update";
    private readonly Uri metadata;
    /// <summary>
    /// With redirects off, a 3xx answer is not followed and fails EnsureSuccessStatusCode as a
    /// non-success status.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
    private readonly string executable = Assembly.GetExecutingAssembly().Location;

    internal LauncherUpdater(Uri releaseUrl) {
        metadata = new Uri(releaseUrl, "launcher.json");
        http.Timeout = TimeSpan.FromSeconds(20);
        // This limit applies to buffered reads, so a manifest over 8192 bytes fails in Latest;
        // Stage streams with ResponseHeadersRead, so the download is not capped by it.
        http.MaxResponseContentBufferSize = 8192;
    }

    /// <summary>
    /// Returns null for a 404 or for a version that is not strictly newer; network and parse errors
    /// propagate to the caller.
    /// </summary>
    internal async Task<LauncherManifest> Latest(CancellationToken token) {
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, metadata)) {
            // Asks caches not to serve a stale manifest.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using (HttpResponseMessage response = await http.SendAsync(request, token).ConfigureAwait(false)) {
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                    LauncherManifest latest = LauncherManifest.Read(stream);
                    return latest.Version > Assembly.GetExecutingAssembly().GetName().Version ? latest : null;
                }
            }
        }
    }

    internal async Task Stage(LauncherManifest manifest, CancellationToken token) {
        // Example: "C:\L\Launcher.exe.update-<guid>" with the suffixes ".new", ".json" and ".exe".
        string id = executable + ".update-" + Guid.NewGuid().ToString("N");
        string download = id + ".new";
        string metadataPath = id + ".json";
        string helper = id + ".exe";
        Uri source = new Uri(metadata, "launchers/" + manifest.Sha256 + ".exe");
        try {
            using (CancellationTokenSource timing = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                // Caps the whole transfer at two minutes, while the caller's token can still
                // cancel it earlier.
                timing.CancelAfter(TimeSpan.FromMinutes(2));
                using (HttpResponseMessage response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, timing.Token).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    long? size = response.Content.Headers.ContentLength;
                    // The Content-Length check runs only when the header is present, so the loop
                    // below keeps its own running count.
                    if (size.HasValue && size.Value != manifest.Size) throw new InvalidDataException("런처 파일 크기가 발행 정보와 다릅니다.");
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream output = new FileStream(download, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                        byte[] buffer = new byte[65536];
                        long total = 0;
                        for (int read; (read = await input.ReadAsync(buffer, 0, buffer.Length, timing.Token).ConfigureAwait(false)) != 0; ) {
                            total += read;
                            // Stops as soon as more bytes arrive than the manifest declares; a
                            // short file is left to VerifyFile.
                            if (total > manifest.Size) throw new InvalidDataException("런처 파일 크기가 발행 정보와 다릅니다.");
                            await output.WriteAsync(buffer, 0, read, timing.Token).ConfigureAwait(false);
                        }
                    }
                }
            }
            // The manifest check runs before anything is written or launched.
            manifest.VerifyFile(download);
            using (FileStream meta = new FileStream(metadataPath, FileMode.CreateNew)) manifest.Write(meta);
            // The helper is a copy of this executable, so it can keep running while the target
            // file is replaced.
            File.Copy(executable, helper);
            // Last point where cancellation is honoured; once the helper starts, the update cannot
            // be withdrawn here.
            token.ThrowIfCancellationRequested();
            int pid;
            using (Process current = Process.GetCurrentProcess()) pid = current.Id;
            ProcessStartInfo start = new ProcessStartInfo(helper, InstallOption + " " + pid + " \"" + executable + "\"") {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The handle is released at once, so the helper is not awaited.
            using (Process.Start(start)) { }
        } catch {
            // Removes every staged file on any failure, including ones never created.
            TryDelete(download); TryDelete(metadataPath); TryDelete(helper);
            throw;
        }
    }

    internal static void Install(string[] args) {
        if (args.Length != 3) return;
        string replacement = Assembly.GetExecutingAssembly().Location;
        string target = Path.GetFullPath(args[2]);
        // Dropping the extension turns the helper path back into the staging id, for example
        // "...Launcher.exe.update-<guid>.exe" into "...Launcher.exe.update-<guid>".
        string copy = Path.ChangeExtension(replacement, null);
        Guid id;
        int parent;
        // Returns silently unless the helper is named after this target with a valid GUID and the
        // parent id parses.
        if (!copy.StartsWith(target + ".update-", StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(copy.Substring(target.Length + ".update-".Length), "N", out id) || !int.TryParse(args[1], out parent)) return;
        string download = copy + ".new";
        string metadataPath = copy + ".json";
        string backup = copy + ".bak";
        try {
            WaitForParent(parent);
            LauncherManifest manifest;
            using (FileStream input = File.OpenRead(metadataPath)) manifest = LauncherManifest.Read(input);
            // Compares against the version in the target file itself, not against this helper.
            if (manifest.Version <= AssemblyName.GetAssemblyName(target).Version) throw new InvalidOperationException("이미 같은 런처 버전 또는 더 새 버전이 설치됐어요.");
            manifest.VerifyFile(download);
            // Moves the download onto the target and keeps the old target as the backup.
            File.Replace(download, target, backup);
            // If the new launcher cannot start, the backup is restored and the old launcher is
            // started, and the error then reaches the message box.
            try { StartReplacement(target, replacement); }
            catch {
                File.Replace(backup, target, null);
                StartReplacement(target, replacement);
                throw;
            }
            // The backup is deleted only on success.
            TryDelete(backup);
        } catch (Exception ex) {
            MessageBox.Show("런처 업데이트를 적용하지 못했어요.\n" + ex.GetBaseException().Message, "TALVOVO", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        } finally { TryDelete(download); TryDelete(metadataPath); }
    }

    internal static void Cleanup(string helper) {
        string exe = Assembly.GetExecutingAssembly().Location;
        if (!helper.StartsWith(exe + ".update-", StringComparison.OrdinalIgnoreCase)) return;
        string tail = helper.Substring(exe.Length + ".update-".Length);
        Guid ignored;
        // 36 characters is 32 hex digits plus ".exe".
        if (tail.Length != 36 || !tail.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(tail.Substring(0, 32), "N", out ignored)) return;
        Task.Run(delegate {
            // Retries up to 15 times, 200 ms apart (about three seconds), while the helper may
            // still be exiting.
            for (int i = 0; i < 15 && File.Exists(helper); ++i) { TryDelete(helper); Thread.Sleep(200); }
        });
    }

    private static void WaitForParent(int id) {
        Process parent;
        try { parent = Process.GetProcessById(id); }
        catch (ArgumentException) { return; }
        // Waits at most 20 seconds.
        using (parent) if (!parent.WaitForExit(20000)) throw new IOException("실행 중인 런처가 닫히지 않았어요.");
    }

    private static void StartReplacement(string target, string helper) {
        // Passes the helper path so the new launcher can remove it through Cleanup.
        ProcessStartInfo start = new ProcessStartInfo(target, "--cleanup-launcher-update \"" + helper + "\"") { UseShellExecute = false };
        using (Process.Start(start)) { }
    }

    private static void TryDelete(string path) {
        // Only file-in-use and access errors are ignored; a missing file does not throw.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public void Dispose() { http.Dispose(); }
}

internal sealed class LauncherUpdateScene {
    private readonly Grid scene;
    private readonly FrameworkElement serverBrowser, serverFooter, intro;
    private readonly Border panel, leftDoor, rightDoor;
    private readonly TextBlock message, target;
    private readonly ProgressBar progress;
    private readonly Button apply;
    /// <summary>
    /// Set once the panel reveal finishes; Failed uses it to decide whether the retry button is
    /// enabled.
    /// </summary>
    private bool ready;

    /// <summary>
    /// The casts assume elements with these names and types exist in the window.
    /// </summary>
    internal LauncherUpdateScene(Window window) {
        scene = (Grid)window.FindName("LauncherUpdateScene");
        serverBrowser = (FrameworkElement)window.FindName("ServerBrowser");
        serverFooter = (FrameworkElement)window.FindName("ServerFooter");
        intro = (FrameworkElement)window.FindName("IntroHost");
        panel = (Border)window.FindName("LauncherUpdatePanel");
        leftDoor = (Border)window.FindName("LeftUpdateDoor");
        rightDoor = (Border)window.FindName("RightUpdateDoor");
        message = (TextBlock)window.FindName("LauncherUpdateMessage");
        target = (TextBlock)window.FindName("LauncherUpdateTarget");
        progress = (ProgressBar)window.FindName("LauncherUpdateProgress");
        apply = (Button)window.FindName("LauncherUpdateAction");
        ((TextBlock)window.FindName("LauncherUpdateCurrent")).Text = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
    }

    internal Button ApplyButton { get { return apply; } }

    internal void Show(Version version) {
        SetTarget(version);
        serverBrowser.IsEnabled = false;
        serverFooter.IsEnabled = false;
        // When the intro is showing, entry waits until the intro hides.
        if (intro.Visibility != Visibility.Visible) { Enter(); return; }
        DependencyPropertyChangedEventHandler afterIntro = null;
        afterIntro = delegate {
            if (intro.Visibility == Visibility.Visible) return;
            // The handler detaches itself after the first hide, so Enter runs at most once from
            // this path.
            intro.IsVisibleChanged -= afterIntro;
            if (scene.IsLoaded) Enter();
        };
        intro.IsVisibleChanged += afterIntro;
    }

    /// <summary>
    /// ToString(3) gives major.minor.build, for example 2.4.1.
    /// </summary>
    internal void SetTarget(Version version) { target.Text = version.ToString(3); }

    internal void Downloading() {
        message.Text = "새 런처를 내려받고 파일을 확인하고 있어요.";
        progress.Visibility = Visibility.Visible;
        apply.Content = "업데이트 중";
        apply.IsEnabled = false;
    }

    internal void Failed(string error) {
        message.Text = error;
        progress.Visibility = Visibility.Collapsed;
        apply.Content = "다시 시도";
        // If this runs before the reveal, the button stays disabled until RevealAction enables it.
        apply.IsEnabled = ready;
        if (ready) apply.Focus();
    }

    private void Enter() {
        scene.Visibility = Visibility.Visible;
        // When client-area animation is off, the panel appears at once without the door slide.
        if (!SystemParameters.ClientAreaAnimation) { panel.Opacity = 1; RevealAction(); return; }
        scene.UpdateLayout();
        // Each door starts half the width plus 2 px off to its side and slides to 0. For example,
        // an 800 px scene gives 402.
        double travel = scene.ActualWidth / 2 + 2;
        ((TranslateTransform)leftDoor.RenderTransform).BeginAnimation(TranslateTransform.XProperty, Sweep(-travel));
        ((TranslateTransform)rightDoor.RenderTransform).BeginAnimation(TranslateTransform.XProperty, Sweep(travel));
        // The panel fades in from 470 ms, shortly before the 530 ms door sweep ends, and the
        // action button becomes usable only after the fade completes.
        DoubleAnimation opacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(225)) { BeginTime = TimeSpan.FromMilliseconds(470) };
        opacity.Completed += delegate { RevealAction(); };
        panel.BeginAnimation(UIElement.OpacityProperty, opacity);
        ((TranslateTransform)panel.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(225)) { BeginTime = TimeSpan.FromMilliseconds(470), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void RevealAction() {
        // Hidden rather than collapsed, so the layout behind the scene stays in place.
        serverBrowser.Visibility = Visibility.Hidden;
        serverFooter.Visibility = Visibility.Hidden;
        ready = true;
        apply.IsEnabled = true;
        if (scene.IsVisible) apply.Focus();
    }

    private static DoubleAnimation Sweep(double start) {
        return new DoubleAnimation(start, 0, TimeSpan.FromMilliseconds(530)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
    }
}
} // namespace
