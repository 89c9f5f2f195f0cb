// Starts every stand-in (see StubHost) until Ctrl+C or SIGTERM. Ports and the data folder come
// from the command line, for example: --SqlPort 14330 --WebPort 5080 --ProxyPort 5443 --SmtpPort 2525 --DataDir run
using Stubs;

var config = new ConfigurationBuilder().AddCommandLine(args).Build();
var dataDir = Path.GetFullPath(config["DataDir"] ?? "run");
await using var stubs = await StubHost.StartAsync(
    config.GetValue("SqlPort", 14330), config.GetValue("WebPort", 5080), config.GetValue("ProxyPort", 5443), config.GetValue("SmtpPort", 2525), dataDir);
Console.WriteLine($"Stand-ins started; their database and records are in {dataDir}");
await stubs.WaitForShutdownAsync();
