/*
 * Connects a WPF window's named controls to mod updates, launcher self-update, Microsoft and Prism
 * sign-in, server polling and game launch. Three DispatcherTimers poll in the background: the
 * account every second, the server every 8 seconds and releases every 20 seconds. All three start
 * on Loaded and stop on Closed, when the shared cancellation source is also cancelled. Check
 * decides whether a launcher update, a mod update or Play is offered, and Apply acts on that
 * choice. The flags checking, applying, launching and closed keep overlapping async handlers from
 * running together, while Set and DisplayStatus keep the primary button's label and enabled state
 * in step with sign-in, server compatibility and whether the game is running.
 */
using System;
using EltevelStudioOnboardingLauncher;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

/// <summary>
/// Handlers run on the window's dispatcher, and every await uses ConfigureAwait(true), so
/// continuations come back to the UI thread and the plain bool flags are read and written from one
/// thread.
/// </summary>
internal sealed class UpdateControls
{
    private readonly ModUpdates updates;
    private readonly LauncherUpdater launcherUpdater;
    private readonly LauncherUpdateScene launcherScene;
    private readonly Window window;
    /// <summary>
    /// Cancelled when the window closes. Its token goes to every release query, probe, sign-in and
    /// launch, so pending work stops with the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private readonly Button action;
    private readonly FrameworkElement gameLaunchProgressPanel;
    private readonly ProgressBar gameLaunchProgress;
    private readonly TextBlock gameLaunchPercent;
    private readonly TextBlock detail;
    private readonly TextBlock gameStatus;
    private readonly TextBlock cardLabel;
    private readonly Ellipse statusDot;
    private readonly ServerTarget target;
    private readonly MinecraftLaunch minecraft;
    private readonly DispatcherTimer pingTimer;
    private readonly DispatcherTimer accountTimer;
    private readonly FrameworkElement accountScene;
    private readonly FrameworkElement serverBrowser;
    private readonly TextBlock accountFooter;
    private readonly MicrosoftLoginView microsoftLogin;
    /// <summary>
    /// Null means no account is signed in. ReadAccount compares it with minecraft.AccountName to
    /// detect changes, and the Play button stays disabled while it is null.
    /// </summary>
    private string accountName;
    /// <summary>
    /// Message from the last failed Play. Check shows it instead of the "applied" text until the
    /// next Play clears it.
    /// </summary>
    private string launchError;
    /// <summary>
    /// Once non-null, the launcher update scene owns the window. Check, Ping and both sign-in
    /// buttons do nothing, and ReadAccount stops touching the server browser.
    /// </summary>
    private LauncherManifest launcherPending;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// After a successful Check, at most one of pending and playRelease is non-null. Pending means
    /// mods must be applied first, and playRelease means the installed mods match the published
    /// release.
    /// </summary>
    private ModRelease pending;
    private ServerStatus status;
    private ModRelease playRelease;
    private bool checking;
    private bool pinging;
    private bool applying;
    private bool launching;
    private bool gameRunning;
    private bool closed;

