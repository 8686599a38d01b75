using ZaltaBex.Client;

namespace ZaltaBex.Tests;

/// <summary>The layers joined as <c>SshClient</c> joins them, against the real sshd.</summary>
public class LayersTests
{
    [Fact]
    public async Task PasswordSessionRunsEcho()
    {
        await using var connection = await TestServer.OpenAsync();
        var channel = await connection.Channels.OpenSessionChannelAsync();
        await using var command = new SshCommand(channel, "echo layers joined", TimeSpan.FromSeconds(30));

        var result = await command.ExecuteAsync();

        Assert.Equal("layers joined\n", result.Output);
        Assert.Equal(0, result.ExitStatus);
    }
}
