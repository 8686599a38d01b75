using System.Text;
using System.Text.RegularExpressions;
using ZaltaBex.Authentication;
using ZaltaBex.Client;
using ZaltaBex.Connection;
using ZaltaBex.Core.Authentication;
using ZaltaBex.Core.Connection;

namespace ZaltaBex.Tests;

/// <summary>Session channels (jobs 4, 5, 6): commands, the interactive shell, subsystems and session requests.</summary>
public class SessionChannelTests
{
    private static readonly TimeSpan T = TimeSpan.FromSeconds(10);

    /// <summary>As <c>SshClient.CreateCommandAsync</c>: a new session channel per command.</summary>
    private static async Task<SshCommand> CommandAsync(TestConnection c, string text, TimeSpan? timeout = null) =>
        new(await c.Channels.OpenSessionChannelAsync(), text, timeout ?? T);

    /// <summary>Waits (bounded) until the manager counts no channels.</summary>
    private static async Task AssertNoChannelsAsync(TestConnection c)
    {
        for (var i = 0; i < 200 && c.Channels.ActiveChannelCount > 0; i++) await Task.Delay(10);
        Assert.Equal(0, c.Channels.ActiveChannelCount);
    }

    [Fact]
    public async Task CommandGivesOutputErrorStatusAndLargeOutputWhole()
    {
        await using var c = await TestServer.OpenAsync();
        await using (var command = await CommandAsync(c, "sh -c 'echo out; echo err >&2; exit 3'"))
        {
            var result = await command.ExecuteAsync();
            Assert.Equal(("out\n", "err\n", 3), (result.Output, result.Error, result.ExitStatus));
        }

        // ~4.9 MB: more than two 2 MB channel windows, must arrive whole and in order
        await using (var command = await CommandAsync(c, "seq 1 700000", TimeSpan.FromSeconds(60)))
        {
            var output = await command.ExecuteAndGetOutputAsync();
            var expected = new StringBuilder();
            for (var i = 1; i <= 700000; i++) expected.Append(i).Append('\n');
            Assert.True(expected.ToString() == output, $"output differs: {output.Length} chars of {expected.Length}");
        }

        await AssertNoChannelsAsync(c);
    }

    [Fact]
    public async Task CommandErrorPaths()
    {
        await using var c = await TestServer.OpenAsync();
        await using (var command = await CommandAsync(c, "true"))
        {
            Assert.Equal(0, (await command.ExecuteAsync()).ExitStatus);
            await Assert.ThrowsAsync<InvalidOperationException>(async () => await command.ExecuteAsync());
        }
        await AssertNoChannelsAsync(c);

        // sshd answers the CLOSE only once the program ends, so the channel stays counted until then
        await using (var command = await CommandAsync(c, "sleep 30", TimeSpan.FromSeconds(1)))
            await Assert.ThrowsAsync<TimeoutException>(async () => await command.ExecuteAsync());
    }

    [Fact]
    public async Task ManyCommandsOneAfterAnotherOutnumberMaxSessions()
    {
        // The test sshd allows 50 sessions at once: a channel the client does not close in turn stays counted by the server
        await using var c = await TestServer.OpenAsync();
        for (var round = 0; round < 6; round++)
        {
            var results = await Task.WhenAll(Enumerable.Range(0, 10).Select(async i =>
            {
                await using var command = await CommandAsync(c, $"echo {round}-{i}");
                return (await command.ExecuteAsync()).Output;
            }));
            Assert.Equal(Enumerable.Range(0, 10).Select(i => $"{round}-{i}\n"), results);
        }
    }