    internal UpdateControls(Window window, Uri releaseUrl, ServerTarget target)
    {
        this.window = window;
        this.target = target;
        accountScene = (FrameworkElement)window.FindName("AccountScene");
        serverBrowser = (FrameworkElement)window.FindName("ServerBrowser");
        accountFooter = (TextBlock)window.FindName("AccountFooter");
        // One profile folder is shared by MinecraftLaunch and ModUpdates, so installed mods and
        // game data live in the same place.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JNLauncher", "profiles", "test");
        minecraft = new MinecraftLaunch(folder);
        // The login view gets SaveAccount to store a completed login and ReadAccount to refresh
        // this class's account state afterwards.
        microsoftLogin = new MicrosoftLoginView(
            window,
            accountScene,
            minecraft.SaveAccount,
            ReadAccount);
        var sceneButton = (Button)window.FindName("MicrosoftSignIn");
        sceneButton.Click += async (_, __) =>
        {
            if (!closed && launcherPending == null)
                await microsoftLogin.Open().ConfigureAwait(true);
        };
        var signIn = (Button)window.FindName("PrismSignIn");
        var signInStatus = (TextBlock)window.FindName("PrismSignInStatus");
        signIn.Click += async (_, __) =>
        {
            if (closed || launcherPending != null) return;
            signIn.IsEnabled = false;
            signInStatus.Visibility = Visibility.Visible;
            signInStatus.Text = "Microsoft 계정 선택 화면을 준비하고 있어요.";
            try
            {
                var progress = new Progress<string>(message =>
                {
                    if (!closed) signInStatus.Text = message;
                });
                // The Prism sign-in runs on a worker thread. The Progress was created on the UI
                // thread, so its messages are posted back there and can set the TextBlock.
                var openedBrowser = await Task.Run(() =>
                    minecraft.OpenPrismSignIn(progress, lifetime.Token)
                ).ConfigureAwait(true);
                if (closed) return;
                signInStatus.Text = openedBrowser
                    ? "브라우저에서 Microsoft 계정을 선택하세요. 연결되면 JN의 서버 목록이 열려요."
                    : "Prism에서 Microsoft 계정 추가 또는 Microsoft 계정으로 로그인을 선택하세요.";
                // Read the account right away rather than waiting up to a second for the account
                // timer.
                ReadAccount();
            }
            catch (Exception)
            {
                if (!closed)
                    signInStatus.Text = "Prism 로그인 창을 열지 못했어요. 잠시 후 다시 시도해 주세요.";
            }
            finally
            {
                if (!closed) signIn.IsEnabled = true;
            }
        };
        launcherUpdater = new LauncherUpdater(releaseUrl);
        launcherScene = new LauncherUpdateScene(window);
        launcherScene.ApplyButton.Click += async (_, __) => await ApplyLauncher().ConfigureAwait(true);
        action = (Button)window.FindName("PrimaryAction");
        gameLaunchProgressPanel = (FrameworkElement)window.FindName("GameLaunchProgressPanel");
        gameLaunchProgress = (ProgressBar)window.FindName("GameLaunchProgress");
        gameLaunchPercent = (TextBlock)window.FindName("GameLaunchPercent");
        detail = (TextBlock)window.FindName("ServerDetail");
        gameStatus = (TextBlock)window.FindName("GameStatus");
        statusDot = (Ellipse)window.FindName("GameStatusDot");
        cardLabel = (TextBlock)window.FindName("CardState");
        updates = new ModUpdates(releaseUrl, folder);
        // Set the account scene and footer before the timers start, so the first frame already
        // matches the stored account.
        ReadAccount();
        accountTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        accountTimer.Tick += delegate { ReadAccount(); };
        pingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        pingTimer.Tick += async (_, __) => await Ping().ConfigureAwait(true);
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timer.Tick += async (_, __) => await Check().ConfigureAwait(true);
        window.Loaded += async (_, __) =>
        {
            accountTimer.Start();
            pingTimer.Start();
            timer.Start();
            // Ping and Check run at once; each one returns early if its own flag shows it is
            // already running.
            await Task.WhenAll(Ping(), Check()).ConfigureAwait(true);
        };
        window.Activated += async (_, __) =>
        {
            // timer.IsEnabled is false before Loaded and after Closed, so activation only triggers
            // a check while polling is live.
            if (timer.IsEnabled)
                await Check().ConfigureAwait(true);
        };
        action.Click += async (_, __) => await Apply().ConfigureAwait(true);
        window.Closed += delegate
        {
            // Set first so async continuations still in flight see closed and leave the controls
            // alone.
            closed = true;
            microsoftLogin.Close(false);
            timer.Stop();
            pingTimer.Stop();
            accountTimer.Stop();
            lifetime.Cancel();
            updates.Dispose();
            launcherUpdater.Dispose();
        };
    }

