/*
 * Measures input round-trip time by recording each sent sequence's time in a 512-slot ring indexed
 * by sequence mod 512. Observe accepts an acknowledgement only if its slot still holds that
 * sequence and Wire.Newer rates it newer than the last accepted one, then sets Milliseconds from
 * the elapsed time. Clear forgets pending sends and the last acknowledgement.
 */
using System;
namespace GungeonTogether.Lan
{
    public sealed class InputAcknowledgements
    {
        private readonly uint[] sequences = new uint[512];
        private readonly double[] times = new double[512];
        private readonly bool[] present = new bool[512];
        private uint lastAck;
        private bool hasAck;
        public double Milliseconds { get; private set; }
        public void Sent(uint sequence, double now)
        {
            int slot = (int)(sequence % 512); sequences[slot] = sequence; times[slot] = now; present[slot] = true;
        }
        public bool Observe(uint sequence, double now)
        {
            int slot = (int)(sequence % 512);
            // Example: sending 515 overwrites slot 3, so a late acknowledgement of 3 fails the
            // sequence check.
            if (!present[slot] || sequences[slot] != sequence || hasAck && !Wire.Newer(sequence, lastAck) || now < times[slot]) return false;
            Milliseconds = (now - times[slot]) * 1000; lastAck = sequence; hasAck = true; return true;
        }
        public void Clear()
        { Array.Clear(present, 0, present.Length); hasAck = false; Milliseconds = 0; }
    }
}
