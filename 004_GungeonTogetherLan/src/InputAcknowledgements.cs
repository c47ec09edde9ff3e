/*
 * Measures input round-trip time. Sent stores each sequence's send time in one of 512 slots chosen
 * by sequence mod 512, so sequence 513 overwrites slot 1. Observe accepts only a matching, newer
 * acknowledgement and sets Milliseconds from the stored time.
 */
using System;

namespace GungeonTogether.Lan {
  public sealed class InputAcknowledgements {
    public double Milliseconds { get; private set; }
    private readonly uint[] sequences = new uint[512];
    private readonly double[] times = new double[512];
    private readonly bool[] present = new bool[512];
    private uint lastAck;
    private bool hasAck;

    public void Sent(uint sequence, double now) {
      int i = (int)(sequence % 512u);
      sequences[i] = sequence; times[i] = now; present[i] = true;
    }

    public bool Observe(uint sequence, double now) {
      int i = (int)(sequence % 512u);
      if (!present[i] || sequences[i] != sequence || (hasAck && !Wire.Newer(sequence, lastAck)) || now < times[i]) return false;
      Milliseconds = (now - times[i]) * 1000.0; lastAck = sequence; hasAck = true; return true;
    }

    public void Clear() { Array.Clear(present, 0, present.Length); hasAck = false; Milliseconds = 0; }
  }
}
