using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan {
	/// Presents host-authoritative room goop and interaction text through local
	/// cosmetic objects; neither path funnels through the generic game-object
	/// mirror or allocates authoritative game objects on the guest.
	internal sealed class ScenePresentation : IDisposable {
		/// <summary>
		/// Null whenever the plugin has not been created yet, so every static patch below reads the
		/// session through this guard.
		/// </summary>
		private static DungeonSession Session => DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
		/// <summary>
		/// Host-side capture hooks record only while this machine hosts a run that is in the
		/// Running phase.
		/// </summary>
		private static bool Host => Session != null && Session.IsHost && Session.Phase == DungeonSession.RunPhase.Running;
		private static bool Mirror => Session != null && Session.Mirroring;
		private static readonly FieldInfo GoopCells = AccessTools.Field(typeof(DeadlyDeadlyGoopManager), "m_goopedCells");
		private static readonly FieldInfo GoopPositions = AccessTools.Field(typeof(DeadlyDeadlyGoopManager), "m_goopedPositions");
		private static readonly FieldInfo Boxes = AccessTools.Field(typeof(TextBoxManager), "extantTextBoxMap");
		private static readonly FieldInfo BoxPosition = AccessTools.Field(typeof(TextBoxManager), "m_basePosition");
		private static readonly MethodInfo Rebuild = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "RebuildMeshUvsAndColors");
		private static readonly Type CellType = typeof(DeadlyDeadlyGoopManager).GetNestedType("GoopPositionData", BindingFlags.NonPublic);
		private static readonly FieldInfo CellFire = AccessTools.Field(CellType, "IsOnFire");
		private static readonly FieldInfo CellElectric = AccessTools.Field(CellType, "IsElectrified");
		private static readonly FieldInfo CellFrozen = AccessTools.Field(CellType, "IsFrozen");
		private static readonly FieldInfo CellLife = AccessTools.Field(CellType, "remainingLifespan");
		private static readonly FieldInfo CellFireTime = AccessTools.Field(CellType, "totalOnFireTime");
		private static readonly MethodInfo RemoveCell = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "RemoveGoopedPosition", new Type[] { typeof(IntVector2) });
		private static readonly FieldInfo FireSystem = AccessTools.Field(typeof(DeadlyDeadlyGoopManager), "m_fireSystem");
		private static readonly FieldInfo FireTimer = AccessTools.Field(CellType, "remainingFireTimer");
		private static readonly Dictionary<int, DialogueBox> hostBoxes = new Dictionary<int, DialogueBox>();
		private readonly Dictionary<int, Transform> localBoxes = new Dictionary<int, Transform>();
		private readonly Dictionary<int, string> boxContents = new Dictionary<int, string>();
		private readonly Dictionary<string, GoopDefinition> assets = new Dictionary<string, GoopDefinition>();
		private readonly Dictionary<DeadlyDeadlyGoopManager, HashSet<IntVector2>> ownedCells = new Dictionary<DeadlyDeadlyGoopManager, HashSet<IntVector2>>();
		private static string[] hostResponses;
		private static int hostSpeaker;
		private uint sent, accepted, hurt, damage;
		private bool responsesVisible, loadedGoops;
		private string responseSignature;
		private double next, particleClock;
		internal EffectsState LastState {get;private set;}
		public int SurfaceCount {get;private set;}
		public int TextCount => localBoxes.Count;
		public int HurtEffects {get;private set;}
		public string MovementBlock {get;private set;} = "";
		private bool surfacesInitialized;

			/// Identifies a goop definition by its asset name and texture name.
			private static string Key(GoopDefinition d) {
				return d.name + "|" + (d.goopTexture == null ? "" : d.goopTexture.name);
			}

		/// <summary>
		/// Runs on the host and sends at most one effects snapshot every 0.1 seconds; nothing is
		/// sent while there is no second player.
		/// </summary>
		internal void Capture(int epoch, double now, Action<byte[]> send) {
			if (!NetworkTiming.Due(ref next, now, 0.1)) return;
			PlayerController player = GameManager.Instance.SecondaryPlayer;
			if (player == null) return;
			// Damage is a running counter rather than a flag, so the guest can tell a new hit even
			// when some snapshots are lost.
			EffectsState state = new EffectsState { Epoch = epoch, Sequence = ++sent, Damage = damage,
				Vignette = Pixelator.Instance.vignettePower,
				HostX = GameManager.Instance.PrimaryPlayer.transform.position.x,
				HostY = GameManager.Instance.PrimaryPlayer.transform.position.y,
				BlockReason = player.CurrentInputState + (player.IsInputOverridden ? "; " + InputReasons(player) : ""),
				Fire = Mathf.Clamp01(player.CurrentFireMeterValue), Poison = Mathf.Clamp01(player.CurrentPoisonMeterValue),
				Curse = Mathf.Clamp01(player.CurrentCurseMeterValue), Drain = Mathf.Clamp01(player.CurrentDrainMeterValue),
				Burning = player.IsOnFire,
			};
			// Caps the text at 256 characters so a long list of override reasons cannot inflate
			// every packet.
			if (state.BlockReason.Length > 256) state.BlockReason = state.BlockReason.Substring(0, 256);
			MovementBlock = state.BlockReason;
			foreach (KeyValuePair<IntVector2, DeadlyDeadlyGoopManager> pair in DeadlyDeadlyGoopManager.allGoopPositionMap) {
				if (pair.Value == null) continue;
				if (state.Cells.Count >= EffectsState.MaxCells) break;   // Encode refuses more, which would stop the run
				// Grid cells are a quarter unit wide; 1600 is 40 squared, so only goop within 40
				// units of the second player is sent.
				if ((pair.Key.ToVector2() * 0.25f - player.CenterPosition).sqrMagnitude > 1600f) continue;
				string key = Key(pair.Value.goopDefinition);
				int kind = state.Kinds.IndexOf(key);
				// Kinds is a per-snapshot string table, and each cell stores a byte index into it.
				// Kinds past MaxKinds (32) are left out, since Encode refuses more.
				if (kind < 0 && state.Kinds.Count >= EffectsState.MaxKinds) continue;
				if (kind < 0) { kind = state.Kinds.Count; state.Kinds.Add(key); }
				object value = ((System.Collections.IDictionary)GoopCells.GetValue(pair.Value))[pair.Key];
				// Flag bits are 1 = fire, 2 = electrified, 4 = frozen; Apply and ApplySurfaces
				// decode the same layout.
				if (value != null) state.Cells.Add(new SurfaceCell { X = pair.Key.x, Y = pair.Key.y, Kind = (byte)kind,
					Flags = (byte)(((bool)CellFire.GetValue(value) ? 1 : 0) | ((bool)CellElectric.GetValue(value) ? 2 : 0) | ((bool)CellFrozen.GetValue(value) ? 4 : 0)),
					Life = Mathf.Max(-1, (float)CellLife.GetValue(value)), FireTime = (float)CellFireTime.GetValue(value) });
			}
			// These are the game's own world-parented overhead dialogue objects.  The
			// allocation owner's id keeps one cosmetic object per bubble/choice prompt.
			foreach (KeyValuePair<Transform, GameObject> pair in (Dictionary<Transform, GameObject>)Boxes.GetValue(null)) {
				if (pair.Key == null || pair.Value == null) continue;
				TextBoxManager box = pair.Value.GetComponent<TextBoxManager>();
				DialogueBox description;
				// Only bubbles recorded by the ShowBoxInternal prefix are sent, and bubbles that
				// are already shrinking away are dropped.
				if (box != null && !box.IsScalingDown && hostBoxes.TryGetValue(pair.Key.GetInstanceID(), out description)) { Vector3 p = (Vector3)BoxPosition.GetValue(box); state.Boxes.Add(new DialogueBox { Id = description.Id, Style = description.Style, Text = description.Text, X = p.x, Y = p.y, Z = p.z }); }
			}
			GameUIRoot ui = GameUIRoot.Instance;
			if (ui != null && ui.DisplayingConversationBar && hostResponses != null) {
				state.Speaker = hostSpeaker; state.Responses.AddRange(hostResponses);
				state.Selected = (int)AccessTools.Field(typeof(GameUIRoot), "selectedResponse").GetValue(ui);
			}
#if GT_NATIVE_INTERFACE
			NativeInterface.Capture(state, player);   // 004: labels, boss bars, doors and map rooms
#endif
			send(state.Encode());
		}
		/// <summary>
		/// Lists the keys of the player's private input-override table; if that field cannot be
		/// read, a generic label is returned instead.
		/// </summary>
		private static string InputReasons(PlayerController player) {
			object overriding = AccessTools.Field(typeof(PlayerController), "m_disableInput").GetValue(player);
			FieldInfo overrides = AccessTools.Field(overriding.GetType(), "m_overrides");
			if (overrides == null) return "native input override";
			System.Collections.IDictionary value = overrides.GetValue(overriding) as System.Collections.IDictionary;
			if (value == null) return "native input override";
			List<string> reasons = new List<string>();
			foreach (object reason in value.Keys) reasons.Add(reason.ToString());
			return string.Join(",", reasons.ToArray());
		}
		internal void Damaged() { damage++; }

		internal void Apply(EffectsState state) {
			// Sequence 0 means nothing has been accepted yet, so the first snapshot is always
			// taken, whatever its number.
			if (!Wire.Newer(state.Sequence, accepted) && accepted != 0) return;
			accepted = state.Sequence; MovementBlock = state.BlockReason;
			// Hurt effects play once for each change in the host's damage counter, not once for
			// each packet that carries it.
			if (Wire.Newer(state.Damage, hurt)) {
				if (Pixelator.Instance != null) Pixelator.Instance.HandleDamagedVignette(Vector2.zero);
				Session.Audio.PlayHurt(GameManager.Instance.PrimaryPlayer, Session.GuestCharacter);
				HurtEffects++;
			}
			hurt = state.Damage; LastState = state;
			PlayerController guestBody = GameManager.Instance.SecondaryPlayer;
			if (guestBody != null) {
				ClientSimulationGuard.MovePlaceholder(guestBody, new Vector2(state.HostX, state.HostY));
				Dungeonator.RoomHandler room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(
					new IntVector2((int)Math.Floor(state.HostX), (int)Math.Floor(state.HostY)));
				if (room != null) ClientSimulationGuard.UpdatePlaceholderRoom(guestBody, room);
			}
			// The 0.001 threshold keeps the vignette from being pushed again on every snapshot
			// when the value has not changed.
			if (Pixelator.Instance != null && Math.Abs(Pixelator.Instance.vignettePower - state.Vignette) > .001f) {
				Pixelator.Instance.vignettePower = state.Vignette; Pixelator.Instance.SetVignettePower(state.Vignette);
			}
			ApplySurfaces(state);
			HashSet<int> wanted = new HashSet<int>();
			foreach (DialogueBox description in state.Boxes) {
				wanted.Add(description.Id);
				Transform parent;
				if (!localBoxes.TryGetValue(description.Id, out parent)) {
					GameObject box = new GameObject("GT_Dialogue"); box.AddComponent<NetworkPresentationAsset>();
					parent = box.transform; localBoxes.Add(description.Id, parent);
				}
				parent.position = new Vector3(description.X, description.Y, description.Z);
				// Style is part of the key, so a change in text or in style shows the bubble
				// again. A bubble the game has cleared locally is also reshown.
				string contents = description.Style + "\n" + description.Text;
				string existing;
				if (!boxContents.TryGetValue(description.Id, out existing) || existing != contents || !TextBoxManager.HasTextBox(parent)) {
					AccessTools.Method(typeof(TextBoxManager), "ShowBoxInternal").Invoke(null, new object[] {
						parent.position, parent, -1f, description.Text, description.Style,
						description.Style == "InfoBox" ? .25f : .5f, "", true, TextBoxManager.BoxSlideOrientation.NO_ADJUSTMENT, false, false });
					boxContents[description.Id] = contents;
				}
			}
			// Bubbles missing from this snapshot are destroyed. Ids are gathered first because
			// localBoxes cannot be changed while it is being enumerated.
			List<int> removed = new List<int>();
			foreach (int id in localBoxes.Keys) if (!wanted.Contains(id)) removed.Add(id);
			foreach (int id in removed) { if (localBoxes[id] != null) { TextBoxManager.ClearTextBox(localBoxes[id]); UnityEngine.Object.Destroy(localBoxes[id].gameObject); } localBoxes.Remove(id); boxContents.Remove(id); }
			GameUIRoot ui = GameUIRoot.Instance;
			string signature = string.Join("\n", state.Responses.ToArray());
			if (state.Responses.Count > 0) {
				// The conversation bar is rebuilt only when the response list changes, but the
				// highlighted choice is updated every snapshot.
				if (!responsesVisible || responseSignature != signature)
					ui.ConversationBar.ShowBar(state.Speaker == 1 ? GameManager.Instance.SecondaryPlayer : GameManager.Instance.PrimaryPlayer, state.Responses.ToArray());
				ui.ConversationBar.SetSelectedResponse(state.Selected);
				responsesVisible = true; responseSignature = signature;
				// Every show and hide passes the same "GT_NetworkDialogue" reason, so hiding
				// reverses exactly what showing did.
				ui.ToggleLowerPanels(false, false, "GT_NetworkDialogue");
			} else if (responsesVisible) {
				ui.ConversationBar.HideBar(); ui.ToggleLowerPanels(true, false, "GT_NetworkDialogue"); responsesVisible = false;
			}
		}
		/// <summary>
		/// Searches the cache, then every loaded GoopDefinition, then two shared bundles. If the
		/// key is still not found, this throws and aborts the whole surface apply.
		/// </summary>
		private GoopDefinition Resolve(string key) {
			GoopDefinition value;
			if (assets.TryGetValue(key, out value) && value != null) return value;
			foreach (GoopDefinition loaded in Resources.FindObjectsOfTypeAll<GoopDefinition>())
				if (loaded != null) assets[Key(loaded)] = loaded;
				// Fall back to the shared asset bundles, once per session.
			if (!assets.TryGetValue(key, out value) && !loadedGoops) {
				loadedGoops = true;
				foreach (string bundle in new[] { "shared_auto_001", "shared_auto_002" }) {
					AssetBundle loadedBundle = ResourceManager.LoadAssetBundle(bundle);
					if (loadedBundle == null) continue;
					foreach (GoopDefinition asset in loadedBundle.LoadAllAssets<GoopDefinition>())
						if (asset != null) assets[Key(asset)] = asset;
				}
				assets.TryGetValue(key, out value);
			}
			if (value == null) throw new IOException("Missing local goop asset: " + key);
			return value;
		}

		/// <summary>
		/// Makes the guest's goop match the host snapshot: it adds or updates listed cells, removes
		/// cells this class placed before that are no longer listed, then rebuilds the affected
		/// chunks.
		/// </summary>
		private void ApplySurfaces(EffectsState state) {
			Dictionary<DeadlyDeadlyGoopManager, HashSet<IntVector2>> target = new Dictionary<DeadlyDeadlyGoopManager, HashSet<IntVector2>>();
			Dictionary<DeadlyDeadlyGoopManager, HashSet<IntVector2>> dirty = new Dictionary<DeadlyDeadlyGoopManager, HashSet<IntVector2>>();
			if (!surfacesInitialized) {
				// Clear any locally created goop before the first host state is applied.
				surfacesInitialized = true;
				// The map is copied because RemoveGoopedPosition changes allGoopPositionMap during
				// the loop.
				foreach (KeyValuePair<IntVector2, DeadlyDeadlyGoopManager> old in new Dictionary<IntVector2, DeadlyDeadlyGoopManager>(DeadlyDeadlyGoopManager.allGoopPositionMap)) {
					if (old.Value == null) continue;
					RemoveCell.Invoke(old.Value, new object[] { old.Key });
					Mark(dirty, old.Value, old.Key);
				}
			}
			foreach (SurfaceCell cell in state.Cells) {
				DeadlyDeadlyGoopManager manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(Resolve(state.Kinds[cell.Kind]));
				IntVector2 pos = new IntVector2(cell.X, cell.Y);
				if (!target.ContainsKey(manager)) target.Add(manager, new HashSet<IntVector2>());
				target[manager].Add(pos);
				System.Collections.IDictionary cells = (System.Collections.IDictionary)GoopCells.GetValue(manager);
				HashSet<IntVector2> positions = (HashSet<IntVector2>)GoopPositions.GetValue(manager);
				object value = cells[pos];
				if (value == null) { value = Activator.CreateInstance(CellType, new object[] { pos, cells, cell.Life }); cells.Add(pos, value); positions.Add(pos); }
				CellFire.SetValue(value, (cell.Flags & 1) != 0);
				CellElectric.SetValue(value, (cell.Flags & 2) != 0);
				CellFrozen.SetValue(value, (cell.Flags & 4) != 0);
				CellLife.SetValue(value, cell.Life);
				CellFireTime.SetValue(value, cell.FireTime);
				// The native per-tile fire timer does not run while mirroring, so it is
				// advanced here from wall time.
				if ((cell.Flags & 1) != 0 && cell.X % 2 == 0 && cell.Y % 2 == 0) {
					float timer = (float)FireTimer.GetValue(value) - (float)(Time.realtimeSinceStartup - particleClock);
					if (timer <= 0f) {
						if (FireSystem.GetValue(manager) == null) AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "InitializeParticleSystems").Invoke(manager, null);
						ParticleSystem smoke = (ParticleSystem)FireSystem.GetValue(manager);
						// Z is set from Y, matching the depth-by-height sorting used for the rest
						// of the scene.
						Vector3 at = new Vector3(cell.X*0.25f + .125f, cell.Y*0.25f + .125f, cell.Y*0.25f + .125f);
						// Each burning tile receives a short, independently timed puff.
						ParticleSystem.EmitParams puff = default(ParticleSystem.EmitParams);
						puff.position = at; puff.velocity = Vector3.zero; puff.startSize = smoke.main.startSizeMultiplier; puff.startLifetime = 1f; puff.startColor = smoke.main.startColor.color;
						// Resets the timer so the next puff comes about 0.8 seconds of wall time
						// later.
						smoke.Emit(puff, 1); timer = .8f;
					}
					FireTimer.SetValue(value, timer);
				}
				// Overwrites the global owner of this position, so the cell belongs to the manager
				// the host chose.
				DeadlyDeadlyGoopManager.allGoopPositionMap[pos] = manager;
				Mark(dirty, manager, pos);
			}
			foreach (KeyValuePair<DeadlyDeadlyGoopManager, HashSet<IntVector2>> owned in ownedCells) {
				if (owned.Key == null) continue;
				foreach (IntVector2 old in owned.Value) {
					if (!target.ContainsKey(owned.Key) || !target[owned.Key].Contains(old)) {
						DeadlyDeadlyGoopManager existing;
						DeadlyDeadlyGoopManager.allGoopPositionMap.TryGetValue(old, out existing);
						RemoveCell.Invoke(owned.Key, new object[] { old });
						// Removing a cell can clear the global map entry even when another manager
						// owns the position, so that other owner is restored.
						if (existing != null && existing != owned.Key) DeadlyDeadlyGoopManager.allGoopPositionMap[old] = existing;
						Mark(dirty, owned.Key, old);
					}
				}
			}
			// Becomes the ownership set for the next apply. Only cells listed in a snapshot are
			// ever removed later.
			ownedCells.Clear();
			foreach (KeyValuePair<DeadlyDeadlyGoopManager, HashSet<IntVector2>> next in target) ownedCells.Add(next.Key, next.Value);
			foreach (KeyValuePair<DeadlyDeadlyGoopManager, HashSet<IntVector2>> chunk in dirty)
				foreach (IntVector2 pos in chunk.Value) Rebuild.Invoke(chunk.Key, new object[] { pos.x, pos.y });
			SurfaceCount = state.Cells.Count; particleClock = Time.realtimeSinceStartup;
		}
		private static void Mark(Dictionary<DeadlyDeadlyGoopManager, HashSet<IntVector2>> dirty, DeadlyDeadlyGoopManager manager, IntVector2 pos) {
			if (!dirty.ContainsKey(manager)) dirty.Add(manager, new HashSet<IntVector2>());
			// The divisor is CHUNK_SIZE * 4, so a chunk spans that many quarter-unit cells. With
			// CHUNK_SIZE 8, cell (70, 3) marks chunk (2, 0).
			int chunk = (int)AccessTools.Field(typeof(DeadlyDeadlyGoopManager), "CHUNK_SIZE").GetValue(manager) * 4;
			dirty[manager].Add(new IntVector2(pos.x / chunk, pos.y / chunk));
		}
		public void Dispose() {
			foreach (Transform box in localBoxes.Values) if (box != null) { TextBoxManager.ClearTextBox(box); UnityEngine.Object.Destroy(box.gameObject); }
			foreach (KeyValuePair<DeadlyDeadlyGoopManager, HashSet<IntVector2>> cells in ownedCells)
				if (cells.Key != null) foreach (IntVector2 pos in cells.Value) RemoveCell.Invoke(cells.Key, new object[] { pos });
			localBoxes.Clear(); boxContents.Clear(); ownedCells.Clear(); assets.Clear(); LastState = null; surfacesInitialized = false;
			if (responsesVisible && GameUIRoot.Instance != null) { GameUIRoot.Instance.ConversationBar.HideBar(); GameUIRoot.Instance.ToggleLowerPanels(true, false, "GT_NetworkDialogue"); }
			responsesVisible = false; accepted = hurt = damage = 0; next = 0;
			// Each run is independent. A joiner keeps its presentation singleton alive
			// between runs; stale host predecessor goop or text can otherwise swallow
			// the first local presses of the next run.
			if (Session == null || Session.IsHost) { hostBoxes.Clear(); hostResponses = null; }
		}

		[HarmonyPatch(typeof(TextBoxManager), "ShowBoxInternal")]
		private static class TextCreated { static void Prefix(Vector3 worldPosition, Transform parent, string text, string prefabName) { if (Host && parent != null && EffectsState.ValidStyle(prefabName)) hostBoxes[parent.GetInstanceID()] = new DialogueBox { Id = parent.GetInstanceID(), Style = prefabName, Text = text, X = worldPosition.x, Y = worldPosition.y, Z = worldPosition.z }; } }
		[HarmonyPatch(typeof(GameUIRoot), nameof(GameUIRoot.DisplayPlayerConversationOptions), new Type[] { typeof(PlayerController), typeof(string[]) })]
		private static class ResponsesCreated { static void Postfix(PlayerController interactingPlayer, string[] responses, bool __result) { if (Host && __result) { hostResponses = responses == null ? new string[0] : (string[])responses.Clone(); hostSpeaker = interactingPlayer.PlayerIDX; } } }
		[HarmonyPatch(typeof(HealthHaver), nameof(HealthHaver.ApplyDamageDirectional))]
		private static class Hurt {
			/// <summary>
			/// Health plus armor is compared before and after the call, so only real loss counts;
			/// blocked or zero damage does not.
			/// </summary>
			static void Prefix(HealthHaver __instance, out float __state) { __state = __instance.GetCurrentHealth() + __instance.Armor; }
			static void Postfix(HealthHaver __instance, float __state) { if (Host && GameManager.Instance.SecondaryPlayer != null && __instance == GameManager.Instance.SecondaryPlayer.healthHaver && __instance.GetCurrentHealth() + __instance.Armor < __state) Session.SceneEffects.Damaged(); }
		}
		// Native goop simulation would apply each surface effect again to the
		// mirrored replica. It remains available for solo/host sessions.
		[HarmonyPatch(typeof(DeadlyDeadlyGoopManager), "LateUpdate")]
		private static class NativeGoopSimulation { static bool Prefix() { return !Mirror; } }
		// Goop harm for the guest's own body remains host state only.
		[HarmonyPatch(typeof(DeadlyDeadlyGoopManager), "ProcessGameActor")]
		private static class NoLocalGoopDamage { static bool Prefix(ref bool __result) { if (!Mirror) return true; __result = false; return false; } }
	}
	internal sealed class NetworkPresentationAsset : MonoBehaviour {}
}
