// Starts the example: --room host|guest and --gametools pick the world, then one command a line.
using System;
using System.IO;
using System.Linq;
using LanvaTor.Example;

var at = Array.IndexOf(args, "--room");
using var world = new World(Directory.GetCurrentDirectory(), args.Contains("--gametools"), at >= 0 ? args[at + 1] : null);
Console.Write(world.Screen());
for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine("> " + line);
    Console.Write(world.Run(line));
    if (line.Trim() == "quit") break;
}
