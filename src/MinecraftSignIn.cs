/*
 * Signs a player in to Minecraft through Microsoft's OAuth authorization-code flow, using a PKCE
 * challenge and a state value, then trades the result through Xbox Live and Minecraft services.
 * VerifyInBrowser binds a loopback port and opens the AuthorizationUrl in the default browser, and
 * WaitForBrowser takes the first request carrying the matching state. Verify then checks that
 * redirect and walks the token chain one request at a time through Send. The verifier and state
 * are fixed per instance, so the URL and the Verify call must come from the same object. The
 * result is one account entry with profile, entitlement and both token sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

internal sealed class MinecraftSignIn
{
    internal const string ClientId = "00000000-0000-0000-0000-000000000000";
    internal const string Redirect = "https://login.microsoftonline.com/common/oauth2/nativeclient";
    private const string OAuth = "https://login.microsoftonline.com/consumers/oauth2/v2.0/";
    private const string Scope = "XboxLive.SignIn XboxLive.offline_access";
    private const string Minecraft = "https://api.minecraftservices.com";
    private const string BrowserReturnPage = "<!doctype html>\n<html lang='ko'><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>\n<title>CALSAVO 런처 · 계정 연결</title>\n<style>\nbody{margin:0;min-height:100vh;display:grid;place-items:center;background:#171b1e;color:#edf7f5;font:16px system-ui}\nmain{box-sizing:border-box;width:min(440px,calc(100% - 32px));padding:32px;border:1px solid #395850;border-radius:12px;background:#1a2525}\nstrong{color:#83d7c1;font-size:14px}h1{font-size:23px;margin:10px 0}p{margin:0;line-height:1.6;color:#b9ccc8}\n</style>\n<main><strong>CALSAVO 런처</strong><h1>Microsoft 응답을 받았어요</h1><p>이 탭을 닫고 CALSAVO 런처에서 Minecraft 계정 연결 결과를 확인하세요.</p></main>\n</html>";
    /// <summary>
    /// Sent in the authorize URL and in the token request, and compared against the browser's
    /// reply; OAuth requires the two redirect values to be identical for the code exchange.
    /// </summary>
    private readonly string replyAddress;
    /// <summary>
    /// The PKCE verifier and the state are each 43 URL-safe characters made from 32 random bytes,
    /// created once per instance.
    /// </summary>
    private readonly string verifier = RandomValue();
    private readonly string state = RandomValue();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    internal MinecraftSignIn() : this(Redirect) { }
    private MinecraftSignIn(string replyAddress) { this.replyAddress = replyAddress; }

    internal string AuthorizationUrl()
    {
        string challenge;
        // The S256 challenge is the base64url of the SHA-256 of the verifier's ASCII bytes, so 32
        // hash bytes give 43 characters. The token request later sends the raw verifier, which the
        // server hashes the same way.
        using (SHA256 sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        // state and challenge need no escaping because Base64Url emits only letters, digits, '-'
        // and '_'. The redirect and scope are escaped because they contain ':', '/' or spaces.
        return OAuth + "authorize?client_id=" + ClientId + "&response_type=code&response_mode=query&redirect_uri=" + Uri.EscapeDataString(replyAddress) + "&scope=" + Uri.EscapeDataString(Scope) + "&state=" + state + "&code_challenge=" + challenge + "&code_challenge_method=S256&prompt=select_account&ui_locales=ko-KR";
    }

    internal async Task<Dictionary<string, object>> Verify(Uri redirect, Action<string> progress, CancellationToken token)
    {
        NameValueCollection query = HttpUtility.ParseQueryString(redirect.Query);
        if (redirect.GetLeftPart(UriPartial.Path) != replyAddress || query["state"] != state)
            throw new SignInException("Microsoft 로그인 응답이 현재 요청과 일치하지 않아요. 다시 시도해 주세요.");
        string code = query["code"];
        // OAuth replies carry an error parameter instead of code when the user cancels or refuses
        // consent.
        if (String.IsNullOrEmpty(code)) throw new SignInException("Microsoft 계정 연결이 취소됐거나 승인되지 않았어요.");

        HttpClientHandler handler = new HttpClientHandler();
        handler.AllowAutoRedirect = false;
        handler.UseCookies = false;
        using (HttpClient http = new HttpClient(handler))
        {
            http.Timeout = TimeSpan.FromSeconds(25);
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            progress("Microsoft 계정을 확인하고 있어요.");
            // Each issue time is taken before its request, so a stored expiry of issuedAt +
            // expires_in (for example T + 3600) errs early rather than late.
            long microsoftIssuedAt = Now();
            Dictionary<string, object> microsoft = await Send(http, OAuth + "token", new FormUrlEncodedContent(new Dictionary<string, string> {
                { "client_id", ClientId }, { "scope", Scope }, { "grant_type", "authorization_code" }, { "redirect_uri", replyAddress }, { "code", code }, { "code_verifier", verifier }
            }), "Microsoft 계정 확인", token);
            // Required throws InvalidDataException, not SignInException, when a field is missing
            // or empty.
            string microsoftToken = Required(microsoft, "access_token"), refreshToken = Required(microsoft, "refresh_token");
            progress("Xbox 계정을 확인하고 있어요.");
            // The Microsoft access token goes to Xbox user authentication as an RPS ticket
            // prefixed with d=.
            Dictionary<string, object> xbox = await Send(http, "https://user.auth.xboxlive.com/user/authenticate", Json(new {
                Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + microsoftToken }, RelyingParty = "http://auth.xboxlive.com", TokenType = "JWT"
            }), "Xbox 계정 확인", token, xboxRequest: true);
            string xboxToken = Required(xbox, "Token");
            // XSTS authorizes the Xbox user token for the Minecraft services relying party. Its
            // DisplayClaims.xui[0].uhs is the user hash used on the next lines.
            Dictionary<string, object> xsts = await Send(http, "https://xsts.auth.xboxlive.com/xsts/authorize", Json(new {
                Properties = new { SandboxId = "RETAIL", UserTokens = new[] { xboxToken } }, RelyingParty = "rp://api.minecraftservices.com/", TokenType = "JWT"
            }), "Xbox의 Minecraft 권한 확인", token, xboxRequest: true);
            string minecraftXboxToken = Required(xsts, "Token");
            // First() throws if xui is empty, and Object and Items throw on a missing key or on a
            // value of another shape.
            string userHash = Required(Items(Object(xsts, "DisplayClaims"), "xui").First(), "uhs");
            progress("Minecraft에 CALSAVO 런처의 API 권한을 확인하고 있어요.");
            long minecraftIssuedAt = Now();
            // The identity token joins the user hash and the XSTS token as XBL3.0 x=<uhs>;<token>.
            // Only this call maps a 403 to the app-registration message.
            Dictionary<string, object> minecraft = await Send(http, Minecraft + "/authentication/login_with_xbox", Json(new { identityToken = "XBL3.0 x=" + userHash + ";" + minecraftXboxToken }), "Minecraft 인증", token, appRegistration: true);
            string accessToken = Required(minecraft, "access_token");
            progress("Minecraft Java 이용 권한과 프로필을 확인하고 있어요.");
            Dictionary<string, object> entitlements = await Send(http, Minecraft + "/entitlements/license?requestId=" + Guid.NewGuid(), null, "Minecraft Java 이용 권한 확인", token, accessToken);
            // Entries without a string name become null and match neither product name.
            string[] names = Items(entitlements, "items").Select(item => Optional(item, "name")).ToArray();
            // Either entitlement allows play, but ownsMinecraft is true only for
            // product_minecraft.
            bool owned = names.Contains("product_minecraft");
            if (!owned && !names.Contains("game_minecraft")) throw new SignInException("이 계정의 Minecraft Java Edition 이용 권한을 찾지 못했어요.");
            Dictionary<string, object> profile = await Send(http, Minecraft + "/minecraft/profile", null, "Minecraft 프로필 확인", token, accessToken);
            string id = Required(profile, "id"), name = Required(profile, "name");
            // \A and \z anchor the whole string, unlike $, which would accept a trailing newline.
            // A dashed UUID or a 17-character name fails the check.
            if (!Regex.IsMatch(id, @"\A[0-9a-fA-F]{32}\z") || !Regex.IsMatch(name, @"\A[A-Za-z0-9_]{1,16}\z")) throw new SignInException("Minecraft 프로필 응답을 확인할 수 없어요.");
            // The activity flag and profile name in this entry are what GameAccount.Read looks
            // for. Expiries are absolute Unix seconds, and Number rejects a non-positive
            // expires_in.
            return new Dictionary<string, object> {
                { "type", "MSA" }, { "active", true }, { "msa-client-id", ClientId }, { "profile", new { id = id, name = name } },
                { "entitlement", new { canPlayMinecraft = true, ownsMinecraft = owned } },
                { "msa", new { accessToken = microsoftToken, refreshToken = refreshToken, issuedAt = microsoftIssuedAt, expiresAt = microsoftIssuedAt + Number(microsoft, "expires_in") } },
                { "ygg", new { accessToken = accessToken, issuedAt = minecraftIssuedAt, expiresAt = minecraftIssuedAt + Number(minecraft, "expires_in") } }
            };
        }
    }

    internal static async Task<Dictionary<string, object>> VerifyInBrowser(Action<string> progress, CancellationToken token)
    {
        // Port 0 lets the OS choose a free port, which the next line reads back into the redirect
        // URI.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            MinecraftSignIn flow = new MinecraftSignIn("http://localhost:" + port + "/jn-signin");
            Uri redirect;
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The five-minute limit is linked to the caller's token, so either one ends the
                // wait.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                // AcceptTcpClientAsync takes no token, so stopping the listener is what unblocks
                // it on timeout or cancellation.
                using (timeout.Token.Register(listener.Stop))
                {
                    // UseShellExecute opens the URL with the default browser. The returned Process
                    // may be null and is disposed at once, since only the redirect matters.
                    using (Process browser = Process.Start(new ProcessStartInfo(flow.AuthorizationUrl()) { UseShellExecute = true })) { }
                    progress("브라우저의 Microsoft 창에서 로그인을 마쳐 주세요.");
                    // The filter catches failures only after the linked token fired. Caller
                    // cancellation is rethrown as OperationCanceledException; otherwise the
                    // five-minute timeout becomes a SignInException. Other errors pass through
                    // unchanged.
                    try { redirect = await flow.WaitForBrowser(listener, timeout.Token); }
                    catch (Exception) when (timeout.IsCancellationRequested) { token.ThrowIfCancellationRequested(); throw new SignInException("브라우저 로그인 대기 시간이 지났어요. 다시 시도해 주세요."); }
                }
            }
            // Stopping here means no further browser connections are accepted during the token
            // exchange. The finally block repeats the stop for the error paths.
            listener.Stop();
            return await flow.Verify(redirect, progress, token);
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Serves connections one at a time until a GET to /jn-signin carries this instance's state,
    /// then returns its absolute URI. Any other request, such as a favicon fetch, gets a 404 and
    /// the loop waits for the next connection.
    /// </summary>
    private async Task<Uri> WaitForBrowser(TcpListener listener, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Each connection gets five seconds. The deadline closes the client so a silent
                // connection cannot hold the loop.
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                using (deadline.Token.Register(client.Close))
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[8192];
                        int length = 0;
                        // Reads until the blank line that ends the headers, end of stream, or 8192
                        // bytes; only the request line is used.
                        while (length < buffer.Length)
                        {
                            int read = await stream.ReadAsync(buffer, length, buffer.Length - length, deadline.Token);
                            if (read == 0) break;
                            length += read;
                            if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n")) break;
                        }
                        // For example, "GET /jn-signin?code=a&state=b HTTP/1.1" splits into three
                        // parts. A target containing a raw space gives more parts and is refused.
                        string request = Encoding.ASCII.GetString(buffer, 0, length).Split('\n')[0].TrimEnd('\r');
                        string[] parts = request.Split(' ');
                        Uri target;
                        // Resolving the target against replyAddress and comparing its left part
                        // ensures the request hits exactly the redirect path, not just a prefix of
                        // it.
                        bool valid = parts.Length == 3 && parts[0] == "GET" && parts[1].StartsWith("/jn-signin?", StringComparison.Ordinal)
                            && Uri.TryCreate(new Uri(replyAddress), parts[1], out target)
                            && target.GetLeftPart(UriPartial.Path) == replyAddress
                            && HttpUtility.ParseQueryString(target.Query)["state"] == state;
                        string page = valid ? BrowserReturnPage : "Not found";
                        byte[] bytes = Encoding.UTF8.GetBytes(page);
                        byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + (valid ? "200 OK" : "404 Not Found") + "\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\nContent-Length: " + bytes.Length + "\r\n\r\n");
                        await stream.WriteAsync(header, 0, header.Length, deadline.Token);
                        await stream.WriteAsync(bytes, 0, bytes.Length, deadline.Token);
                        // The page is written before returning, so the browser shows the result
                        // before the listener stops.
                        if (valid) return new Uri(new Uri(replyAddress), parts[1]);
                    }
                    catch (IOException) { token.ThrowIfCancellationRequested(); }
                    catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); }
                    catch (ObjectDisposedException) { token.ThrowIfCancellationRequested(); }
                }
            }
        }
    }

    /// <summary>
    /// Sends GET when content is null, otherwise POST, and returns the parsed JSON object. Every
    /// non-success status becomes a SignInException, with specific messages for a 403 on the login
    /// call and a 404 on the profile.
    /// </summary>
    private async Task<Dictionary<string, object>> Send(HttpClient http, string url, HttpContent content, string operation, CancellationToken token, string bearer = null, bool xboxRequest = false, bool appRegistration = false)
    {
        using (HttpRequestMessage request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, url))
        {
            request.Content = content;
            if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (xboxRequest) request.Headers.Add("x-xbl-contract-version", "1");
            // Only Minecraft service requests get a User-Agent, built from the first three parts
            // of the assembly version, for example JNLauncher/1.2.3.
            if (request.RequestUri.Host == "api.minecraftservices.com") request.Headers.UserAgent.ParseAdd("JNLauncher/" + typeof(MinecraftSignIn).Assembly.GetName().Version.ToString(3));
            using (HttpResponseMessage response = await http.SendAsync(request, token))
            {
                // The body is read before the status check so the 403 handler can inspect it.
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    if (appRegistration && response.StatusCode == HttpStatusCode.Forbidden) throw MinecraftAccessDenied(body);
                    if (url.EndsWith("/minecraft/profile", StringComparison.Ordinal) && response.StatusCode == HttpStatusCode.NotFound)
                        throw new SignInException("이 계정에 Minecraft Java 프로필이 없어요. 공식 런처에서 프로필을 먼저 설정해 주세요.");
                    throw new SignInException(operation + " 단계에서 오류가 발생했어요. (HTTP " + (int)response.StatusCode + ")");
                }
                return json.Deserialize<Dictionary<string, object>>(body);
            }
        }
    }

    private static SignInException MinecraftAccessDenied(string responseBody)
    {
        // Matches phrasings such as "Invalid app registration", "invalid_app_registration" or
        // "INVALID-APPLICATION-REGISTRATION".
        bool invalidRegistration = Regex.IsMatch(responseBody, @"\binvalid[\s_-]+app(?:lication)?[\s_-]+registration\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return new SignInException(invalidRegistration
            ? "Microsoft와 Xbox 인증은 완료됐어요. Minecraft가 CALSAVO 런처의 앱 등록을 거부했어요. Mojang의 API 승인 여부를 확인해 주세요. (HTTP 403)"
            : "Microsoft와 Xbox 인증은 완료됐어요. Minecraft가 계정 연결을 거부했어요. (HTTP 403)\n\n응답만으로 정확한 거부 사유를 확인할 수 없어요.");
    }

    private StringContent Json(object value) { return new StringContent(json.Serialize(value), Encoding.UTF8, "application/json"); }
    /// <summary>
    /// Returns whole Unix seconds, truncated toward zero.
    /// </summary>
    private static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
    /// <summary>
    /// URL-safe base64 without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
    /// removed.
    /// </summary>
    private static string Base64Url(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    private static string RandomValue() { byte[] bytes = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return Base64Url(bytes); }
    private static string Optional(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) ? value as string : null; }
    /// <summary>
    /// Treats a missing key, a non-string value and an empty string alike.
    /// </summary>
    private static string Required(Dictionary<string, object> values, string key) { string value = Optional(values, key); if (String.IsNullOrEmpty(value)) throw new InvalidDataException(); return value; }
    /// <summary>
    /// Convert.ToInt64 accepts whichever numeric type the serializer produced; a missing key throws
    /// KeyNotFoundException.
    /// </summary>
    private static long Number(Dictionary<string, object> values, string key) { long value = Convert.ToInt64(values[key]); if (value <= 0) throw new InvalidDataException(); return value; }
    private static Dictionary<string, object> Object(Dictionary<string, object> values, string key) { return (Dictionary<string, object>)values[key]; }
    /// <summary>
    /// Throws InvalidCastException if any element is not a JSON object.
    /// </summary>
    private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> values, string key) { return ((IEnumerable)values[key]).Cast<Dictionary<string, object>>(); }
}

/// <summary>
/// Carries messages meant for display. Malformed responses surface instead as InvalidDataException,
/// KeyNotFoundException or cast errors.
/// </summary>
internal sealed class SignInException : Exception
{
    internal SignInException(string message) : base(message) { }
}
