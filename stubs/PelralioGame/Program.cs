// Stand-in for Pelralio's game executable: takes the launcher's ticket the way the game does,
// says whether it got one (never the ticket itself), stays open PELRALIO_GAME_SECONDS seconds
// if asked, and exits with the code in PELRALIO_GAME_EXIT (0 when unset).
using System.Globalization;
using Pelralio.Net;

var ticket = LauncherHandoff.Take();
Console.WriteLine(ticket is null ? "jogo: sem ticket de sessão" : "jogo: ticket de sessão recebido");
Console.WriteLine("jogo: aberto pelo launcher: " + (LauncherHandoff.Launched ? "sim" : "não"));

if (double.TryParse(Environment.GetEnvironmentVariable("PELRALIO_GAME_SECONDS"), NumberStyles.Float,
        CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
    Thread.Sleep(TimeSpan.FromSeconds(seconds));

return int.TryParse(Environment.GetEnvironmentVariable("PELRALIO_GAME_EXIT"), out var code) ? code : 0;
