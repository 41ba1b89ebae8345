// Stand-in for Pelralio's game server, its distribution host and the build publisher, so that the
// launcher can be run and tested on this machine. Not the real server: see the README.
//   publish  turns a folder into a published build (blobs, manifest, signature)
//   serve    answers the launcher's API and serves the published builds on 127.0.0.1
return args.FirstOrDefault() switch
{
    "publish" => Publisher.Run(args[1..]),
    "serve" => await StubServer.Run(args[1..]),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("uso: PelralioServer publish ... | serve ... (veja o README)");
    return 2;
}
