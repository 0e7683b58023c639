// Stand-in for BepInEx, written for this project: Paths, the loader's folder layout
// (<game folder>/BepInEx/config and <game folder>/BepInEx/plugins).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static readonly object _lock = new object();
        private static string _gameRootPath;

        /// <summary>The game folder. Defaults to ./game under the current directory.</summary>
        public static string GameRootPath
        {
            get
            {
                lock (_lock)
                {
                    if (_gameRootPath == null)
                    {
                        SetGameRoot(Path.Combine(Environment.CurrentDirectory, "game"));
                    }
                    return _gameRootPath;
                }
            }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(GameRootPath, "BepInEx", "config"); }
        }

        public static string PluginPath
        {
            get { return Path.Combine(GameRootPath, "BepInEx", "plugins"); }
        }

        /// <summary>Sets the game folder and creates its config and plugins folders.</summary>
        public static void SetGameRoot(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException("The game folder must not be empty.", nameof(folder));
            }
            lock (_lock)
            {
                _gameRootPath = Path.GetFullPath(folder);
                Directory.CreateDirectory(Path.Combine(_gameRootPath, "BepInEx", "config"));
                Directory.CreateDirectory(Path.Combine(_gameRootPath, "BepInEx", "plugins"));
            }
        }
    }
}
