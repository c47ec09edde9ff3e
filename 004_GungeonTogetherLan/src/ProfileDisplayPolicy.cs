/*
 * Copies display settings once from the normal save directory's SlotA, SlotB and SlotC option
 * files into the LAN directory. A slot is used only when its source holds a single, plausible
 * resolution. A LAN file that doesn't exist yet is copied whole; an existing one has only the
 * listed display fields rewritten, after a backup made once. A marker written once any valid
 * resolution is seen stops later runs, so LAN-side changes made afterwards are kept.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace GungeonTogether.Lan
{
    /// <summary>A one-time, fail-closed inheritance of the player's normal resolution into the dedicated LAN options file.</summary>
    public static class ProfileDisplayPolicy
    {
        private static readonly string[] Fields = { "preferredResolutionX", "preferredResolutionY", "m_fullscreenStyle", "m_preferredFullscreenMode", "m_preferredScalingMode", "DisplaySafeArea" };

        public static bool Initialize(string normalDirectory, string lanDirectory, Action<string> log)
        {
            var marker = Path.Combine(lanDirectory, "display-profile-0.3.1.initialized");
            // With the marker present nothing is touched and false is returned.
            if (File.Exists(marker)) return false;
            bool copied = false;
            bool haveNormalResolution = false;
            Directory.CreateDirectory(lanDirectory);
            foreach (var slot in new[] { "SlotA", "SlotB", "SlotC" })
            {
                var source = Path.Combine(normalDirectory, slot + ".options");
                var destination = Path.Combine(lanDirectory, slot + ".options");
                if (!File.Exists(source)) continue;
                var sourceText = File.ReadAllText(source);
                int x, y;
                // Both values must parse and lie within 640–16384 by 480–16384: 1920x1080 passes,
                // while 800x400 skips the slot. A missing or duplicated key also skips it, because
                // Value then returns null.
                if (!int.TryParse(Value(sourceText, "preferredResolutionX"), out x) || !int.TryParse(Value(sourceText, "preferredResolutionY"), out y) || x < 640 || y < 480 || x > 16384 || y > 16384) continue;
                haveNormalResolution = true;
                if (!File.Exists(destination))
                {
                    File.WriteAllText(destination, sourceText);
                    copied = true;
                    continue;
                }
                var original = File.ReadAllText(destination);
                var adjusted = original;
                foreach (var field in Fields)
                {
                    var imported = Value(sourceText, field);
                    if (imported == null) continue;
                    var pattern = Pattern(field);
                    // A field is rewritten only when it appears exactly once in the LAN file.
                    // Group 1 keeps the key and colon, so only the value text changes.
                    if (pattern.Matches(adjusted).Count != 1) continue;
                    adjusted = pattern.Replace(adjusted, m => m.Groups[1].Value + imported, 1);
                }
                // Unchanged text means the LAN file already matches, so no backup is made and
                // nothing is written.
                if (adjusted == original) continue;
                var backup = destination + ".before-0.3.1-display";
                // An existing backup is never overwritten, so it keeps the file as it was before
                // the first import.
                if (!File.Exists(backup)) File.Copy(destination, backup);
                File.WriteAllText(destination, adjusted);
                copied = true;
            }
            // If no valid source resolution was found, no marker is written, so a later launch
            // tries again.
            if (haveNormalResolution) File.WriteAllText(marker, "Display settings inherited once from the normal options. Later LAN changes are preserved.\n");
            if (log != null) log("GT_DISPLAY_PROFILE " + (haveNormalResolution ? (copied ? "initialized from normal display options" : "already matches normal display options") : "no valid normal resolution available; native defaults retained"));
            return copied;
        }

        /// <summary>
        /// Matches a quoted key, a colon and a value followed by a comma or closing brace. The
        /// value is either a quoted run of letters, digits and underscores, or a signed integer or
        /// decimal. Quoted values containing other characters, such as spaces, don't match.
        /// </summary>
        private static Regex Pattern(string field) { return new Regex("(\"" + Regex.Escape(field) + "\"\\s*:\\s*)(\"[A-Za-z0-9_]+\"|-?[0-9]+(?:\\.[0-9]+)?)(?=\\s*[,}])", RegexOptions.CultureInvariant); }
        private static string Value(string text, string field)
        {
            var matches = Pattern(field).Matches(text);
            // Returns the raw value text, with quotes kept for quoted values, only when the key
            // occurs exactly once; otherwise null.
            return matches.Count == 1 ? matches[0].Groups[2].Value : null;
        }
    }
}
