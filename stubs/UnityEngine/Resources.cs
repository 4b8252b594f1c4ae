// Stand-in for UnityEngine.Resources: assets the player registers by path (PlayerLoopDriver.RegisterResource).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

        internal static void Register(string path, Object asset) => s_Assets[path] = asset;

        /// <summary>
        /// Only assets passed to Register are found; Unity searches Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object =>
            s_Assets.TryGetValue(path, out Object asset) && asset is T typed && asset != null ? typed : null;
    }
}
