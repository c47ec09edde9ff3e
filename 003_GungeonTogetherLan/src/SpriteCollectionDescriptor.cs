/*
 * Builds and reads a text descriptor for a sprite collection. The marked form is
 * "@GT1|mode|signature|name", with a material mode from 0 to 2 and a 64-character lowercase hex
 * signature; any other string is read as a bare name. Encode assembles the marked form and checks
 * it through Parse, and Fingerprint yields a SHA-256 hex string in the shape Parse accepts as a
 * signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace GungeonTogether.Lan
{
    internal sealed class SpriteCollectionDescriptor
    {
        private const string Prefix = "@GT1|";
        internal string Name;
        internal string Signature;
        internal int MaterialMode;
        internal static string Encode(string name, string signature, int materialMode)
        {
            // A null name is encoded as an empty one.
            name = name ?? "";
            // Keep the whole signature and clamp the variable-length name instead, so a
            // truncated descriptor damages only the name.
            if (name.Length > 180) name = name.Substring(0, 180);
            var descriptor = Prefix + materialMode + "|" + signature + "|" + name;
            // Throws IOException here if the signature or mode would be rejected on reading; the
            // parsed result is discarded.
            Parse(descriptor); // validate as written
            return descriptor;
        }
        internal static SpriteCollectionDescriptor Parse(string value)
        {
            if (value == null) throw new IOException("Missing sprite collection descriptor.");
            // An unmarked descriptor carries no signature or material flag.
            if (!value.StartsWith(Prefix, StringComparison.Ordinal))
                return new SpriteCollectionDescriptor { Name = value, Signature = "", MaterialMode = 0 };
            // Only the first two separators after the prefix are located, so the name may itself
            // contain '|'.
            var modeEnd = value.IndexOf('|', Prefix.Length);
            var signatureEnd = modeEnd < 0 ? -1 : value.IndexOf('|', modeEnd + 1);
            int mode;
            // For "@GT1|1|" followed by 64 hex characters and "|Foo": modeEnd is 6, signatureEnd
            // is 71, the mode is 1 and the name is "Foo".
            if (modeEnd < 0 || signatureEnd < 0 ||
                !int.TryParse(value.Substring(Prefix.Length, modeEnd - Prefix.Length), out mode) || mode < 0 || mode > 2)
                throw new IOException("Invalid sprite material descriptor.");
            var signature = value.Substring(modeEnd + 1, signatureEnd - modeEnd - 1);
            if (signature.Length != 64)
                throw new IOException("Invalid sprite collection signature.");
            // Uppercase hex digits fail this check.
            foreach (var c in signature)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    throw new IOException("Invalid sprite collection signature.");
            return new SpriteCollectionDescriptor
            {
                Name = value.Substring(signatureEnd + 1),
                Signature = signature,
                MaterialMode = mode
            };
        }
        // Identity for the sprite set: the count first, then each name in the given order.
        internal static string Fingerprint(IList<string> names)
        {
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                // The count comes first and BinaryWriter length-prefixes each string, so
                // ["ab","c"] and ["a","bc"] hash differently. A null name hashes the same as an
                // empty one.
                writer.Write(names.Count);
                foreach (var name in names) writer.Write(name ?? "");
                // Flushed before ToArray so every written byte is hashed.
                writer.Flush();
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(buffer.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
