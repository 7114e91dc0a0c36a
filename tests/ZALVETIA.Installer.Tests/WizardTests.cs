/*
 * Drives the real WizardForm through its buttons and controls while reading its private fields by
 * reflection. Each test opens a wizard on a TestPackage and moves through pages with Next or by
 * clicking controls. When the engine works in the background, the test pumps the message loop
 * until a page is reached, then checks the page list, controls, files on disk and the install log.
 */
using System.Reflection;
using ZALVETIA.Installer.Core.Util;
using ZALVETIA.Installer.Engine;

namespace ZALVETIA.Installer.Tests;

// The wizard driven through its own buttons under Xvfb; no test waits on a message box.
public class WizardTests
{
    /// <summary>
    /// Reads a private instance field by name. A renamed field makes this throw instead of
    /// returning a default.
    /// </summary>
    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>
    /// Each page's ToString is its name, so the list can be compared to plain strings.
    /// </summary>
    private static string[] Pages(WizardForm wizard) => Field<System.Collections.IList>(wizard, "_pages").Cast<object>().Select(p => p.ToString()!).ToArray();

    private static string Page(WizardForm wizard) => Pages(wizard)[Field<int>(wizard, "_pageIndex")];

    /// <summary>
    /// Depth first, each control comes before its own descendants, so searches see every nested
    /// control.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private static void Next(WizardForm wizard) => Field<Button>(wizard, "_btnNext").PerformClick();

