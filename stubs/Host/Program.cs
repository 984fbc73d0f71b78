// The start: loads every plugin the host was built with, as BepInEx does, starts the game, then reads commands from standard input.
using Host;

PluginLoader.LoadAll(Directory.GetCurrentDirectory(), PluginLoader.FindPlugins());
var game = new Game();
game.Start();
string? line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        if (!game.Run(line)) Console.WriteLine($"unknown command: {line}");
    }
    catch (Exception e) when (e is FormatException or ArgumentException)
    {
        Console.WriteLine($"bad command: {line} ({e.Message})");
    }
}