    [Fact]
    public async Task ShellExpectsReadsAndResizes()
    {
        await using var c = await TestServer.OpenAsync();
        var channel = await c.Channels.OpenSessionChannelAsync();
        Assert.True(await channel.RequestPtyAsync(new PtyRequest()));
        Assert.True(await channel.RequestShellAsync());
        using var shell = new ShellStream(channel);

        // The echoed command line shows A""1, the output A1: only the output matches
        shell.WriteLine("echo A\"\"1; echo B\"\"2");
        shell.Expect("A1\r\n", T);
        Assert.Equal("B2", shell.ReadLine(T));

        // Multi-byte UTF-8 output (printf's octal escapes keep the typed line ASCII) comes back as its characters
        shell.WriteLine("echo E\"\"5; printf 'caf\\303\\251\\n'");
        shell.Expect("E5\r\n", T);
        Assert.Equal("café", shell.ReadLine(T));

        shell.WriteLine("echo C\"\"3");
        shell.Expect(new Regex(@"C\d\r\n"), T);

        shell.WriteLine("echo D\"\"4");
        var text = "";
        for (var i = 0; i < 200 && !text.Contains("D4\r\n"); i++)
        {
            text += shell.Read();
            Thread.Sleep(10);
        }
        Assert.Contains("D4\r\n", text);

        shell.WriteLine("stty size");
        shell.Expect("24 80", T);
        await shell.SendWindowChangeAsync(100, 40);
        shell.WriteLine("stty size");
        shell.Expect("40 100", T);

        Assert.Throws<TimeoutException>(() => shell.Expect("never comes", TimeSpan.FromSeconds(1)));
        shell.WriteLine("exit");
        shell.Dispose();
        await AssertNoChannelsAsync(c);
    }

    [Fact]
    public async Task OpenWaitingForAReplyFailsWhenTheConnectionIsGone()
    {
        await using var transport = await TestServer.ConnectAsync();
        await new AuthenticationService().AuthenticateAsync(transport, new PasswordCredential(TestServer.User, TestServer.Password));
        var channels = new ChannelManager(transport);

        // The open is sent before the receive loop starts, and the connection is gone before the loop reads its reply
        var open = channels.OpenSessionChannelAsync().AsTask();
        await Task.Delay(100);
        await transport.DisposeAsync();
        channels.Start();
        var error = await Record.ExceptionAsync(() => open.WaitAsync(T));
        Assert.NotNull(error);
        Assert.IsNotType<TimeoutException>(error);
    }

    [Fact]
    public async Task SubsystemOpensOrIsRefused()
    {
        // As SshClient.OpenSubsystemChannelAsync: a refusal closes the channel (and SshClient throws SshException)
        await using var c = await TestServer.OpenAsync();
        await using (var sftp = await c.Channels.OpenSessionChannelAsync())
            Assert.True(await sftp.RequestSubsystemAsync("sftp"));

        var unknown = await c.Channels.OpenSessionChannelAsync();
        Assert.False(await unknown.RequestSubsystemAsync("no-such-subsystem"));
        await unknown.CloseAsync();
        await AssertNoChannelsAsync(c);
    }

    [Fact]
    public async Task EnvironmentSignalsAndExitSignal()
    {
        await using var c = await TestServer.OpenAsync();

        var envChannel = await c.Channels.OpenSessionChannelAsync();
        Assert.True(await envChannel.SetEnvironmentVariableAsync("ZALTABEX_TEST_VAR", "zb value 42"));
        await using (var command = new SshCommand(envChannel, "echo \"$ZALTABEX_TEST_VAR\"", T))
            Assert.Equal("zb value 42\n", await command.ExecuteAndGetOutputAsync());

        // A command killed by a signal: exit-signal instead of exit-status
        var killed = await c.Channels.OpenSessionChannelAsync();
        var signal = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        killed.ExitSignalReceived += (_, e) => signal.TrySetResult(e.SignalName);
        await using (var command = new SshCommand(killed, "kill -TERM $$", T))
            await command.ExecuteAsync();
        Assert.Equal("TERM", await signal.Task.WaitAsync(T));

        // A signal sent to a running program ends it the same way
        var sleeper = await c.Channels.OpenSessionChannelAsync();
        var sent = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        sleeper.ExitSignalReceived += (_, e) => sent.TrySetResult(e.SignalName);
        Assert.True(await sleeper.RequestExecAsync("sleep 30"));
        await sleeper.SendSignalAsync("TERM");
        Assert.Equal("TERM", await sent.Task.WaitAsync(T));
        await sleeper.DisposeAsync();

        await AssertNoChannelsAsync(c);
    }
}
