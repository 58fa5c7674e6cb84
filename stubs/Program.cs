// Starts one stand-in server on 127.0.0.1: `platform PORT`, `manager PORT CONNECTION` or
// `metro PORT DATAFILE`. Each runs until the process is stopped.
using Stubs;

if (args.Length < 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: Stubs platform|manager|metro PORT [CONNECTION|DATAFILE]");
    return 2;
}

StubServer server = args[0] switch
{
    "platform" => new PlatformServer(),
    _ => throw new ArgumentException("unknown stand-in: " + args[0]),
};
await server.RunAsync(port);
return 0;
