/*
 * Shows a sign-in scene in a WPF window. The scene either embeds a WebView2 browser limited to a
 * few HTTPS login hosts, or waits on a flow run in an outside browser, and then hands the
 * resulting account dictionary to the caller's callbacks. Open builds a fresh WebView2 on a
 * shared, lazily created environment, then watches navigations until one reaches the redirect
 * address, whose URI goes to CompleteSignIn. The view and verification fields are the shared
 * state: each asynchronous continuation compares against them, so an attempt that was closed or
 * replaced does nothing. Close and ShowMessage both tear down the browser through ClearView.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

internal sealed class MicrosoftLoginView {
    /// <summary>
    /// Process-wide flag: the loader folder is set only on the first successful environment setup,
    /// and later setups keep that folder.
    /// </summary>
    private static bool loaderConfigured;
    private readonly FrameworkElement accountScene;
    private readonly FrameworkElement scene;
    private readonly Decorator host;
    private readonly TextBlock placeholder;
    private readonly TextBlock status;
    private readonly Button back;
    private readonly Action<Dictionary<string, object>> saveAccount;
    private readonly Action accountConnected;
    /// <summary>
    /// Cached environment task shared by every Open; it is recreated only after a fault or
    /// cancellation, so a working environment is reused across sign-ins.
    /// </summary>
    private Task<CoreWebView2Environment> environment;
    /// <summary>
    /// The WebView2 now attached; Open's continuations capture their own instance as current and
    /// stop once this field differs, which is how Close or a later Open invalidates earlier work.
    /// </summary>
    private WebView2 view;
    /// <summary>
    /// Token source of the running CompleteSignIn; Close cancels it so a late result is neither
    /// saved nor shown.
    /// </summary>
    private CancellationTokenSource verification;

    internal MicrosoftLoginView(Window window, FrameworkElement accountScene,
                                Action<Dictionary<string, object>> saveAccount,
                                Action accountConnected) {
        this.saveAccount = saveAccount;
        this.accountConnected = accountConnected;
        this.accountScene = accountScene;
        // Casts throw if a named element is missing or of another type.
        scene = (FrameworkElement)window.FindName("MicrosoftLoginScene");
        host = (Decorator)window.FindName("MicrosoftLoginHost");
        placeholder = (TextBlock)window.FindName("MicrosoftLoginPlaceholder");
        status = (TextBlock)window.FindName("MicrosoftLoginStatus");
        back = (Button)window.FindName("CloseMicrosoftLogin");
        back.Click += (sender, args) => Close(true);
    }

    internal bool IsOpen { get { return scene.Visibility == Visibility.Visible; } }

    internal async Task Open() {
        // Guard so a second call while visible does not build a second browser.
        if (IsOpen) return;
        accountScene.Visibility = Visibility.Collapsed;
        scene.Visibility = Visibility.Visible;
        placeholder.Text = "로그인 화면을 불러오는 중이에요…";
        status.Text = "Microsoft가 제공하는 화면에서 개인 Microsoft 계정으로 로그인하세요.";
        WebView2 current = null;
        try {
            back.Focus();
            current = new WebView2();
            view = current;
            // The host stays hidden until a navigation succeeds, so a blank page is not shown.
            host.Visibility = Visibility.Hidden;
            host.Child = current;
            if (environment == null || environment.IsFaulted || environment.IsCanceled)
                environment = CreateEnvironment();
            CoreWebView2Environment created = await environment;
            // Close or another Open may have replaced view during the await; returning here avoids
            // configuring a disposed browser.
            if (view != current) return;
            CoreWebView2ControllerOptions options = created.CreateCoreWebView2ControllerOptions();
            // Private mode keeps cookies from earlier sign-ins out of this session.
            options.IsInPrivateModeEnabled = true;
            await current.EnsureCoreWebView2Async(created, options);
            if (view != current) return;
            MinecraftSignIn signIn = new MinecraftSignIn();
            CoreWebView2 core = current.CoreWebView2;
            TraceNavigation(core);
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Pop-ups and downloads are refused, keeping everything inside this one page.
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.DownloadStarting += (_, args) => args.Cancel = true;
            core.NavigationStarting += (_, args) => {
                Uri uri;
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out uri) ||
                    !IsMicrosoftLogin(uri)) {
                    args.Cancel = true;
                    return;
                }
                string destination = uri.GetLeftPart(UriPartial.Path);
                if (destination != MinecraftSignIn.Redirect) return;
                // The redirect page is never loaded; the full URI, query included, goes to Verify,
                // posted to the dispatcher so this handler returns at once.
                args.Cancel = true;
                scene.Dispatcher.BeginInvoke((Action)(async () => {
                    // Checked again because the view may have been replaced between posting and
                    // running.
                    if (view != current) return;
                    await CompleteSignIn((send, token) => signIn.Verify(uri, send, token));
                }));
            };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> navigationCompleted = null;
            // OperationCanceled is not treated as a failure, because the blocking and redirect
            // cancellations above end with that status.
            navigationCompleted = (_, args) => {
                if (view != current) return;
                if (args.IsSuccess) host.Visibility = Visibility.Visible;
                else if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    scene.Dispatcher.BeginInvoke((Action)(() => {
                        if (view == current) ShowMessage("Microsoft 로그인 화면을 열지 못했어요. 뒤로 가서 다시 시도해 주세요.");
                    }));
            };
            core.NavigationCompleted += navigationCompleted;
            // Navigation starts last, after every handler is attached, so the first request is
            // already filtered.
            core.Navigate(signIn.AuthorizationUrl());
        } catch (WebView2RuntimeNotFoundException) {
            // Messages appear only if the same attempt is still open, so a stale failure cannot
            // overwrite a newer scene.
            if (IsOpen && view == current) ShowMessage("로그인 화면을 표시하려면 Microsoft Edge WebView2 런타임이 필요해요.");
        } catch (Exception failure) {
            // The innermost exception's HRESULT is appended as eight uppercase hex digits.
            if (IsOpen && view == current) ShowMessage("로그인 화면을 준비하지 못했어요. 뒤로 가서 다시 시도해 주세요. (" +
                                                       failure.GetBaseException().HResult.ToString("X8") + ")");
        }
    }

    internal void Close(bool showAccount) {
        if (!IsOpen) return;
        scene.Visibility = Visibility.Collapsed;
        // Cancelling first makes any pending CompleteSignIn drop its result.
        if (verification != null) {
            verification.Cancel();
            verification = null;
        }
        ClearView();
        // CompleteSignIn passes false because accountConnected decides what shows next.
        if (showAccount) accountScene.Visibility = Visibility.Visible;
    }

    internal async Task OpenBrowser() {
        if (IsOpen) return;
        accountScene.Visibility = Visibility.Collapsed;
        scene.Visibility = Visibility.Visible;
        status.Text = "브라우저의 Microsoft 페이지에서 계정을 연결하세요.";
        // No WebView2 is created here, so view stays null and ClearView has nothing to dispose.
        await CompleteSignIn(MinecraftSignIn.VerifyInBrowser);
    }

    private async Task CompleteSignIn(
        Func<Action<string>, CancellationToken, Task<Dictionary<string, object>>> connect) {
        // Each attempt gets its own source; the callback below updates progress text only until it
        // is cancelled.
        CancellationTokenSource attempt = new CancellationTokenSource();
        verification = attempt;
        ShowMessage("계정을 확인하고 있어요…");
        try {
            Dictionary<string, object> account = await connect(message => {
                if (!attempt.IsCancellationRequested) placeholder.Text = message;
            }, attempt.Token);
            // A Close during the await cancels the source; the account is then discarded.
            if (attempt.IsCancellationRequested) return;
            saveAccount(account);
            // Cleared before Close so Close does not cancel the attempt that just succeeded.
            verification = null;
            Close(false);
            accountConnected();
        } catch (SignInException failure) {
            // A SignInException's message is shown as is; other exceptions get generic text.
            if (!attempt.IsCancellationRequested) {
                status.Text = "계정 연결을 완료하지 못했어요.";
                ShowMessage(failure.Message);
            }
        } catch (Exception) {
            if (!attempt.IsCancellationRequested) {
                status.Text = "계정 연결을 완료하지 못했어요.";
                ShowMessage("계정 연결을 완료하지 못했어요. 뒤로 가서 다시 시도해 주세요.");
            }
        } finally {
            // Cleared only if no newer attempt has replaced the field.
            if (verification == attempt) verification = null;
            attempt.Dispose();
        }
    }

    private void ShowMessage(string message) {
        // Any message replaces the web page, since the browser is disposed first.
        ClearView();
        placeholder.Text = message;
        back.Focus();
    }

    private void ClearView() {
        WebView2 old = view;
        // Nulled before disposing, so handlers that still fire see a mismatch and return.
        view = null;
        host.Child = null;
        if (old != null) old.Dispose();
    }

    private static bool IsMicrosoftLogin(Uri uri) {
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0) return false;
        return uri.Host == "login.microsoftonline.com" ||
               uri.Host == "login.live.com" ||
               uri.Host == "account.live.com";
    }

    private static void TraceNavigation(CoreWebView2 core) {
        // Tracing runs only when this variable names a file; it records hosts, statuses and
        // methods but not full URLs.
        string tracePath = Environment.GetEnvironmentVariable("JN_LOGIN_TRACE_FILE");
        if (string.IsNullOrEmpty(tracePath)) return;
        Action<string> trace = detail => {
            try {
                // Write errors are swallowed so tracing never interrupts sign-in.
                File.AppendAllText(tracePath, DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + detail +
                                              Environment.NewLine);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        };
        core.NavigationStarting += (_, args) => {
            Uri uri;
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out uri))
                trace("navigation " + uri.Host + " allowed=" + IsMicrosoftLogin(uri));
        };
        core.NavigationCompleted += (_, args) => trace("navigation result " + args.WebErrorStatus);
        core.NewWindowRequested += (_, args) => {
            Uri uri;
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out uri)) trace("popup request " + uri.Host);
        };
        core.WebResourceResponseReceived += (_, args) => {
            Uri uri;
            if (Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out uri) && IsMicrosoftLogin(uri) &&
                args.Request.Method == "POST") trace("Microsoft POST " + args.Response.StatusCode);
        };
    }

    private static Task<CoreWebView2Environment> CreateEnvironment() {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "JNLauncher", "microsoft-login");
        using (Stream loader = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebView2Loader.dll")) {
            // The loader folder is named by the resource's hash, so a changed embedded loader
            // lands in a new folder.
            string hash = ReleaseStore.Hash(loader);
            string sdk = Path.Combine(root, "sdk", hash);
            Directory.CreateDirectory(sdk);
            string bundled = Path.Combine(sdk, "WebView2Loader.dll");
            // An existing file whose hash differs throws; the exception surfaces from Open's
            // CreateEnvironment call and reaches its general catch.
            if (File.Exists(bundled)) {
                using (FileStream existing = File.OpenRead(bundled))
                    if (ReleaseStore.Hash(existing) != hash)
                        throw new InvalidDataException("WebView2 SDK 파일을 확인할 수 없어요.");
            } else {
                // Rewound because hashing read the stream to its end.
                loader.Position = 0;
                ReleaseStore.AtomicWrite(bundled, output => loader.CopyTo(output));
            }
            if (!loaderConfigured) {
                CoreWebView2Environment.SetLoaderDllFolderPath(sdk);
                loaderConfigured = true;
            }
        }
        string browserData = Path.Combine(root, "native-browser");
        var options = new CoreWebView2EnvironmentOptions { Language = "ko-KR" };
        // A null browser folder selects the installed runtime; browserData is the user data folder
        // shared by every sign-in.
        return CoreWebView2Environment.CreateAsync(null, browserData, options);
    }

    /// <summary>
    /// Fits the AppDomain.AssemblyResolve signature; returning null for other names lets resolution
    /// continue elsewhere.
    /// </summary>
    internal static Assembly ResolveSdkAssembly(object sender, ResolveEventArgs args) {
        string name = new AssemblyName(args.Name).Name;
        if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.Wpf") return null;
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".dll"))
        using (MemoryStream copy = new MemoryStream()) {
            input.CopyTo(copy);
            // The SDK assemblies are loaded from embedded bytes, not from files on disk.
            return Assembly.Load(copy.ToArray());
        }
    }
}
