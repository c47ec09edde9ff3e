/*
 * Calls the plugin's rule types directly, with no process. The tests cover run-rule packet
 * encoding, the boss money split and menu language lookups.
 */
using System.IO;
using GungeonTogether.Lan;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>The rules the flows rest on: run-rule packets, the boss money split and the menu's language fallback.</summary>
    public class RulesTests
    {
        [Fact]
        public void RunRulesRoundTripAndRejectUnknownBitsAndTrailingBytes()
        {
            // Encode then Decode must round-trip; SeparateMoney plus PersonalLoot gives Flags 5,
            // and AnyWallet is true when SeparateMoney is set.
            var rules = RunRules.Decode(new RunRules { SeparateMoney = true, PersonalLoot = true }.Encode());
            Assert.True(rules.SeparateMoney && rules.PersonalLoot && !rules.SeparateKeys && rules.AnyWallet);
            Assert.Equal(5, rules.Flags);
            // Each of these must throw IOException: a flag value of 8, a trailing zero byte, and a
            // Level type byte in place of Rules.
            Assert.Throws<IOException>(() => RunRules.Decode(new byte[] { (byte)DungeonMessage.Rules, 8 }));
            Assert.Throws<IOException>(() => RunRules.Decode(new byte[] { (byte)DungeonMessage.Rules, 1, 0 }));
            Assert.Throws<IOException>(() => RunRules.Decode(new byte[] { (byte)DungeonMessage.Level, 1 }));
            // Rules must not take the foyer (1) or Level (3) numbers that DungeonPlugin.Receive reads by value.
            Assert.NotEqual(1, (int)DungeonMessage.Rules); Assert.NotEqual(3, (int)DungeonMessage.Rules);
        }

        [Fact]
        public void BossMoneySplitKeepsEveryUnitAndMovesTheOddOne()
        {
            // Seven splits 4 and 3, and the flag moves the odd unit to the second share; zero
            // gives two zeros and a negative amount throws.
            Assert.Equal(new[] { 4, 3 }, RunRules.SplitBossMoney(7, false));
            Assert.Equal(new[] { 3, 4 }, RunRules.SplitBossMoney(7, true));
            Assert.Equal(new[] { 0, 0 }, RunRules.SplitBossMoney(0, true));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => RunRules.SplitBossMoney(-1, false));
        }

        [Fact]
        public void MenuFollowsTheGameLanguageAndFallsBackToEnglish()
        {
            // GERMAN and null fall back to "en". Get returns the key when the language or the key
            // has no entry, and an empty string for a null key.
            Assert.Equal("ru", MenuLocalization.FromGameLanguage("RUSSIAN"));
            Assert.Equal("en", MenuLocalization.FromGameLanguage("GERMAN"));
            Assert.Equal("en", MenuLocalization.FromGameLanguage(null));
            Assert.Equal("CREAR SALA", MenuLocalization.Get("es", "CREATE ROOM"));
            Assert.Equal("CREATE ROOM", MenuLocalization.Get("xx", "CREATE ROOM"));
            Assert.Equal("untranslated", MenuLocalization.Get("zh", "untranslated"));
            Assert.Equal("", MenuLocalization.Get("zh", null));
        }
    }
}
