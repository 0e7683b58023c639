// Stand-in for BepInEx, written for this project: BaseUnityPlugin, the MonoBehaviour a plug-in
// derives from. Its Logger and Config exist before Awake runs.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null)
            {
                throw new InvalidOperationException(
                    GetType().FullName + " has no [BepInPlugin] attribute.");
            }
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
