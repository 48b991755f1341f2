using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Networking;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>This process as a Unity player: the game's start-up once, then frames on demand.</summary>
static class Play
{
    static bool started;

    public static void Start()
    {
        if (started) return;
        started = true;
        PlayerPrefs.FilePath = Path.GetTempFileName();
        Engine.Initialize(typeof(NetworkController).Assembly);
        RegisterRpcs(typeof(NetworkController).Assembly, typeof(Play).Assembly);
    }

    // RPCSystem.Startup scans every loaded assembly and, in a test host, stops at the test platform's own
    // (an attribute type there does not load) before it reaches the game's: register the game's RPCs and the tests'
    // as Startup does for the assemblies it reaches.
    static void RegisterRpcs(params Assembly[] assemblies)
    {
        const BindingFlags statics = BindingFlags.Static | BindingFlags.NonPublic;
        Type entryType = typeof(RPCSystem).GetNestedType("ObjectRPCEntry", BindingFlags.NonPublic);
        var staticRpc = (IDictionary)typeof(RPCSystem).GetField("StaticRPC", statics).GetValue(null);
        var objectRpc = (IDictionary)typeof(RPCSystem).GetField("ObjectRPC", statics).GetValue(null);
        var typeRpc = (IDictionary)typeof(RPCSystem).GetField("TypeObjectRPC", statics).GetValue(null);
        foreach (Type type in assemblies.SelectMany(a => a.GetExportedTypes()))
        {
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                foreach (StaticRPCAttribute a in m.GetCustomAttributes(typeof(StaticRPCAttribute), false))
                    staticRpc[a.Name] = m;
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                foreach (ObjectRPCAttribute a in m.GetCustomAttributes(typeof(ObjectRPCAttribute), false))
                {
                    object entry = Activator.CreateInstance(entryType, true);
                    entryType.GetField("Type").SetValue(entry, type);
                    entryType.GetField("Name").SetValue(entry, a.Name);
                    entryType.GetField("Method").SetValue(entry, m);
                    if (!objectRpc.Contains(a.Name)) objectRpc[a.Name] = Activator.CreateInstance(typeof(List<>).MakeGenericType(entryType));
                    if (!typeRpc.Contains(type)) typeRpc[type] = Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), entryType));
                    ((IList)objectRpc[a.Name]).Add(entry);
                    ((IDictionary)typeRpc[type])[a.Name] = entry;
                }
        }
    }

    /// <summary>Runs frames of about 1/60 s of real time until the condition holds; false when the time runs out.</summary>
    public static bool Until(Func<bool> condition, double seconds = 10)
    {
        Start();
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Engine.Frame(1 / 60f);
            Thread.Sleep(15);
        }
        return true;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Until(() => false, 1 / 60.0);
    }
}

/// <summary>A program of the build (the start, the master server) run in a process of its own, fed and read as a person would.</summary>
sealed class GameProcess : IDisposable
{
    readonly System.Diagnostics.Process process;
    readonly List<string> lines = new List<string>();
    readonly string prefs = Path.GetTempFileName();

    public GameProcess(string program = "AlienArenaHost")
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program + ".dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        info.Environment["UNITY_PLAYERPREFS"] = prefs;
        process = System.Diagnostics.Process.Start(info);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (lines) return string.Join("\n", lines); } }

    public void Send(params string[] commands)
    {
        foreach (string c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Flush();
    }

    /// <summary>Waits until a line of output contains the text (running this process's own frames meanwhile).</summary>
    public bool WaitFor(string text, double seconds = 15, int after = 0)
    {
        return Play.Until(() => { lock (lines) return lines.Skip(after).Any(l => l.Contains(text)); }, seconds);
    }

    public int LineCount { get { lock (lines) return lines.Count; } }

    public void Dispose()
    {
        try { Send("quit"); process.WaitForExit(3000); } catch (Exception) { }
        if (!process.HasExited) { process.Kill(true); process.WaitForExit(3000); }
        File.Delete(prefs);
    }
}
