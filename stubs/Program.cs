// Starts one stand-in server on 127.0.0.1: `platform PORT`, `manager PORT CONNECTION TOKEN`
// or `metro PORT DATAFILE`. Each runs until the process is stopped.
using Stubs;

if (args.Length < 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: Stubs platform PORT | manager PORT CONNECTION TOKEN | metro PORT DATAFILE");
    return 2;
}

StubServer server = args[0] switch
{
    "platform" => new PlatformServer(),
    "manager" when args.Length >= 4 => new ManagerServer(args[2], args[3]),
    "metro" when args.Length >= 3 => new MetroServer(args[2]),
    _ => throw new ArgumentException("unknown stand-in: " + args[0]),
};
await server.RunAsync(port);
return 0;
