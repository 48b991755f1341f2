// The start: does the Unity player's part for the game assembly and no more. It runs the
// [RuntimeInitializeOnLoadMethod] methods, creates the object that the debug window (DebugConnectToIP) lives on in
// every scene that loads, and runs frames at about 60 a second until Application.Quit or the end of standard input.
// Standard input stands for the keyboard and mouse, one command a line:
//   click <label>        click the button or toggle with that label
//   type <n> <text>      type text into the n-th text field (0 first)
//   press <Key>[+<Key>]  press keys (UnityEngine.KeyCode names) for one frame, e.g. press LeftAlt+P
//   quit                 quit
// Standard output shows the Debug log and the window's controls whenever they change.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

static class Program
{
    static void Main()
    {
        var commands = new ConcurrentQueue<string>();
        bool endOfInput = false;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
            endOfInput = true;
        }) { IsBackground = true }.Start();

        System.Reflection.Assembly game = typeof(NetworkController).Assembly;
        Engine.SceneObjects = () => new GameObject("DebugConnectToIP").AddComponent(game.GetType("DebugConnectToIP"));
        Engine.Initialize(game);

        var pressed = new List<KeyCode>();
        string shown = "";
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!Application.isQuitting && !(endOfInput && commands.IsEmpty))
        {
            foreach (KeyCode k in pressed) Input.Release(k);
            pressed.Clear();
            while (commands.TryDequeue(out string cmd)) Run(cmd.Trim(), pressed);
            double now = clock.Elapsed.TotalSeconds;
            Engine.Frame((float)Math.Max(now - last, 1e-3));
            last = now;
            string controls = string.Join("\n", GUI.Controls.Select(c => "  " + c));
            if (controls != shown)
            {
                shown = controls;
                Console.WriteLine("--- window ---\n" + controls);
            }
            Thread.Sleep(Math.Max(0, 16 - (int)((clock.Elapsed.TotalSeconds - now) * 1000)));
        }
    }

    static void Run(string cmd, List<KeyCode> pressed)
    {
        string[] parts = cmd.Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "click": GUI.Click(arg); break;
            case "type":
                string[] field = arg.Split(' ', 2);
                if (!int.TryParse(field[0], out int index)) { Console.WriteLine("Unknown field: " + field[0]); break; }
                GUI.Type(index, field.Length > 1 ? field[1] : "");
                break;
            case "press":
                foreach (string key in arg.Split('+'))
                {
                    if (!Enum.TryParse(key.Trim(), true, out KeyCode k)) { Console.WriteLine("Unknown key: " + key); continue; }
                    Input.Press(k);
                    pressed.Add(k);
                }
                break;
            case "quit": Application.Quit(); break;
            case "": break;
            default: Console.WriteLine("Unknown command: " + cmd); break;
        }
    }
}
