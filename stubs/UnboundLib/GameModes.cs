// Stand-in for UnboundLib (game modes): hooks kept per key; the host fires them with TriggerHook.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler { }

    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart";
        public const string HookBattleStart = "BattleStart";
        public const string HookPointStart = "PointStart";
    }

    public static class GameModeManager
    {
        static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks =
            new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();

        /// <summary>Adds a hook under a key; adding the same delegate again is ignored.</summary>
        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (action == null) return;
            if (!hooks.TryGetValue(key, out var list)) hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            if (!list.Contains(action)) list.Add(action);
        }

        /// <summary>Runs every hook of the key in order. Nested IEnumerators are run in place; other yielded
        /// values (waits) are passed on, so this can run as a coroutine or be drained with MoveNext.</summary>
        public static IEnumerator TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out var list)) yield break;
            foreach (var hook in list.ToArray())
            {
                var stack = new Stack<IEnumerator>();
                var first = hook(null);
                if (first != null) stack.Push(first);
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator inner) stack.Push(inner);
                    else yield return top.Current;
                }
            }
        }
    }
}
