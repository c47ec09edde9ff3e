/*
 * Boots the game world, then checks that EnsureCultist makes the CoopCultist the second player and
 * returns the same player on a repeat call. It also checks that a RemotePlayerAvatar renders,
 * follows each position passed to Apply, takes the local player's sprite collection and shows a
 * flipped sprite.
 */
using GungeonTogether.Lan;
using GungeonTogether.Networking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    public class CultistAndAvatarTests
    {
        [Fact]
        public void PlayerTwoIsTheCultistAndTheFoyerAvatarFollowsBarePositions()
        {
            try
            {
                HostWorldTests.Boot();
                PlayerController cultist = NativeWorld.EnsureCultist();
                Assert.Same(cultist, GameManager.Instance.SecondaryPlayer);
                Assert.Equal("CoopCultist", cultist.characterIdentity.ToString());
                Assert.Same(cultist, NativeWorld.EnsureCultist());
                PlayerController local = GameManager.Instance.PrimaryPlayer;
                RemotePlayerAvatar avatar = RemotePlayerAvatar.Create(2UL, new Vector2(1, 1), 0f);
                // Passing the local player's sprite id and true, which the test later reads back
                // as FlipX.
                avatar.Apply(new Vector2(5, 6), 0f, true, local.sprite.spriteId);
                Assert.True(HostWorldTests.Frames(() => avatar.RenderedFrames > 0, 2));
                // Applying (7, 6) each frame must bring the avatar's x past 6.9 within 2 seconds.
                Assert.True(HostWorldTests.Frames(() => { avatar.Apply(new Vector2(7, 6), 0f, true, local.sprite.spriteId); return avatar.transform.position.x > 6.9f; }, 2));
                Assert.Equal(local.sprite.Collection.name, avatar.CollectionName);
                Assert.True(avatar.GetComponent<tk2dSprite>().FlipX);
            }
            finally { EngineLoop.Shutdown(); }
        }
    }
}
