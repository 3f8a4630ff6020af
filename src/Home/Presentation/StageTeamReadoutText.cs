/*
 * Produces short display strings for a team readout: ability names, a one-line ability summary and
 * section labels. Each string comes in English, Brazilian Portuguese or Simplified Chinese. Known
 * ability IDs get a fixed name, and other abilities get a generic name chosen by effect kind. Word
 * picks the translation and falls back to English.
 */
using System;
using System.Globalization;
using IxlaLix.Tactics.Bootstrap;

namespace IxlaLix.Tactics.Home.Presentation
{
    public static class StageTeamReadoutText
    {
        /// <summary>
        /// The ID is matched first, so an ID of "Heal" yields "Heal" or "Cura" before the effect
        /// kind is checked. An unknown ID with effect kind "MagicDamage" yields "Magic Skill". Any
        /// other kind, null included, yields "Skill".
        /// </summary>
        public static string AbilityName(string id, string effectKind, string language = "en")
        {
            switch (id)
            {
                case "BasicAttack":
                    return Word(language, "Attack", "Ataque", "攻击");
                case "MagicBolt":
                    return Word(language, "Magic Bolt", "Projétil Mágico", "魔法弹");
                case "Heal":
                    return Word(language, "Heal", "Cura", "治疗");
                case "AlphaPhysicalShot":
                    return Word(language, "Precise Shot", "Tiro Preciso", "精准射击");
            }

            switch (effectKind)
            {
                case "Heal":
                    return Word(language, "Healing Skill", "Habilidade de Cura", "治疗技能");
                case "MagicDamage":
                    return Word(language, "Magic Skill", "Habilidade Mágica", "魔法技能");
                case "PhysicalDamage":
                    return Word(language, "Physical Skill", "Habilidade Física", "物理技能");
                default:
                    return Word(language, "Skill", "Habilidade", "技能");
            }
        }

        /// <summary>
        /// Numbers are formatted with the invariant culture, so digits are the same in every
        /// language. For example, the MagicBolt ability with MP cost 4, range 1 to 3 and casting
        /// gives "Magic Bolt | MP 4 | RANGE 1-3 | CASTING".
        /// </summary>
        public static string DescribeAbility(StageTeamPreviewAbility ability, string language = "en")
        {
            if (ability == null)
                return string.Empty;

            var text = AbilityName(ability.Id, ability.EffectKind, language)
                + " | " + Label("mp", language) + " " + ability.MPCost.ToString(CultureInfo.InvariantCulture)
                + " | " + Label("range", language) + " " + ability.MinimumRange.ToString(CultureInfo.InvariantCulture)
                + "-" + ability.MaximumRange.ToString(CultureInfo.InvariantCulture);
            if (!ability.RequiresCasting)
                return text;
            return text + " | " + Label("casting", language);
        }

        /// <summary>
        /// "mp" is not translated. An unknown key returns an empty string.
        /// </summary>
        public static string Label(string key, string language = "en")
        {
            switch (key)
            {
                case "class":
                    return Word(language, "CLASS", "CLASSE", "职业");
                case "skills":
                    return Word(language, "ABILITIES", "HABILIDADES", "技能");
                case "mp":
                    return "MP";
                case "range":
                    return Word(language, "RANGE", "ALCANCE", "范围");
                case "casting":
                    return Word(language, "CASTING", "CONJURAÇÃO", "吟唱");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only the exact tags "pt-BR" and "zh-Hans" are matched, ignoring case. "pt", "zh", null
        /// and anything else get English.
        /// </summary>
        private static string Word(string language, string english, string portuguese, string chinese)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(language, "pt-BR"))
                return portuguese;
            if (StringComparer.OrdinalIgnoreCase.Equals(language, "zh-Hans"))
                return chinese;
            return english;
        }
    }
}
