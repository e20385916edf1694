/*
 * After the first scene loads, creates a host GameObject with a GameManager unless one already
 * exists.
 */
using UnityEngine;

namespace LastReliquary.Core
{
    internal static class GameBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (GameManager.Instance != null) return;

            var host = new GameObject("Last Reliquary");
            host.AddComponent<GameManager>();
        }
    }
}
