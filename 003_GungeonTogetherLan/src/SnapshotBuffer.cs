using System;
using System.Collections.Generic;
using UnityEngine;

namespace GungeonTogether.Lan {
	/// Small monotonic delay line for one remote rigidbody. Bad timestamps fail
	/// before mutation; duplicate/out-of-order sequences are ignored gracefully.
	public sealed class SnapshotBuffer<T> where T : class {
		public const double DefaultDelay = .060;
		private sealed class Frame { public T Value; public uint Sequence; public double Time; }
		private readonly List<Frame> frames = new List<Frame>();
		private double delay; private readonly bool adaptive;
		private double playback = double.NegativeInfinity, lastArrival, jitter, offset;
		public int Count => frames.Count;
		public double DelaySeconds => delay;
		/// <summary>
		/// Negative delays are clamped to zero.
		/// </summary>
		public SnapshotBuffer(double delay, bool adaptive = false) { this.delay = Math.Max(0, delay); this.adaptive = adaptive; }
		public bool Push(T value, uint sequence, double sentAt, double receivedAt) {
			if (value == null || !Finite(sentAt) || !Finite(receivedAt) || sentAt < 0) return false;
			if (frames.Count != 0) {
				Frame last = frames[frames.Count - 1];
				// The signed difference handles wraparound: sequence 1 after 0xFFFFFFFF counts as
				// newer. Duplicates and reordered frames return false.
				if (unchecked((int)(sequence - last.Sequence)) <= 0 || sentAt <= last.Time) return false;
				if (adaptive) {
					double interval = sentAt - last.Time;
					// Exponential average with weight 0.1 of how far arrival spacing differs from
					// send spacing.
					jitter += (Math.Abs(receivedAt - lastArrival - interval) - jitter) * .1;
					// Target delay is clamped to between 35 and 90 ms. For example, a 50 ms
					// interval with 5 ms of jitter gives 55 + 10 = 65 ms.
					double target = Math.Max(.035, Math.Min(.090, interval * 1.1 + jitter * 2));
					// Growth is immediate enough to rebridge; shrinkage is slow so one
					// lucky packet cannot push the guest backwards through history.
					delay += (target - delay) * (target > delay ? .35 : .05);
				}
				// Keeps the smallest receive-minus-send gap seen, which is the best estimate of
				// clock offset plus the lowest latency.
				offset = Math.Min(offset, receivedAt - sentAt);
			} else offset = receivedAt - sentAt;
			frames.Add(new Frame { Value = value, Sequence = sequence, Time = sentAt });
			lastArrival = receivedAt;
			// Keeps at most 32 frames, dropping the oldest.
			if (frames.Count > 32) frames.RemoveAt(0);
			return true;
		}
		/// Monotonically consumes history: a delayed stream does not blend outward
		/// through several newer frames, nor does it move backwards when corrected.
		/// Returning false is normal while still filling the playback delay.
		public bool Sample(double now, out T from, out T to, out float blend) {
			from = to = null; blend = 0;
			if (frames.Count == 0 || !Finite(now)) return false;
			// Playback time never decreases, even when the delay or offset grows.
			double target = Math.Max(playback, now - offset - delay);
			// Never render beyond history, but never erase newer snapshots either.
			target = Math.Min(target, frames[frames.Count - 1].Time);
			playback = target;
			// The pivot is always frames[0]; keep that frame until playback crosses it.
			while (frames.Count > 2 && frames[1].Time <= target) frames.RemoveAt(0);
			// Both referents may be the same frame while the starved stream holds still.
			Frame a = frames[0], b = frames.Count > 1 ? frames[1] : a;
			if (target >= b.Time) a = b;
			from = a.Value; to = b.Value;
			if (b.Time > a.Time) blend = (float)Math.Max(0, Math.Min(1, (target - a.Time) / (b.Time - a.Time)));
			return true;
		}
		/// <summary>
		/// Offset is not reset here; the next Push into an empty buffer sets it again.
		/// </summary>
		public void Clear() { frames.Clear(); playback = double.NegativeInfinity; lastArrival = jitter = 0; }
		private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
	}

	/// Combines a live transform scale with the magnitude of a sprite's scale,
	/// keeping the transform's sign.
	internal static class SpriteRenderPolicy {
		internal static float ScaleAxis(float transformScale, float spriteScale) {
			return transformScale * Math.Abs(spriteScale);
		}
	}
}
