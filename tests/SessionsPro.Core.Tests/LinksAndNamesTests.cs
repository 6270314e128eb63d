using System.Text.Json;

namespace SessionsPro.Core.Tests;

public class LinksAndNamesTests
{
    [Fact]
    public void ActivationLink_reads_a_key_a_computers_added_link_and_junk()
    {
        Assert.Equal(new ActivationLink.Activate("AB-12"), ActivationLink.Parse("claudesessionspro://activate?x=1&key=AB-12"));
        Assert.IsType<ActivationLink.ComputersAdded>(ActivationLink.Parse("CLAUDESESSIONSPRO://computers-added"));
        Assert.IsType<ActivationLink.Show>(ActivationLink.Parse("claudesessionspro://activate?key=%20"));
        Assert.IsType<ActivationLink.Show>(ActivationLink.Parse("https://example.test/?key=AB"));
        Assert.IsType<ActivationLink.Show>(ActivationLink.Parse("not a link"));
    }

    [Fact]
    public void PipeName_keeps_only_the_sids_ascii_letters_digits_and_dashes()
    {
        Assert.Equal("SessionsProForClaude.Activation.S-1-5-21x.2", SingleInstance.PipeName("S-1-5-21 x!é", 2));
        Assert.Equal("SessionsProForClaude.Activation.nouser.0", SingleInstance.PipeName(null!, 0));
    }

    [Fact]
    public void Terminal_names_are_safe_for_cmd()
    {
        foreach (var safeName in new Func<string, string>[] { ClaudeCodeTerminal.SafeName, CodexTerminal.SafeName })
        {
            Assert.Equal("A and B x", safeName("  A & B <x>|"));
            Assert.Equal("Profile", safeName("|<>"));
            Assert.Equal(60, safeName(new string('a', 80)).Length);
        }
        var claude = ClaudeCodeTerminal.CmdArguments("Work & Play");
        Assert.StartsWith("/k title Claude Code — Work and Play & ", claude);
        Assert.Contains("claude ||", claude);
        Assert.EndsWith("& \"%SESSIONSPRO_CODEX%\"", CodexTerminal.CmdArguments("Work"));
    }

    [Fact]
    public void SafeFolderName_replaces_what_Windows_refuses_and_is_never_empty()
    {
        Assert.Equal("Work_ A_B_", Profile.SafeFolderName(" Work: A/B? "));
        Assert.Equal("Profile", Profile.SafeFolderName("   "));
    }

    [Fact]
    public void TaskbarIdentity_reads_the_profile_argument_and_wraps_a_png()
    {
        var id = Guid.NewGuid();
        Assert.Equal(id, TaskbarIdentity.ProfileToOpen(["x", "--open-profile", id.ToString()]));
        Assert.Null(TaskbarIdentity.ProfileToOpen(["--open-profile"]));
        Assert.Null(TaskbarIdentity.ProfileToOpen(["--open-profile", "nope"]));

        var ico = TaskbarIdentity.IcoFromPng([1, 2, 3], 256);
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 0, 0 }, ico[..8]);
        Assert.Equal(3, BitConverter.ToInt32(ico, 14));
        Assert.Equal(22, BitConverter.ToInt32(ico, 18));
        Assert.Equal(new byte[] { 1, 2, 3 }, ico[22..]);
        Assert.Equal(48, TaskbarIdentity.IcoFromPng([1], 48)[6]);
    }

    [Fact]
    public void UpdateManifest_reads_its_json_names()
    {
        var m = JsonSerializer.Deserialize<UpdateManifest>(
            """{"version":"1.2.0","url":"https://u.test/a.msix","length":5,"edSignature":"sig","notes":"Fixes"}""")!;
        Assert.Equal(new UpdateManifest("1.2.0", "https://u.test/a.msix", 5, "sig", "Fixes"), m);
    }

    [Fact]
    public void PrivateSignIn_chooses_a_browser_and_accepts_only_our_loopback_callback()
    {
        var installed = new Dictionary<BrowserKind, string> { [BrowserKind.Edge] = "e.exe", [BrowserKind.Chrome] = "c.exe" };
        Assert.Equal((BrowserKind.Chrome, "c.exe"), PrivateSignIn.Choose(BrowserKind.Chrome, installed.GetValueOrDefault));
        Assert.Equal((BrowserKind.Edge, "e.exe"), PrivateSignIn.Choose(BrowserKind.Brave, installed.GetValueOrDefault));
        Assert.Null(PrivateSignIn.Choose(null, _ => null));
        Assert.Equal(BrowserKind.Edge, PrivateSignIn.KindFromProgId("MSEdgeHTM"));

        const string link = "https://auth.openai.com/oauth/authorize?client_id=a&redirect_uri=http%3A%2F%2Flocalhost%3A1455%2Fauth%2Fcallback&state=s";
        Assert.Equal(link, PrivateSignIn.SignInLink("Open this: " + link + " to sign in"));
        Assert.Null(PrivateSignIn.SignInLink(link.Replace("localhost", "evil.test")));
        Assert.Null(PrivateSignIn.SignInLink(link.Replace("auth.openai.com", "auth.evil.test")));
        Assert.StartsWith("Another sign-in", PrivateSignIn.FailureMessage("os error 10048"));
        Assert.StartsWith("The sign-in didn’t finish", PrivateSignIn.FailureMessage("boom"));
    }
}
