// Stand-in for the MelonLoader mod loader: the mod-info attribute, the mod base class with its logger,
// and in MelonStart the loader's own part, which creates the mod from its assembly and runs its frames.
using System;
using System.Reflection;
using UnityEngine;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
    {
        SystemType = type;
        Name = name;
        Version = version;
        Author = author;
    }

    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}

public static class MelonLogger
{
    /// <summary>A mod's own logger: every line goes to the console under the mod's name.</summary>
    public sealed class Instance
    {
        private readonly string _name;

        public Instance(string name) => _name = name;

        public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");

        public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");

        public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
    }
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; internal set; }

    public virtual void OnInitializeMelon()
    {
    }

    public virtual void OnUpdate()
    {
    }
}

/// <summary>What the loader does with a mod: create the class its attribute names, start it, tick it.</summary>
public static class MelonStart
{
    public static MelonMod Load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                   ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo attribute.");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType, nonPublic: true);
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        mod.LoggerInstance.Msg($"{info.Name} {info.Version} by {info.Author} loaded.");
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>One frame: the clock moves on, then the mod's update runs.</summary>
    public static void Frame(MelonMod mod, float seconds)
    {
        Time.Step(seconds);
        mod.OnUpdate();
    }
}
