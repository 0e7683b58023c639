// Stand-in for BepInEx, written for this project: the Chainloader, the loader routine that finds
// plug-in classes in an assembly and adds them to a persistent manager GameObject.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource _log = new ManualLogSource("BepInEx");

        /// <summary>The game process being played (for example "PEAK.exe"); set by the host or a test.</summary>
        public static string ProcessName;

        /// <summary>The persistent GameObject every loaded plug-in lives on.</summary>
        public static GameObject ManagerObject;

        /// <summary>
        /// Adds every plug-in class in the assembly that is meant for ProcessName to the manager
        /// object (so Awake runs now and Update every frame) and returns the new instances.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            foreach (Type type in GetTypes(assembly))
            {
                if (type == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (info == null) continue;
                if (!MeantForProcess(type))
                {
                    _log.LogWarning("Skipping [" + info.Name + " " + info.Version
                        + "] because it is not meant for process " + (ProcessName ?? "(none)"));
                    continue;
                }

                if (ManagerObject == null)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                _log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            return loaded;
        }

        private static bool MeantForProcess(Type type)
        {
            Attribute[] filters = Attribute.GetCustomAttributes(type, typeof(BepInProcess));
            if (filters.Length == 0) return true;
            foreach (Attribute filter in filters)
            {
                if (string.Equals(((BepInProcess)filter).ProcessName, ProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static Type[] GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types;
            }
        }
    }
}
