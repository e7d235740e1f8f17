/*
 * Checks the embedded Launcher.xaml against the element names the window code looks up, so a
 * renamed or retyped element fails here rather than at runtime. It indexes every x:Name outside
 * control templates and compares names and element types with a fixed table. It then checks the
 * transforms the update doors need and the monogram resources.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class LauncherWindowTests
{
    /// <summary>
    /// XAML language namespace, where the Name and Key attributes live.
    /// </summary>
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    [Fact]
    public void WindowHoldsEveryNameTheCodeLooksUp()
    {
        XDocument window;
        using (Stream xaml = typeof(ReleaseStore).Assembly.GetManifestResourceStream("Launcher.xaml"))
            window = XDocument.Load(xaml);
        // Names inside a ControlTemplate are left out because they are scoped to the template;
        // ToDictionary throws on a duplicate key, so a repeated x:Name also fails the test.
        Dictionary<string, XElement> named = window.Descendants()
            .Where(element => element.Attribute(X + "Name") != null
                && !element.Ancestors().Any(outer => outer.Name.LocalName == "ControlTemplate"))
            .ToDictionary(element => element.Attribute(X + "Name").Value);
        // Keys are element local names and values are space-separated names; the empty key checks
        // only that those names exist, whatever their element type.
        var expected = new Dictionary<string, string> {
            { "TextBlock", "LauncherVersion AccountFooter PrismSignInStatus GameLaunchPercent ServerDetail GameStatus CardState MicrosoftLoginPlaceholder MicrosoftLoginStatus LauncherUpdateMessage LauncherUpdateTarget LauncherUpdateCurrent" },
            { "Button", "MicrosoftSignIn MinimizeButton MaximizeButton CloseButton PrismSignIn PrimaryAction CloseMicrosoftLogin LauncherUpdateAction" },
            { "Border", "IntroHost MicrosoftLoginHost LauncherUpdatePanel LeftUpdateDoor RightUpdateDoor" },
            { "ProgressBar", "GameLaunchProgress LauncherUpdateProgress" },
            { "Ellipse", "GameStatusDot" },
            { "Grid", "LauncherUpdateScene" },
            { "", "AccountScene ServerBrowser ServerFooter GameLaunchProgressPanel MicrosoftLoginScene" }
        };
        foreach (var type in expected)
            foreach (string name in type.Value.Split(' '))
            {
                Assert.True(named.ContainsKey(name), name);
                if (type.Key.Length > 0) Assert.Equal(type.Key, named[name].Name.LocalName);
            }
        // Each door needs exactly one Border.RenderTransform holding a single TranslateTransform;
        // Single throws otherwise.
        foreach (string door in new[] { "LauncherUpdatePanel", "LeftUpdateDoor", "RightUpdateDoor" })
            Assert.Equal("TranslateTransform", named[door].Elements().Single(e => e.Name.LocalName == "Border.RenderTransform").Elements().Single().Name.LocalName);
        // SafetyTape may sit anywhere under the sign-in button, including deep inside its content.
        Assert.Contains(named["MicrosoftSignIn"].Descendants(), e => (string)e.Attribute(X + "Name") == "SafetyTape");
        XElement resources = window.Root.Elements().Single(e => e.Name.LocalName == "Window.Resources");
        Assert.Equal("Geometry", resources.Elements().Single(e => (string)e.Attribute(X + "Key") == "Monogram").Name.LocalName);
        // Any element whose local name contains Brush is accepted for MonogramFill.
        Assert.Contains("Brush", resources.Elements().Single(e => (string)e.Attribute(X + "Key") == "MonogramFill").Name.LocalName);
    }
}
