// Stand-in for UnboundLib (utils): the readable name of a level path.
using UnityEngine;

namespace UnboundLib.Utils
{
    public class LevelManager : MonoBehaviour
    {
        /// <summary>The level's last path part without ".unity"; separators and ':' become '_' so it can name a file.</summary>
        public static string GetVisualName(string path)
        {
            var name = (path ?? "").Replace(".unity", "").TrimEnd('/', '\\');
            int slash = name.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0) name = name.Substring(slash + 1);
            return name.Replace(":", "_").Replace(" ", "");
        }
    }
}
