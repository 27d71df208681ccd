// Stand-in for BepInEx 5's BepInEx.Paths: the game folder and the BepInEx folders under it. The game folder is
// the current directory unless the host points it elsewhere (stand-in only: SetGameRootPath).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _gameRoot;

        public static string GameRootPath => _gameRoot ?? Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Stand-in only: makes <paramref name="path"/> the game folder; null goes back to the current directory.</summary>
        public static void SetGameRootPath(string path)
        {
            _gameRoot = path == null ? null : Path.GetFullPath(path);
        }
    }
}
