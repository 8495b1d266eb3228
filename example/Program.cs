namespace TreeDistance.Example;

using System;

// Starts the plug-in in the world of a scene file, runs the file's steps, then closes the game.
public static class Program
{
    public static void Main(string[] args)
    {
        var scene = Scene.Load(args.Length > 0 ? args[0] : "example/scene.json");
        using var host = new Host(scene, Console.WriteLine);
        foreach (var step in scene.Steps)
            host.Run(step);
        host.Shutdown();
    }
}
