/*
 * Diagnostic component that logs which player the first active enemy in the primary player's room
 * is targeting, and whether that enemy's behavior component is disabled. It only logs while
 * connected and outside level loads. Create puts it on a GameObject that survives scene changes.
 * Update then samples at most once every three seconds and stops after 30 log lines.
 */
using System;
using UnityEngine;

namespace GungeonTogether.Networking.Players
{
    public class CombatProbe : MonoBehaviour
    {
        private float _next;
        private int _logged;

        public static void Create()
        {
            var go = new GameObject("GT_CombatProbe");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<CombatProbe>();
        }

        private void Update()
        {
            if (Time.realtimeSinceStartup < _next || _logged >= 30)
                return;
            // The next time is set before the checks, so a frame that returns early still waits
            // three seconds before the next try.
            _next = Time.realtimeSinceStartup + 3f;
            try
            {
                var gm = GameManager.Instance;
                if (gm == null || gm.IsLoadingLevel || !NetworkManager.Instance.IsConnected)
                    return;

                var player = gm.PrimaryPlayer;
                if (player == null || player.CurrentRoom == null)
                    return;

                var enemies = player.CurrentRoom.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All);
                if (enemies == null || enemies.Count == 0)
                    return;

                var enemy = enemies[0];
                if (enemy == null)
                    return;

                var target = enemy.PlayerTarget as PlayerController;
                string who = target == null ? "none"
                    : (PlayerManager.Instance.IsRemotePlayer(target) ? "REMOTE proxy" : "LOCAL player");

                // A missing behaviorSpeculator counts as ok; only one that exists but is disabled
                // is reported as DISABLED.
                bool behaviorOff = enemy.behaviorSpeculator != null && !enemy.behaviorSpeculator.enabled;
                _logged++;
                GungeonTogether.Systems.Logging.Debug.Info(
                    "[Combat] enemies=" + enemies.Count +
                    " first='" + enemy.name + "'" +
                    " target=" + who +
                    " hasBehavior=" + (behaviorOff ? "DISABLED" : "ok") +
                    " allPlayers=" + gm.AllPlayers.Length);
            }
            catch { }
        }
    }
}
