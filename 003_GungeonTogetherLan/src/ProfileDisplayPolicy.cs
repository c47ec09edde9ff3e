/*
 * Copies display settings once from the normal options files into the LAN profile, slot by slot. A
 * slot counts only when its normal resolution parses within 640x480 to 16384x16384. A missing LAN
 * file becomes a full copy of the normal one; an existing file has only the listed fields
 * rewritten, with a one-time backup. A marker file, written only after a slot counted, stops later
 * runs.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace GungeonTogether.Lan {
    public static class ProfileDisplayPolicy {
        private static readonly string[] Fields = {
            "preferredResolutionX", "preferredResolutionY", "m_fullscreenStyle",
            "m_preferredFullscreenMode", "m_preferredScalingMode", "DisplaySafeArea"
        };

        private static Regex Pattern(string field) {
            // Group 1 captures the quoted key and colon, group 2 a value that is a quoted word or
            // a number such as -1 or 1.5, and it must be followed by a comma or closing brace.
            return new Regex("(\"" + Regex.Escape(field) + "\"\\s*:\\s*)(\"[A-Za-z0-9_]+\"|-?[0-9]+(?:\\.[0-9]+)?)(?=\\s*[,}])", RegexOptions.CultureInvariant);
        }

        private static string Value(string text, string field) {
            MatchCollection matches = Pattern(field).Matches(text);
            // Returns null unless the key occurs exactly once, so duplicated or missing keys are
            // not trusted.
            return matches.Count == 1 ? matches[0].Groups[2].Value : null;
        }

        public static bool Initialize(string normalDirectory, string lanDirectory, Action<string> log) {
            string marker = Path.Combine(lanDirectory, "display-profile-0.3.1.initialized");
            if (File.Exists(marker)) {
                return false;
            }

            bool changed = false;
            bool initialized = false;
            Directory.CreateDirectory(lanDirectory);
            string[] slots = { "SlotA", "SlotB", "SlotC" };
            foreach (string slot in slots) {
                string normalPath = Path.Combine(normalDirectory, slot + ".options");
                string targetPath = Path.Combine(lanDirectory, slot + ".options");
                if (!File.Exists(normalPath)) {
                    continue;
                }
                string source = File.ReadAllText(normalPath);
                int width;
                int height;
                if (!int.TryParse(Value(source, "preferredResolutionX"), out width) || !int.TryParse(Value(source, "preferredResolutionY"), out height) || width < 640 || height < 480 || width > 16384 || height > 16384) {
                    continue;
                }
                initialized = true;
                if (!File.Exists(targetPath)) {
                    File.WriteAllText(targetPath, source);
                    changed = true;
                    continue;
                }

                string target = File.ReadAllText(targetPath);
                string inherited = target;
                foreach (string field in Fields) {
                    string value = Value(source, field);
                    if (value == null) {
                        continue;
                    }
                    Regex pattern = Pattern(field);
                    // A field is replaced only when it appears exactly once in the target, and the
                    // replacement keeps the original key text.
                    if (pattern.Matches(inherited).Count == 1) {
                        inherited = pattern.Replace(inherited, delegate(Match m) { return m.Groups[1].Value + value; }, 1);
                    }
                }
                if (inherited != target) {
                    string backup = targetPath + ".before-0.3.1-display";
                    // The backup is made before the first rewrite only, so later runs never
                    // overwrite the original copy.
                    if (!File.Exists(backup)) {
                        File.Copy(targetPath, backup);
                    }
                    File.WriteAllText(targetPath, inherited);
                    changed = true;
                }
            }

            if (initialized) {
                File.WriteAllText(marker, "Display settings inherited once from the normal options. Later LAN changes are preserved.\n");
            }
            if (log != null) {
                log("GT_DISPLAY_PROFILE " + (initialized ? (changed ? "initialized from normal display options" : "already matches normal display options") : "no valid normal resolution available; native defaults retained"));
            }
            return changed;
        }
    }
}
