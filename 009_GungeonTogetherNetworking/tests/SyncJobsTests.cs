/*
 * Runs world, event and gameplay sync against a booted game in one process. A client sent to a
 * floor whose layout hash does not match is moved there, warned and disconnected. Host
 * interactions and breaks are applied locally, and a client's chest opened through the host spends
 * the shared key. Remote aim, ground pickups, modded-item keys, blanks, active items and beams are
 * replayed. Each test drives the engine itself through EngineLoop.Frame, and its finally block
 * removes the remote players, network state or objects it created, so later tests start from the
 * same booted state.
 */
using System;
using System.Reflection;
using GungeonTogether.Networking;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Sync;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>Sync jobs that no other test reaches, in one process with the stand-in's game booted.</summary>
public class SyncJobsTests
{
    [Fact]
    public void ClientOnAnotherMapThanTheHostIsWarnedAndDisconnected()
    {
        GameplayRulesTests.BootedPlayer();
        var net = NetworkManager.Instance;
        net.StartClient(76561190000000999UL);
        try
        {
            // The host's floor, with a layout hash that this side's build of it does not give.
            WorldSyncManager.Instance.ApplyWorldState(new WorldStatePacket { IsFoyer = false, FloorIndex = 1, LevelName = "tt_castle", RunSeed = 4242, LayoutHash = 1 });
            // Thirty seconds bound the wait. The loop ends early once the manager leaves client
            // mode, which is the disconnect this test expects.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            bool onHostFloor = false;
            while (net.IsClient && DateTime.UtcNow < deadline)
            {
                EngineLoop.Frame();
                // The check is sampled every frame and OR-ed in, because the floor change only has
                // to happen at some point before the disconnect, not still hold at the end.
                onHostFloor |= ETGReflectionHelper.GetCurrentLevelName() == "tt_castle" && ETGReflectionHelper.GetCurrentRunSeed() == 4242;
                System.Threading.Thread.Sleep(5);
            }
            Assert.True(onHostFloor);
            Assert.False(net.IsClient);
            // _warning is private and is read by reflection, so renaming that field breaks this
            // test at run time rather than at compile time.
            string warning = (string)typeof(WorldSyncManager).GetField("_warning", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(WorldSyncManager.Instance);
            // Only a fragment of the warning is matched, so the rest of the message can change
            // without failing the test.
            Assert.Contains("Harita host ile aynı değil", warning);
        }
        finally { net.Shutdown(); }
    }

    /// <summary>The booted player on the first floor: interactions are synchronised there, not in the foyer.</summary>
    private static PlayerController FloorPlayer()
    {
        GameplayRulesTests.BootedPlayer();
        if (ETGReflectionHelper.IsInFoyer()) GameManager.Instance.LoadCustomLevel("tt_castle");
        // At most 200 frames are run, stopping as soon as loading has finished, the foyer has been
        // left and a primary player exists. The assert below fails the test if that never happens.
        for (int i = 0; i < 200 && (GameManager.Instance.IsLoadingLevel || ETGReflectionHelper.IsInFoyer() || GameManager.Instance.PrimaryPlayer == null); i++) EngineLoop.Frame();
        Assert.False(ETGReflectionHelper.IsInFoyer());
        return GameManager.Instance.PrimaryPlayer;
    }

    [Fact]
    public void InteractionAndBreakFromTheHostAreAppliedHere()
    {
        PlayerController player = FloorPlayer();
        // The two chests are spawned in the player's room, 2 units to the right and 2 to the left,
        // so that lookups by position can tell them apart.
        Chest opened = Chest.Spawn(Chest.Prefab, player.CenterPosition + new Vector2(2f, 0f), player.CurrentRoom, true);
        Chest broken = Chest.Spawn(Chest.Prefab, player.CenterPosition + new Vector2(-2f, 0f), player.CurrentRoom, true);
        var events = WorldEventSyncManager.Instance;
        // The packet names the target only by type name and position. Asserting that the first
        // chest is open and the second is not shows the lookup matches on position.
        events.ApplyInteraction(new InteractableUsedPacket { PlayerId = GungeonTogether.Networking.Steam.SteamReflectionHelper.GetLocalSteamId(), ObjectType = typeof(Chest).FullName, Position = opened.transform.position });
        Assert.True(opened.IsOpen);
        Assert.False(broken.IsOpen);
        // A break packet for a MajorBreakable at the second chest's position destroys that chest's
        // majorBreakable.
        events.ApplyBreak(new BreakableStatePacket { ObjectType = typeof(MajorBreakable).FullName, Position = broken.transform.position });
        Assert.True(broken.majorBreakable.IsDestroyed);
    }

    [Fact]
    public void ClientsChestOpenedThroughTheHostTakesTheSharedKeyAndKeepsTheMoney()
    {
        PlayerController player = FloorPlayer();
        const ulong other = 76561190000000666UL;
        var net = NetworkManager.Instance;
        net.StartHost();
        try
        {
            // JoinedBody returns a body for the other player's id on this host. The finally block
            // removes it again.
            PlayerController body = GameplayRulesTests.JoinedBody(other, player);
            // The shared count is the host's player's; the client's body holds a stale wallet.
            player.carriedConsumables.Currency = 18;
            player.carriedConsumables.KeyBullets = 2;
            body.carriedConsumables.Currency = 0;
            body.carriedConsumables.KeyBullets = 1;
            Chest chest = Chest.Spawn(Chest.Prefab, player.CenterPosition + new Vector2(0f, 2f), player.CurrentRoom, true);
            // The packet goes through the host's receive path as if the other player had sent it,
            // so the host opens the chest on that player's behalf.
            PacketRouter.OnHostReceive(net.Host, other, new InteractableUsedPacket { PlayerId = other, ObjectType = typeof(Chest).FullName, Position = chest.transform.position });
            Assert.True(chest.IsOpen);
            // Worked numbers: the host's player starts with 18 money and 2 keys. After the open,
            // money is still 18 and keys drop to 1, while the body's own key count stays at 1. So
            // the key came from the shared count and the money was not spent.
            Assert.Equal(18, player.carriedConsumables.Currency);
            Assert.Equal(1, player.carriedConsumables.KeyBullets);
            Assert.Equal(1, body.carriedConsumables.KeyBullets);
        }
        finally
        {
            PlayerManager.Instance.RemoveRemotePlayer(other);
            net.Shutdown();
            // A frame is run after cleanup so any deferred removal is processed before the next
            // test.
            EngineLoop.Frame();
        }
    }

    [Fact]
    public void OtherPlayersBodyAimsWhereThatPlayerAimsNotWhereItFaces()
    {
        PlayerController player = GameplayRulesTests.BootedPlayer();
        const ulong other = 76561190000000555UL;
        try
        {
            // Standing, facing right, aiming up: what this side sends is read as the other player's.
            player.specRigidbody.Velocity = Vector2.zero;
            // The aim is forced up while the body faces right, so aim and facing differ and the
            // test can tell which one the remote body copies.
            player.ForceStaticFaceDirection(Vector2.up);
            // CapturePosition is private and is reached by reflection, so its name and its single
            // PlayerController parameter must stay as they are.
            var capture = typeof(PlayerManager).GetMethod("CapturePosition", BindingFlags.NonPublic | BindingFlags.Instance);
            var sent = (PlayerPositionPacket)capture.Invoke(PlayerManager.Instance, new object[] { player });
            // FlipX stays false even though the aim points up, which shows the packet carries
            // facing and aim separately.
            Assert.False(sent.FlipX);
            // Rewriting the id makes the local capture arrive as the other player's update, so
            // ApplyPosition creates a remote body for it.
            sent.PlayerId = other;
            PlayerManager.Instance.ApplyPosition(sent);
            // The remote body can take several frames to appear, so up to 60 frames are run. One
            // more frame follows so that an update has used the applied aim.
            for (int i = 0; i < 60 && PlayerManager.Instance.GetRemotePlayerController(other) == null; i++) EngineLoop.Frame();
            EngineLoop.Frame();
            Assert.Equal(Vector2.up, PlayerManager.Instance.GetRemotePlayerController(other).AimDirection);
        }
        finally
        {
            PlayerManager.Instance.RemoveRemotePlayer(other);
            EngineLoop.Frame();
        }
    }

    [Fact]
    public void HostsGroundItemsAppearHereOneForEachAndLeaveWithIt()
    {
        PlayerController player = GameplayRulesTests.BootedPlayer();
        Vector2 at = player.CenterPosition + new Vector2(4f, 0f);
        var gameplay = GameplaySyncManager.Instance;
        // Only currency pickups with a DebrisObject are counted. Comparing against the earlier
        // count means coins that already existed do not affect the result.
        int Coins() => Array.FindAll(UnityEngine.Object.FindObjectsOfType<CurrencyPickup>(), c => c.GetComponent<DebrisObject>() != null).Length;
        int before = Coins();
        try
        {
            // Three coins of one kind dropped close together stay three here.
            for (int id = 1; id <= 3; id++)
                gameplay.ApplyGroundPickupSpawn(new GroundPickupSpawnPacket { WorldObjectId = 900 + id, PickupId = PickupObjectDatabase.CoinIdBase, Position = at + new Vector2(0.2f * id, 0f), Present = true });
            // One frame is run before each count so the coins that were spawned or removed are in
            // place.
            EngineLoop.Frame();
            Assert.Equal(before + 3, Coins());
            // Present false with only a WorldObjectId removes the coin created for 902, the middle
            // of the three. One coin leaves, so the count becomes before + 2.
            gameplay.ApplyGroundPickupSpawn(new GroundPickupSpawnPacket { WorldObjectId = 902, Present = false });
            EngineLoop.Frame();
            Assert.Equal(before + 2, Coins());
        }
        finally
        {
            // ClearNetworkState drops the sync state, and the loop destroys every ground coin,
            // including any that were there before the test.
            gameplay.ClearNetworkState();
            foreach (var coin in UnityEngine.Object.FindObjectsOfType<CurrencyPickup>()) if (coin.GetComponent<DebrisObject>() != null) UnityEngine.Object.Destroy(coin.gameObject);
            EngineLoop.Frame();
        }
    }

    [Fact]
    public void ModdedItemsTravelByAKeyThatBothSidesResolve()
    {
        // Item 30 is registered under two mod keys, so GetPickupKey has to choose between them the
        // same way on every machine.
        PickupObject scope = PickupObjectDatabase.GetById(30);
        ETGMod.Databases.Items.Add("zz_mod:scope", scope);
        ETGMod.Databases.Items.Add("aa_mod:scope", scope);
        try
        {
            // Several keys for one item: the ordinally smallest is sent, and it resolves whatever the id.
            Assert.Equal("aa_mod:scope", ModCompatibility.GetPickupKey(scope));
            // The id 999 does not match the item, yet the key still resolves it, so a key known to
            // both sides takes precedence over the numeric id.
            Assert.Same(scope, ModCompatibility.ResolvePickup("aa_mod:scope", 999));
            Assert.Same(PickupObjectDatabase.GetById(20), ModCompatibility.ResolvePickup("", 20));
        }
        finally
        {
            // Both keys are removed so that later tests see the item database without them.
            ETGMod.Databases.Items.ModItemMap.Remove("zz_mod:scope");
            ETGMod.Databases.Items.ModItemMap.Remove("aa_mod:scope");
        }
    }

    [Fact]
    public void RemoteBlankAndActiveItemAreReplayedOnTheOtherPlayersBody()
    {
        PlayerController player = GameplayRulesTests.BootedPlayer();
        const ulong other = 76561190000000888UL;
        try
        {
            PlayerController body = GameplayRulesTests.JoinedBody(other, player);
            int usedBlanks = 0, usedItems = 0;
            // Counting handlers on the body's own events show that the blank and the item use are
            // replayed through the body's hooks, not just recorded.
            body.OnUsedBlank += (p, left) => usedBlanks++;
            body.OnUsedPlayerItem += (p, item) => usedItems++;

            // The packet's RemainingBlanks of 1 becomes the body's Blanks count, as the assert
            // below checks.
            GameplaySyncManager.Instance.ApplyRemoteBlankUsed(new PlayerBlankUsedPacket { PlayerId = other, RemainingBlanks = 1 });
            Assert.Equal(1, usedBlanks);
            Assert.Equal(1, body.Blanks);

            // The body must own item 20 before a use of it can be replayed, so it is given one
            // first.
            LootEngine.GivePrefabToPlayer(PickupObjectDatabase.GetById(20).gameObject, body);
            PlayerItem item = body.activeItems.Find(i => i != null && i.PickupObjectId == 20);
            Assert.NotNull(item);
            GameplaySyncManager.Instance.ApplyRemoteItemUsed(new PlayerItemUsedPacket { PlayerId = other, PickupId = item.PickupObjectId });
            Assert.Equal(1, usedItems);
        }
        finally
        {
            PlayerManager.Instance.RemoveRemotePlayer(other);
            // The player manager and the gameplay sync each keep state for this id, so both are
            // told to drop it.
            GameplaySyncManager.Instance.RemovePlayer(other);
            EngineLoop.Frame();
        }
    }

    [Fact]
    public void BeamHeldByThePlayerEndsOnReleaseAndARemoteBeamIsShownWithoutDamage()
    {
        PlayerController player = GameplayRulesTests.BootedPlayer();
        Gun rifle = player.inventory.AllGuns.Find(g => g.PickupObjectId == PickupObjectDatabase.BeamGunId);
        BeamController held = null;
        // PostProcessBeam hands over each beam the player creates. The handler keeps the latest
        // one so the test can watch it end.
        Action<BeamController> seen = b => held = b;
        player.PostProcessBeam += seen;
        try
        {
            Assert.True(rifle.Attack(Vector2.right));
            Assert.Same(rifle, held.Gun);
            // The trigger is let go: the beam ends on its own.
            for (var until = DateTime.UtcNow.AddSeconds(0.5); DateTime.UtcNow < until; System.Threading.Thread.Sleep(5)) EngineLoop.Frame();
            // This uses == rather than Assert.Null. The reference is never cleared, so the check
            // relies on UnityEngine.Object's equality treating a destroyed object as null.
            Assert.True(held == null);
        }
        finally { player.PostProcessBeam -= seen; }

        // The same packet object is sent twice: first with Active true to show the beam, then with
        // Active false to end it.
        var packet = new PlayerBeamStatePacket { PlayerId = 76561190000000777UL, BeamId = 1, GunId = PickupObjectDatabase.BeamGunId, ProjectileName = "BeamRay", Origin = player.CenterPosition, Direction = Vector2.up, DamageModifier = 1f, Active = true };
        GameplaySyncManager.Instance.ApplyRemoteBeam(packet, false);
        BeamController shown = UnityEngine.Object.FindObjectOfType<BeamController>();
        Assert.Equal(packet.Origin, shown.Origin);
        // Although the packet sends a DamageModifier of 1, the shown beam has 0 and does not hit
        // enemies.
        Assert.Equal(0f, shown.DamageModifier);
        Assert.False(shown.HitsEnemies);
        packet.Active = false;
        GameplaySyncManager.Instance.ApplyRemoteBeam(packet, false);
        // A frame passes before the final check so the ended beam has been removed.
        EngineLoop.Frame();
        Assert.Null(UnityEngine.Object.FindObjectOfType<BeamController>());
    }
}
