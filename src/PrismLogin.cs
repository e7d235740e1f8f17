/*
 * Polls up to 60 times, 500 ms apart (about 30 seconds), for top-level windows of prismlauncher
 * processes whose executable path equals prism. It invokes the first element named with either
 * sign-in label and returns true. It returns false if no such element appears in time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;

internal static class PrismLogin
{
    /// <summary>방금 연 Prism 창에서 Microsoft 계정 선택을 눌러 브라우저 로그인을 열어요.</summary>
    internal static async Task<bool> OpenAccountChooser(string prism, CancellationToken token)
    {
        // The names must match the UI text exactly, as shown to the user.
        Condition signIn = new OrCondition(
            new PropertyCondition(AutomationElement.NameProperty, "Microsoft 계정 추가"),
            new PropertyCondition(AutomationElement.NameProperty, "Microsoft 계정으로 로그인"));
        for (int attempt = 0; attempt < 60; attempt++)
        {
            token.ThrowIfCancellationRequested();
            foreach (int id in PrismLaunchProgress.ProcessIds("prismlauncher",
                executable => string.Equals(executable, prism, StringComparison.OrdinalIgnoreCase)))
            {
                AutomationElementCollection windows = AutomationElement.RootElement.FindAll(TreeScope.Children,
                    new PropertyCondition(AutomationElement.ProcessIdProperty, id));
                foreach (AutomationElement window in windows)
                {
                    try
                    {
                        // A window that closes mid-search raises ElementNotAvailableException;
                        // that window is skipped and polling continues.
                        AutomationElement button = window.FindFirst(TreeScope.Descendants, signIn);
                        object invoke;
                        if (button == null || !button.TryGetCurrentPattern(InvokePattern.Pattern, out invoke)) continue;
                        ((InvokePattern)invoke).Invoke();
                        return true;
                    }
                    catch (ElementNotAvailableException) { }
                }
            }
            await Task.Delay(500, token).ConfigureAwait(false);
        }
        return false;
    }
}
