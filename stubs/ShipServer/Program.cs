// Stand-in of the game's server: settings, the /ws endpoint and the deadline loop.
using ShipServer;

var settings = new Settings();
var rest = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    string arg = args[i];
    string Value()
    {
        if (i + 1 >= args.Length) throw new ArgumentException(arg + " needs a value");
        return args[++i];
    }
    switch (arg)
    {
        case "--min-players": settings.MinPlayers = Math.Max(1, int.Parse(Value())); break;
        case "--phase-seconds": settings.PhaseSeconds = Math.Max(1, double.Parse(Value(), System.Globalization.CultureInfo.InvariantCulture)); break;
        case "--countdown-seconds": settings.CountdownSeconds = Math.Max(0, double.Parse(Value(), System.Globalization.CultureInfo.InvariantCulture)); break;
        case "--ai-down": settings.AiDown = true; break;
        default: rest.Add(arg); break;
    }
}

var builder = WebApplication.CreateBuilder(rest.ToArray());
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var hub = new Hub(settings);
app.UseWebSockets();
app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await new Connection(socket, hub).Run(context.RequestAborted);
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine(
    $"Ship server stand-in: min-players {settings.MinPlayers}, phase {settings.PhaseSeconds} s, countdown {settings.CountdownSeconds} s, AI {(settings.AiDown ? "down" : "ready")}"));
_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
    try
    {
        while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping))
        {
            try { hub.Tick(); }
            catch (Exception ex) { Console.Error.WriteLine("tick failed: " + ex); }
        }
    }
    catch (OperationCanceledException)
    {
    }
});
app.Run();

namespace ShipServer
{
    internal sealed class Settings
    {
        internal int MinPlayers = 2;
        internal double PhaseSeconds = 60, CountdownSeconds = 5;
        internal bool AiDown;
    }
}
