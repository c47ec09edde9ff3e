// Stand-in for another plugin (Gunfiguration's quality-of-life settings) that hooks the game's player generation to pick the co-op character.
using System;
using UnityEngine;

namespace Gunfiguration
{
    public static class QoLConfig
    {
        /// <summary>The co-op character prefab this plugin's setting chooses (null keeps the game's choice).</summary>
        public static GameObject CoopCharacterOverride;

        /// <summary>The hook around Dungeon.GeneratePlayerIfNecessary: applies the setting, then runs the original.</summary>
        public static void OnGeneratePlayerIfNecessary(Action<Dungeonator.Dungeon, MidGameSaveData> orig, Dungeonator.Dungeon self, MidGameSaveData midgameSave)
        {
            if (CoopCharacterOverride != null) GameManager.CoopPlayerPrefabForNewGame = CoopCharacterOverride;
            orig(self, midgameSave);
        }
    }
}
