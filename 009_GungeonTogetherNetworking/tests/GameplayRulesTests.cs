using GungeonTogether.Networking;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Sync;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>The apply side of the sync jobs, in one process with the stand-in's game booted.</summary>
public class GameplayRulesTests
{
    /// <summary>The stand-in's game booted into the foyer (once per test process), and its player.</summary>
    internal static PlayerController BootedPlayer()
    {
        // Boots only when there is no player yet, so later tests reuse the first boot.
        if (GameManager.Instance.PrimaryPlayer == null) GameBootstrap.Boot();
        // Runs at most 20 frames until a player exists and no level is loading; the assert then
        // fails the test if that never happened.
        for (int i = 0; i < 20 && (GameManager.Instance.PrimaryPlayer == null || GameManager.Instance.IsLoadingLevel); i++) EngineLoop.Frame();
        Assert.NotNull(GameManager.Instance.PrimaryPlayer);
        return GameManager.Instance.PrimaryPlayer;
    }

    /// <summary>The other player joins beside this one; its body, once the avatar has built it.</summary>
    internal static PlayerController JoinedBody(ulong other, PlayerController player)
    {
        // The other player joins in slot 1 at this player's center.
        PlayerManager.Instance.ApplyJoin(new PlayerJoinPacket { PlayerId = other, PlayerIndex = 1, Position = player.CenterPosition });
        // The avatar builds the body over frames, so up to 60 frames run before the assert.
        for (int i = 0; i < 60 && PlayerManager.Instance.GetRemotePlayerController(other) == null; i++) EngineLoop.Frame();
        PlayerController body = PlayerManager.Instance.GetRemotePlayerController(other);
        Assert.NotNull(body);
        return body;
    }

    [Fact]
    public void ClientTakesTheHostsMoneyAndKeys()
    {
        PlayerController player = BootedPlayer();
        // Only Currency and Keys are set; the asserts check that the player ends up with exactly
        // these amounts.
        GameplaySyncManager.Instance.ApplyHostEconomy(new PlayerVitalsPacket { PlayerId = 1, Currency = 42, Keys = 3 });
        Assert.Equal(42, player.carriedConsumables.Currency);
        Assert.Equal(3, player.carriedConsumables.KeyBullets);
    }

    [Fact]
    public void EnemyBulletIsHeldUntilItsEnemyExistsThenSpawnedAndRemoved()
    {
        PlayerController player = BootedPlayer();
        Vector2 at = player.CenterPosition + new Vector2(3f, 0f);
        // The first regular enemy; its prefab name is what the spawn packet below carries.
        AIActor prefab = EnemyDatabase.GetOrLoadByGuid(EnemyDatabase.RegularGuids[0]);
        string name = prefab.name;
        var bullets = EnemyProjectileSyncManager.Instance;
        try
        {
            // The host's bullet arrives before this side has the enemy that fired it: it waits.
            bullets.ApplySpawn(new EnemyProjectileSpawnPacket { ProjectileId = 7, EnemyId = 900, BulletName = AIBulletBank.DefaultBulletName, Position = at, Direction = Vector2.left, Speed = 1f, Damage = 0.5f });
            // No projectile exists yet because enemy 900 is unknown on this side.
            Assert.Null(Object.FindObjectOfType<Projectile>());

            // This side's copy of the enemy is paired with the host's id; the held bullet appears.
            AIActor copy = AIActor.Spawn(prefab, at, player.CurrentRoom, false, AIActor.AwakenAnimationType.Default, false);
            // The spawn packet gives the copy's prefab name and position; the next assert checks
            // that id 900 now maps to that copy.
            NetworkEntityManager.Instance.ApplySpawn(new EnemySpawnPacket { EnemyId = 900, PrefabName = name, Position = copy.transform.position });
            Assert.Equal(copy, NetworkEntityManager.Instance.GetRemote(900));
            Assert.False(copy.CanTargetPlayers);
            Projectile bullet = Object.FindObjectOfType<Projectile>();
            Assert.NotNull(bullet);
            Assert.Equal(copy, bullet.Owner);

            bullets.ApplyDestroy(new EnemyProjectileDestroyPacket { ProjectileId = 7 });
            // Unity removes destroyed objects at the end of a frame, so one frame runs first; ==
            // null is used because a destroyed object compares equal to null without being a null
            // reference.
            EngineLoop.Frame();
            Assert.True(bullet == null);
        }
        finally
        {
            // Clears held bullets and paired enemies so the next test starts without them.
            bullets.Clear();
            NetworkEntityManager.Instance.Clear();
        }
    }

    [Fact]
    public void RemoteBodyCarriesTheOtherPlayersInventory()
    {
        PlayerController player = BootedPlayer();
        const ulong other = 76561190000000777UL;
        try
        {
            PlayerController body = JoinedBody(other, player);

            var snapshot = new PlayerInventoryPacket { PlayerId = other, Revision = 1, CurrentGunId = 3 };
            snapshot.Guns.Add(new InventoryItemState { PickupId = 3, Ammo = 40 });
            snapshot.PassiveItems.Add(new InventoryItemState { PickupId = 30 });
            // True here means the snapshot was applied.
            Assert.True(GameplaySyncManager.Instance.RecordInventory(snapshot));
            Assert.Contains(body.inventory.AllGuns, g => g.PickupObjectId == 3);
            Assert.Equal(3, body.CurrentGun.PickupObjectId);
            Assert.Contains(body.passiveItems, p => p != null && p.PickupObjectId == 30);
            // An older revision is ignored.
            Assert.False(GameplaySyncManager.Instance.RecordInventory(new PlayerInventoryPacket { PlayerId = other, Revision = 1 }));

            // An item gone from the snapshot is removed once two revisions agree.
            for (uint revision = 2; revision <= 3; revision++)
            {
                // Revisions 2 and 3 keep gun 3 but drop passive 30.
                var later = new PlayerInventoryPacket { PlayerId = other, Revision = revision, CurrentGunId = 3 };
                later.Guns.Add(new InventoryItemState { PickupId = 3, Ammo = 40 });
                GameplaySyncManager.Instance.RecordInventory(later);
                // After revision 2 alone the passive is still held.
                if (revision == 2) Assert.Contains(body.passiveItems, p => p != null && p.PickupObjectId == 30);
            }
            // One frame passes after revision 3 before the removal is checked.
            EngineLoop.Frame();
            Assert.DoesNotContain(body.passiveItems, p => p != null && p.PickupObjectId == 30);
        }
        finally
        {
            // Removes the body and its inventory record so no remote player is left for later
            // tests.
            PlayerManager.Instance.RemoveRemotePlayer(other);
            GameplaySyncManager.Instance.RemovePlayer(other);
            EngineLoop.Frame();
        }
    }
}
