using ZaltaBex.Authentication;
using ZaltaBex.Client;
using ZaltaBex.Licensing;

// Runs one command on an SSH server and prints its output, error and exit status.
// Usage: dotnet run --project examples/ZaltaBex.Example -- <host> <port> <user> <password> <command>
if (args.Length != 5)
{
    Console.Error.WriteLine("usage: <host> <port> <user> <password> <command>");
    return 2;
}

var settings = new SshClientSettings
{
    Host = args[0],
    Port = int.Parse(args[1]),
    Credential = new PasswordCredential(args[2], args[3])
};

try
{
    await using SshClient client = await SshClientFactory.CreateConnectAndAuthenticateAsync(settings);
    SshCommandResult result = await client.RunCommandAsync(args[4]);
    Console.Write(result.Output);
    Console.Error.Write(result.Error);
    Console.WriteLine($"exit status: {result.ExitStatus}");
    return result.ExitStatus;
}
catch (LicenseException ex)
{
    Console.Error.WriteLine($"licence: {ex.Message}");
    return 3;
}