    private static void PumpUntil(Func<bool> done)
    {
        // Up to 3000 rounds of 20 ms, about a minute, processing window messages so background
        // work can update the UI.
        for (var i = 0; i < 3000 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        Assert.True(done());
    }

    private static WizardForm Open(TestPackage package, InstallerLogger log, params string[] args)
    {
        // English is forced so titles and labels can be compared as text, and /dir points the
        // install at the package's folder.
        var wizard = new WizardForm(package.Manifest ?? package.Stage(), package.Content, TestPackage.EngineExe,
            InstallArgs.Parse(args.Append("/lang=en").Append("/dir=" + package.InstallDir)), log);
        wizard.Show();
        Application.DoEvents();
        return wizard;
    }

    [Fact]
    public void Pages_AreBuiltForAFreshAndForAnInstalledPackage()
    {
        using var package = new TestPackage();
        package.Project.Product.AllowScopeChoice = true;
        // The EULA is overwritten with RTF, and the Eula page is expected to show it as plain
        // text.
        File.WriteAllText(Path.Combine(package.Root, "eula.txt"), @"{\rtf1\ansi {\b Terms} of the test package.\par}");
        using var log = new InstallerLogger(package.LogPath);
        using (var fresh = Open(package, log))
        {
            Assert.Equal(["Welcome", "Eula", "Scope", "Directory", "Progress", "Finished"], Pages(fresh));
            Assert.False(Field<Panel>(fresh, "_termsHost").Visible);
            Next(fresh);
            Assert.Equal("Eula", Page(fresh));
            Assert.Equal("Terms of the test package.", All(fresh).OfType<TextBox>().Single().Text.Trim());
            // Next stays disabled until the accept check is ticked.
            Assert.False(Field<Button>(fresh, "_btnNext").Enabled);
            All(fresh).OfType<WizardCheck>().Single().Checked = true;
            Assert.True(Field<Button>(fresh, "_btnNext").Enabled);
        }

        package.Project.Product.EulaPath = null;
        package.Stage();
        package.Ok();
        // The package was installed above, so the same setup now opens on maintenance pages.
        using var installed = Open(package, log);
        Assert.Equal(["Maintenance", "Progress", "Finished"], Pages(installed));
        Assert.Equal(["Repair", "Uninstall"], All(installed).OfType<WizardChoice>().Where(c => c.Visible).Select(c => c.Title).OrderBy(t => t));
    }

    [Fact]
    public void Install_GoesThroughEveryPageToFinished()
    {
        using var package = new TestPackage();
        package.Project.Product.AllowScopeChoice = true;
        package.Project.Ui.ShowInstallPath = false;
        // Without /dir= the root's own target is the install folder, whichever type is chosen.
        package.Project.Files.Roots[0].Target = package.InstallDir;
        using var log = new InstallerLogger(package.LogPath);
        // No /dir switch here, so the root's target set above decides the install folder.
        using var wizard = new WizardForm(package.Stage(), package.Content, TestPackage.EngineExe, InstallArgs.Parse(["/lang=en"]), log);
        wizard.Show();

        Next(wizard);
        All(wizard).OfType<WizardCheck>().Single().Checked = true;
        Next(wizard);
        Assert.Equal("Scope", Page(wizard));
        All(wizard).OfType<WizardChoice>().Single(c => c.Title == "All users").PerformClick();
        // Choosing All users and then Only me leaves per-user scope, which the install log
        // confirms later.
        All(wizard).OfType<WizardChoice>().Single(c => c.Title == "Only me").PerformClick();

        // A done step of the rail goes back to it.
        var rail = All(wizard).OfType<Control>().Single(c => c.GetType().Name == "WizardRail");
        // A left click at (40,240) on the rail is expected to hit the Welcome step, which is
        // already done.
        rail.GetType().GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(rail, [new MouseEventArgs(MouseButtons.Left, 1, 40, 240, 0)]);
        Assert.Equal("Welcome", Page(wizard));
        Next(wizard);
        Next(wizard);
        Assert.Equal("Install", Field<Button>(wizard, "_btnNext").Text);

        Next(wizard);
        // The install runs in the background, so the message loop is pumped until the Finished
        // page appears.
        PumpUntil(() => Page(wizard) == "Finished");
        Assert.Equal(0, wizard.ExitCodeResult);
        Assert.Contains(All(wizard).OfType<WizardCheck>(), c => c.Text == "Launch " + package.Project.Product.Name);
        Assert.True(File.Exists(Path.Combine(package.InstallDir, "docs", "guide.txt")));
        Assert.Equal(Core.Models.InstallScope.PerUser, package.Installed!.Scope);

        // Next on the Finished page closes the wizard.
        Next(wizard);
        Assert.False(wizard.Visible);
    }

    [Fact]
    public void Maintenance_UninstallRemovesTheInstall()
    {
        using var package = new TestPackage();
        // A batch action that runs before uninstall keeps the uninstall busy long enough to try
        // closing during it.
        File.WriteAllText(Path.Combine(package.Root, "src", "wait.cmd"), "sleep 2\n");
        package.Project.Files.Roots[0].Entries.Add(new Core.Models.FileEntry { Source = "src/wait.cmd" });
        package.Project.CustomActions.Add(new Core.Models.CustomActionEntry { Id = "wait", When = Core.Models.CustomActionWhen.BeforeUninstall, Type = Core.Models.CustomActionType.Batch, Path = "[APPDIR]wait.cmd" });
        package.Ok();
        using var log = new InstallerLogger(package.LogPath);
        using var wizard = Open(package, log);

        // Choosing Uninstall goes straight to the Progress page with no confirmation page.
        All(wizard).OfType<WizardChoice>().Single(c => c.Title == "Uninstall").PerformClick();
        Assert.Equal("Progress", Page(wizard));
        // Closing while the uninstall runs leaves the window open, without a question.
        wizard.Close();
        Assert.True(wizard.Visible);
        PumpUntil(() => Page(wizard) == "Finished");

        Assert.Null(package.Installed);
        Assert.False(File.Exists(Path.Combine(package.InstallDir, "app.txt")));
        Assert.Contains(All(wizard).OfType<Label>(), l => l.Text == package.Project.Product.Name + " was removed.");
        // Once Finished is shown, Close does close the window.
        wizard.Close();
        Assert.False(wizard.Visible);
    }

    [Fact]
    public void Splash_ReadsTheNameAndLogoFromThePayloadWithoutUnpacking()
    {
        using var package = new TestPackage();
        // A tiny 8 by 8 bitmap is enough to serve as the logo file.
        using (var logo = new Bitmap(8, 8))
        {
            logo.Save(Path.Combine(package.Root, "logo.png"));
        }

        package.Project.Product.LogoPath = "logo.png";
        package.Stage();
        var setup = package.MakeSetupExe();
        var program = typeof(WizardForm).Assembly.GetType("ZALVETIA.Installer.Engine.Program")!;
        // Calls a private static method of Program with empty args and the Setup.exe path.
        object? Call(string method) => program.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new InstallArgs(), setup]);

        Assert.Equal(package.Project.Product.Name, Call("ResolveSplashName"));
        // The logo bytes come back exactly as they were stored in the payload.
        Assert.Equal(File.ReadAllBytes(Path.Combine(package.Root, "logo.png")), (byte[])Call("ResolveSplashLogo")!);
    }
}
