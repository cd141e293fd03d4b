// Stand-in for BepInEx, the mod loader that loads the plug-in into the game: the plug-in
// attributes, BaseUnityPlugin with its Logger and Info, and ManualLogSource writing console lines.
// Loading a plug-in is the host's part (example/): a manager GameObject and AddComponent.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public class PluginInfo
    {
        // The file the plug-in's assembly was loaded from.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + m_sourceName + "] " + data);
        }
    }
}
