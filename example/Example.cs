// The start: does the engine's part for the debug panel and no more. Builds the scene object "TGame",
// types the login and password into the panel, clicks each button named on the command line, runs
// frames until what it started has ended, and prints the panel and Network's fields as the engine's
// inspector shows them in its debug mode (private ones too: the session token, the start time).
// Usage: Example <login> <password> <button>...
// SERVER_LIST sets TGame's server list ("url=ip[=name];..."), by default the stand-in game server on 127.0.0.1:8080.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Example
{
    public static void Main(string[] args)
    {
        GameObject game = new GameObject("TGame");
        Network network = game.AddComponent <Network>();
        TGame tgame = game.AddComponent <TGame>();
        tgame.ServerList = Environment.GetEnvironmentVariable("SERVER_LIST") ?? "http://127.0.0.1:8080=127.0.0.1=Local";
        tgame.VerBuild = "example";
        game.AddComponent <Interface>();
        NetworkTest panel = game.AddComponent <NetworkTest>();

        Engine.Frame();
        panel.login = args[0];
        panel.password = args[1];

        foreach (string button in args.Skip(2))
        {
            Engine.Click(button);
            Engine.Run(5);

            Console.WriteLine("== " + button);
            foreach (string line in GUILayout.Lines)
            {
                Console.WriteLine("  | " + line);
            }
            foreach (FieldInfo field in typeof(Network).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Console.WriteLine("  " + field.Name + " = " + Show(field.GetValue(network)));
            }
        }
    }

    // A value as the inspector shows it: lists and dictionaries with their items
    private static string Show(object value)
    {
        switch (value)
        {
        case null:
            return "null";
        case string text:
            return "\"" + text + "\"";
        case IDictionary map:
            return "{" + string.Join(", ", map.Keys.Cast <object>().Select(key => Show(key) + ": " + Show(map[key]))) + "}";
        case IEnumerable items:
            return "[" + string.Join(", ", items.Cast <object>().Select(Show)) + "]";
        default:
            return value.ToString();
        }
    }
}
