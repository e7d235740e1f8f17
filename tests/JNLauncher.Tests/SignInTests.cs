/*
 * Tests MinecraftSignIn's authorization URL, and that Verify checks the redirect before contacting
 * anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Xunit;

public class SignInTests
{
    [Fact]
    public void AuthorizationUrlCarriesClientRedirectStateAndChallenge()
    {
        Uri url = new Uri(new MinecraftSignIn().AuthorizationUrl());
        var query = HttpUtility.ParseQueryString(url.Query);
        Assert.Equal(MinecraftSignIn.ClientId, query["client_id"]);
        Assert.Equal(MinecraftSignIn.Redirect, query["redirect_uri"]);
        // A 43-character code_challenge is the unpadded base64url form of a 32-byte SHA-256
        // digest, as S256 requires.
        Assert.Equal(43, query["state"].Length);
        Assert.Equal(43, query["code_challenge"].Length);
        Assert.Equal("S256", query["code_challenge_method"]);
    }

    [Fact]
    public async Task VerifyRefusesAnotherStateOrAMissingCodeBeforeAnyRequest()
    {
        MinecraftSignIn signIn = new MinecraftSignIn();
        // The state comes from this same instance's URL, so the instance must keep it between
        // AuthorizationUrl and Verify.
        string state = HttpUtility.ParseQueryString(new Uri(signIn.AuthorizationUrl()).Query)["state"];
        bool asked = false;
        // Progress stands as the sign of a request: if it is never called, Verify failed before
        // asking any server.
        Action<string> progress = message => asked = true;
        await Assert.ThrowsAsync<SignInException>(() => signIn.Verify(
            new Uri(MinecraftSignIn.Redirect + "?state=other&code=abc"), progress, CancellationToken.None));
        // The matching state with an error and no code is refused too.
        await Assert.ThrowsAsync<SignInException>(() => signIn.Verify(
            new Uri(MinecraftSignIn.Redirect + "?state=" + state + "&error=access_denied"), progress, CancellationToken.None));
        Assert.False(asked);
    }
}