    private async Task Check()
    {
        // Skips if another check or an apply is running, or a launcher update is already waiting.
        if (checking || applying || closed || launcherPending != null) return;
        checking = true;
        action.IsEnabled = false;
        try
        {
            var launcher = await launcherUpdater.Latest(lifetime.Token).ConfigureAwait(true);
            if (closed) return;
            launcherPending = launcher;
            if (launcherPending != null)
            {
                // A launcher update takes over the window, so the login view is closed. The
                // argument passes whether no account is signed in.
                microsoftLogin.Close(accountName == null);
                launcherScene.Show(launcherPending.Version);
                return;
            }

            var release = await updates.Latest(lifetime.Token).ConfigureAwait(true);
            if (closed) return;
            var installed = updates.InstalledRevision();
            // With installed revision 5, release 4 throws and the catch offers a retry. Release 6
            // becomes pending with the 업데이트 button, and release 5 becomes playRelease with the 플레이
            // button.
            if (release.Revision < installed)
                throw new InvalidDataException("발행 주소에 더 오래된 버전이 있어요.");
            pending = release.Revision > installed ? release : null;
            playRelease = pending == null ? release : null;
            if (pending != null)
                Set("버전 " + release.Revision + " · 모드 " + release.Mods.Count + "개", "업데이트", true);
            else
                Set(launchError ?? "모드 버전 " + installed + " 적용 완료", "플레이", true);
        }
        catch (Exception failure)
        {
            if (closed) return;
            pending = null;
            playRelease = null;
            // Both release fields are cleared, so pressing the button falls through Apply to
            // another Check.
            Set("잠시 후 다시 확인해요. " + failure.GetBaseException().Message, "다시 확인", true);
        }
        finally { checking = false; }
    }

    private async Task Apply()
    {
        // Any running check, apply or launch makes the button a no-op.
        if (closed || checking || applying || launching) return;
        if (pending == null)
        {
            if (playRelease != null)
            {
                // If the game is already running, only the status and button state are refreshed.
                if (minecraft.GameIsRunning)
                {
                    DisplayStatus(status);
                    return;
                }
                await Play().ConfigureAwait(true);
                return;
            }
            await Check().ConfigureAwait(true);
            return;
        }

        // Apply uses this copy of the pending release so the right revision becomes playRelease
        // after the await.
        var release = pending;
        applying = true;
        Set("모드 폴더를 준비하고 있어요.", "적용 중", false);
        try
        {
            // Messages are shown only while this apply is active, so a late report cannot
            // overwrite later text.
            var progress = new Progress<string>(message => { if (applying && !closed) detail.Text = message; });
            await updates.Apply(release, progress, lifetime.Token).ConfigureAwait(true);
            pending = null;
            playRelease = release;
            if (!closed) Set("모드 버전 " + release.Revision + " 적용 완료", "플레이", true);
        }
        catch (Exception failure)
        {
            if (closed) return;
            Set(failure.GetBaseException().Message, "업데이트", true);
        }
        finally { applying = false; }
    }

    private async Task ApplyLauncher()
    {
        if (closed || applying || launcherPending == null) return;
        applying = true;
        launcherScene.Downloading();
        try
        {
            // Queries again just before staging so the newest launcher is used. A null result
            // keeps the version found earlier.
            var latest = await launcherUpdater.Latest(lifetime.Token).ConfigureAwait(true);
            if (closed) return;
            if (latest != null)
            {
                launcherPending = latest;
                launcherScene.SetTarget(latest.Version);
            }
            await launcherUpdater.Stage(launcherPending, lifetime.Token).ConfigureAwait(true);
            // Closing the window after staging runs the Closed handler, which cancels work and
            // disposes both updaters.
            if (!closed) window.Close();
        }
        catch (Exception failure)
        {
            if (closed) return;
            launcherScene.Failed(failure.GetBaseException().Message);
        }
        finally { applying = false; }
    }

