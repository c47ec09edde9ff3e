/*
 * Draws a remote player as a tk2d sprite by buffering incoming LanPlayerState frames and blending
 * between two of them on each LateUpdate. Apply pushes frames stamped with their sequence, sender
 * time and arrival time. LateUpdate samples the buffer at the current time, resolves the sprite
 * collection named by the older frame, then sets the sprite, position, rotation, scale, height and
 * flip. RenderedFrames and DistanceMoved record how much has been drawn.
 */
using System.Collections.Concurrent;
using GungeonTogether.Lan;
using UnityEngine;

namespace GungeonTogether.Networking {
    public sealed class RemotePlayerAvatar : MonoBehaviour {
        private readonly SnapshotBuffer<LanPlayerState> frames = new SnapshotBuffer<LanPlayerState>(SnapshotBuffer<LanPlayerState>.DefaultDelay, false);
        private tk2dSprite sprite;
        private string collectionKey;
        private tk2dSpriteCollectionData collection;
        private Vector3 firstPosition;
        public int RenderedFrames { get; private set; }
        public float DistanceMoved { get; private set; }
        public string CollectionName { get { return collection == null ? "" : collection.name; } }
        /// <summary>
        /// The avatar shows nothing until frames arrive. Its first drawn position comes from the
        /// sampled frames.
        /// </summary>
        public static RemotePlayerAvatar Create(ulong peer, Vector2 position, float rotation) {
            return new GameObject("GT_FoyerPeer_" + peer.ToString()).AddComponent<RemotePlayerAvatar>();
        }
        public void Apply(LanPlayerState state) {
            frames.Push(state, state.Sequence, state.SentAt, Time.realtimeSinceStartup);
        }
        /// <summary>
        /// For callers that send bare positions (0.2.2): stamped on arrival and drawn with the local
        /// player's collection, which those callers have checked matches the sender's.
        /// </summary>
        public void Apply(Vector2 position, float rotation, bool flipX, int spriteId) {
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // bareSequence increments on every call, so these frames carry distinct, rising
            // sequence numbers.
            Apply(new LanPlayerState { InFoyer = true, X = position.x, Y = position.y, Rotation = rotation, FlipX = flipX, SpriteId = spriteId,
                Collection = local != null && local.sprite != null ? local.sprite.Collection.name : "", Sequence = ++bareSequence, SentAt = Time.realtimeSinceStartup });
        }
        private uint bareSequence;
        private void LateUpdate() {
            LanPlayerState older, newer; float alpha;
            if (!frames.Sample(Time.realtimeSinceStartup, out older, out newer, out alpha)) return;
            // The key combines the older frame's GUID and name, so the scan of all loaded
            // collections runs only when that pair changes.
            string key = older.CollectionGuid + "|" + older.Collection;
            if (collection == null || collectionKey != key) {
                NativeWorld.CharacterPrefab(older.Character);
                collection = FindCollection(older); collectionKey = key;
            }
            // With no collection or an out-of-range sprite id, the frame is skipped and the last
            // transform stays.
            if (collection == null || older.SpriteId >= collection.spriteDefinitions.Length) return;
            if (sprite == null) sprite = gameObject.AddComponent<tk2dSprite>();
            if (sprite.Collection != collection || sprite.spriteId != older.SpriteId) sprite.SetSprite(collection, older.SpriteId);
            Vector3 from = new Vector3(older.X, older.Y, older.Z);
            Vector3 to = new Vector3(newer.X, newer.Y, newer.Z);
            // Blends only when the two frames are under 8 units apart (squared distance 64). A
            // 10-unit jump snaps to the older frame instead of sliding.
            transform.position = (to - from).sqrMagnitude < 64f ? Vector3.Lerp(from, to, alpha) : from;
            if (RenderedFrames == 0) firstPosition = transform.position;
            ++RenderedFrames;
            // Largest distance from the first drawn position reached so far.
            DistanceMoved = Mathf.Max(DistanceMoved, Vector3.Distance(firstPosition, transform.position));
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.LerpAngle(older.Rotation, newer.Rotation, alpha));
            transform.localScale = new Vector3(older.ScaleX, older.ScaleY, 1f);
            sprite.HeightOffGround = older.Height;
            sprite.FlipX = older.FlipX;
        }
        /// <summary>
        /// A GUID, when present, is the only match key. Otherwise a collection matches by name or
        /// spriteCollectionName. The fallback loads by GUID and turns any exception into null.
        /// </summary>
        private static tk2dSpriteCollectionData FindCollection(LanPlayerState state) {
            foreach (tk2dSpriteCollectionData data in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
                if ((!string.IsNullOrEmpty(state.CollectionGuid) && data.spriteCollectionGUID == state.CollectionGuid)
                    || (string.IsNullOrEmpty(state.CollectionGuid)
                        && (data.name == state.Collection || data.spriteCollectionName == state.Collection)))
                    return data.inst;
            if (!string.IsNullOrEmpty(state.CollectionGuid)) try {
                    return tk2dSystem.LoadResourceByGUID<tk2dSpriteCollectionData>(state.CollectionGuid);
                } catch {}
            return null;
        }
    }
}
