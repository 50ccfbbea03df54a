// Stand-in for BepInEx, the plug-in loader: the plug-in's base class, whose Info.Location is the plug-in's own DLL, and
// the two attributes that name a plug-in and its dependencies. Loading is the host's part (see example/).
using System;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info => new() { Location = GetType().Assembly.Location };
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }
}