    private void ReadAccount()
    {
        if (closed) return;
        var signedIn = minecraft.AccountName;
        // While the login view is open and no account exists yet, the account scene is left as the
        // view set it.
        if (signedIn == null && microsoftLogin.IsOpen) return;
        // Returns early when the name is unchanged and the scene is already visible exactly when
        // no one is signed in.
        if (string.Equals(accountName, signedIn, StringComparison.Ordinal)
            && (accountScene.Visibility == Visibility.Visible) == (signedIn == null))
            return;
        if (signedIn != null) microsoftLogin.Close(false);
        accountName = signedIn;
        accountScene.Visibility = signedIn == null ? Visibility.Visible : Visibility.Collapsed;
        if (launcherPending == null) serverBrowser.IsEnabled = signedIn != null;
        accountFooter.Text = signedIn == null ? "Microsoft 계정 · 연결 전" : "Microsoft 계정 · " + signedIn;
        DisplayStatus(status);
    }

    /// <summary>
    /// Gives the WinForms folder dialog the WPF window's native handle, so the window owns the
    /// dialog.
    /// </summary>
    private sealed class FolderDialogOwner : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; private set; }
        internal FolderDialogOwner(Window owner)
        {
            Handle = new WindowInteropHelper(owner).Handle;
        }
    }

    private string SelectInstallFolder()
    {
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            dialog.Description = "Minecraft와 Fabric을 설치할 폴더를 선택하세요. 선택한 위치에 CALSAVO Launcher 폴더를 만들어요.";
            dialog.ShowNewFolderButton = true;
            dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Cancelling the dialog returns null, and Play then stops without launching.
            if (dialog.ShowDialog(new FolderDialogOwner(window)) != System.Windows.Forms.DialogResult.OK) return null;
            var selected = Path.GetFullPath(dialog.SelectedPath);
            // Choosing C:\Games gives C:\Games\CALSAVO Launcher, while choosing C:\Games\CALSAVO
            // Launcher\ keeps that path without adding a second level.
            return string.Equals(Path.GetFileName(selected.TrimEnd('\\', '/')), "CALSAVO Launcher",
                    StringComparison.OrdinalIgnoreCase)
                ? selected
                : Path.Combine(selected, "CALSAVO Launcher");
        }
    }

    private async Task Ping()
    {
        if (pinging || closed || launcherPending != null) return;
        pinging = true;
        try
        {
            var reply = await target.Probe(lifetime.Token).ConfigureAwait(true);
            if (!closed) DisplayStatus(reply);
        }
        catch (OperationCanceledException) { }
        finally { pinging = false; }
    }

    /// <summary>
    /// Null means the server did not answer. The reply is stored in status, which IsCompatible
    /// reads.
    /// </summary>
    private void DisplayStatus(ServerStatus reply)
    {
        status = reply;
        var state = reply == null ? "오프라인" : "온라인";
        cardLabel.Text = state;
        gameStatus.Text = state;
        statusDot.Fill = reply == null ? Brushes.SlateGray : Brushes.MediumAquamarine;
        // For example, 3 of 20 players gives "온라인 · 3/20명". Negative counts are left out.
        if (reply != null && reply.Players != null && reply.Players.Online >= 0 && reply.Players.Max >= 0)
            gameStatus.Text += " · " + reply.Players.Online + "/" + reply.Players.Max + "명";
        if (reply != null && !IsCompatible()) gameStatus.Text += " · 버전 확인 필요";
        gameRunning = minecraft.GameIsRunning;
        // The button is only touched when it shows 플레이 or 게임 실행 중, so labels like 업데이트 or 다시 확인
        // stay as they are.
        if (!applying && playRelease != null
            && (Equals(action.Content, "플레이") || Equals(action.Content, "게임 실행 중")))
        {
            action.Content = gameRunning ? "게임 실행 중" : "플레이";
            action.IsEnabled = !gameRunning && accountName != null && !launching && !checking && IsCompatible();
        }
    }

    private bool IsCompatible()
    {
        // The server counts as compatible only when its reported protocol equals
        // ServerTarget.Protocol.
        return status != null && status.Version != null && status.Version.Protocol == ServerTarget.Protocol;
    }

    private async Task Play()
    {
        Progress<string> progress = null;
        Progress<PrismLaunchProgress.Update> downloads = null;
        string folder = null;
        launchError = null;
        launching = true;
        action.IsEnabled = false;
        try
        {
            // Check runs first, so a newer mod or launcher release found now replaces playRelease
            // or sets launcherPending and stops the launch.
            await Check().ConfigureAwait(true);
            if (closed || launcherPending != null || playRelease == null || accountName == null) return;
            // Setting applying blocks Check, Apply and ApplyLauncher during the launch and turns
            // on the progress callbacks below.
            applying = true;
            folder = minecraft.InstallFolder;
            // If there is no saved install folder, or it no longer exists, the user is asked to
            // choose one.
            if (folder == null || !Directory.Exists(folder))
                folder = SelectInstallFolder();
            if (folder == null || closed) return;
            Set("서버 연결을 확인하고 있어요.", "준비 중", false);
            gameLaunchProgress.IsIndeterminate = true;
            gameLaunchPercent.Text = "";
            gameLaunchProgressPanel.Visibility = Visibility.Visible;
            ServerStatus reply = await target.Probe(lifetime.Token).ConfigureAwait(true);
            DisplayStatus(reply);
            // A missing or mismatched server is turned into an exception, so the catch shows the
            // message with the 플레이 button.
            if (!IsCompatible())
                throw new IOException("테스트 서버에 접속할 수 없어요.");
            progress = new Progress<string>(message => { if (!closed && applying) detail.Text = message; });
            downloads = new Progress<PrismLaunchProgress.Update>(stage =>
            {
                if (closed || !applying) return;
                detail.Text = stage.Message;
                // A null percent switches the bar to indeterminate. For example, 40 gives bar
                // value 40 and the text "40%".
                gameLaunchProgress.IsIndeterminate = stage.Percent == null;
                gameLaunchProgress.Value = stage.Percent ?? 0;
                gameLaunchPercent.Text = stage.Percent == null ? "" : stage.Percent + "%";
            });
            // Captures the release on the UI thread before the worker thread starts.
            var launch = playRelease;
            await Task.Run(() => minecraft.Start(target, launch,
                updates.InstalledMods(launch.Revision), folder, progress, downloads,
                lifetime.Token)).ConfigureAwait(true);
            if (!closed) Set("Minecraft를 실행했어요.", "플레이", true);
        }
        catch (Exception failure)
        {
            if (closed) return;
            launchError = failure.Message;
            Set(launchError, "플레이", true);
        }
        finally
        {
            launching = false;
            applying = false;
            gameLaunchProgressPanel.Visibility = Visibility.Collapsed;
            // Once a launcher update is pending, the update scene owns the window, so the game
            // controls are not restored.
            if (!closed && launcherPending == null)
            {
                DisplayStatus(status);
                // If the label is still something other than the play labels, for example 준비 중,
                // the button is re-enabled so the user is not stuck.
                if (!Equals(action.Content, "플레이") && !Equals(action.Content, "게임 실행 중"))
                    action.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Enabling a 플레이 button also needs the game to be stopped, an account to be signed in and the
    /// server to be compatible. A running launch disables every label.
    /// </summary>
    private void Set(string description, string button, bool enabled)
    {
        detail.Text = description;
        // While the game is running, a request for 플레이 is shown as 게임 실행 중, and that label stays
        // disabled.
        action.Content = button == "플레이" && gameRunning ? "게임 실행 중" : button;
        action.IsEnabled = enabled && !launching && (button != "플레이"
            || (!gameRunning && accountName != null && IsCompatible()));
    }
}
