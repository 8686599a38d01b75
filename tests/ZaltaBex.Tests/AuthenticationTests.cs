/*
 * Integration tests that run AuthenticationService against the live test server reached through
 * TestServer, covering password, public-key, keyboard-interactive and multi-method login. Each
 * test instance gets a 60-second cancellation source that is started when the instance is built
 * and passed to every call. Most cases first try a bad credential and then a good one on the same
 * transport, so they also require a refused attempt to leave the transport usable.
 */
using System.Security.Cryptography;
using ZaltaBex.Authentication;
using ZaltaBex.Common;
using ZaltaBex.Core.Authentication;

namespace ZaltaBex.Tests;

/// <summary>Job 3: user authentication through <c>AuthenticationService</c> as <c>SshClient.AuthenticateAsync</c> calls it.</summary>
public class AuthenticationTests : IDisposable
{
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(60));

    private CancellationToken Timeout() => _cts.Token;

    public void Dispose() => _cts.Dispose();

    [Fact]
    public async Task PasswordWrongFailsThenRightSucceeds()
    {
        await using var transport = await TestServer.ConnectAsync();
        var service = new AuthenticationService();

        Assert.Equal(AuthResult.Failure,
            await service.AuthenticateAsync(transport, new PasswordCredential(TestServer.User, "wrong-password"), Timeout()));
        Assert.Equal(AuthResult.Success,
            await service.AuthenticateAsync(transport, new PasswordCredential(TestServer.User, TestServer.Password), Timeout()));
    }

    /// <summary>
    /// The default branch of the curve switch is what selects nistP521.
    /// </summary>
    public static TheoryData<string> KeyTypes => new() { "nistp256", "nistp384", "nistp521", "ed25519" };

    [Theory]
    [MemberData(nameof(KeyTypes))]
    public async Task PublicKeySucceedsOnlyOnceAuthorized(string type)
    {
        using SshPrivateKey key = type == "ed25519"
            // RFC 8032 §7.1 test vector 1 (secret key and its public key)
            ? new Ed25519PrivateKey(
                Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60"),
                Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a"))
            : new EcdsaPrivateKey(ECDsa.Create(type switch
            {
                "nistp256" => ECCurve.NamedCurves.nistP256,
                "nistp384" => ECCurve.NamedCurves.nistP384,
                _ => ECCurve.NamedCurves.nistP521
            }), type);
        var credential = new PrivateKeyCredential(TestServer.User, key);
        await using var transport = await TestServer.ConnectAsync();
        var service = new AuthenticationService();

        // Not yet in authorized_keys: the server refuses it, and the transport stays usable.
        Assert.Equal(AuthResult.Failure, await service.AuthenticateAsync(transport, credential, Timeout()));

        // The file is saved before the key is appended and restored in finally, so the key does
        // not remain authorized after the test, even when the assertion fails.
        var previous = File.ReadAllText(TestServer.AuthorizedKeys);
        try
        {
            // Writes one authorized_keys line in the form "algorithm base64-public-key-blob
            // comment".
            File.AppendAllText(TestServer.AuthorizedKeys,
                $"{key.Algorithm} {Convert.ToBase64String(key.GetPublicKeyBlob())} zaltabex-test\n");
            Assert.Equal(AuthResult.Success, await service.AuthenticateAsync(transport, credential, Timeout()));
        }
        finally
        {
            File.WriteAllText(TestServer.AuthorizedKeys, previous);
        }
    }

    [Fact]
    public async Task KeyboardInteractiveAnswersPamPrompts()
    {
        var service = new AuthenticationService();
        // Records every round the server sends, including rounds with no prompts.
        var seen = new List<(string Instruction, string[] Prompts, bool[] Echo)>();
        KeyboardInteractiveCredential Answer(string answer) => new(TestServer.User, (instruction, prompts, echo) =>
        {
            seen.Add((instruction, prompts, echo));
            // Returns one answer per prompt, all of them the same.
            return prompts.Select(_ => answer).ToArray();
        });

        await using (var transport = await TestServer.ConnectAsync())
        {
            Assert.Equal(AuthResult.Failure, await service.AuthenticateAsync(transport, Answer("wrong-password"), Timeout()));
            Assert.Equal(AuthResult.Success, await service.AuthenticateAsync(transport, Answer(TestServer.Password), Timeout()));
        }

        // PAM asks once per try; after the right answer sshd may send a round with no prompts, answered with none.
        var asked = seen.Where(round => round.Prompts.Length > 0).ToList();
        // Exactly two rounds with prompts are expected: one for the wrong answer and one for the
        // right answer.
        Assert.Equal(2, asked.Count);
        Assert.All(asked, round =>
        {
            Assert.Equal("", round.Instruction);
            Assert.Equal(["Password: "], round.Prompts);
            // Echo false means the server asks for the password to be hidden.
            Assert.Equal([false], round.Echo);
        });

        // A user name and an answer beyond ASCII are sized by their UTF-8 bytes: the server refuses them, nothing throws
        await using (var transport = await TestServer.ConnectAsync())
        {
            // If the lengths were counted in characters instead of UTF-8 bytes, the packet would
            // be malformed; here the expected result is a plain Failure.
            var other = new KeyboardInteractiveCredential("zälta", (_, prompts, _) => prompts.Select(_ => "pässwörd").ToArray());
            Assert.Equal(AuthResult.Failure, await service.AuthenticateAsync(transport, other, Timeout()));
        }

        await using (var transport = await TestServer.ConnectAsync())
        {
            // Giving no answers when prompts were sent is expected to surface as an SshException
            // rather than as a Failure result.
            var noAnswers = new KeyboardInteractiveCredential(TestServer.User, (_, _, _) => []);
            await Assert.ThrowsAsync<SshException>(
                async () => await service.AuthenticateAsync(transport, noAnswers, Timeout()));
        }
    }

    [Fact]
    public async Task MultipleMethodsGoOnAfterAFailure()
    {
        await using var transport = await TestServer.ConnectAsync();
        // The methods are tried in order: the password method fails, and keyboard-interactive must
        // still run and succeed.
        IAuthenticationMethod[] methods =
        [
            new PasswordAuthMethod(new PasswordCredential(TestServer.User, "wrong-password")),
            new KeyboardInteractiveAuthMethod(new KeyboardInteractiveCredential(TestServer.User,
                (_, prompts, _) => prompts.Select(_ => TestServer.Password).ToArray()))
        ];

        Assert.Equal(AuthResult.Success,
            await new AuthenticationService().AuthenticateMultipleAsync(transport, TestServer.User, methods, Timeout()));
    }
}
