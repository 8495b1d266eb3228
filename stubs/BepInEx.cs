// Stand-in for BepInEx (the mod loader that hosts the plug-in in the game), which can't be had
// here: the plug-in attribute and base class. The host makes the plug-in's GameObject.
namespace BepInEx;

using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

    public string Name { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        Config = new ConfigFile();
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
