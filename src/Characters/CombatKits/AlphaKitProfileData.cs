/*
 * Holds fixed combat content as static read-only tables: an ability catalogue, 69 character kit
 * definitions that name abilities from that catalogue, a 12 by 12 grid, and two five-unit rosters
 * placed on opposite sides of that grid. Nothing here computes anything; every value is a literal
 * set when the class initializes, and the fields do not reference one another. The tables are
 * linked only by strings. Kit and roster ability lists name entries of LegacyAbilities, and
 * PlayerActors repeats the ids of PlayerPlacements in the same order. The rosters copy stat
 * literals rather than pointing at a definition, so editing a class's stats in Definitions leaves
 * the rosters unchanged.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.Characters.CombatKits;

/// <summary>
/// Static and internal, so it has no instance state and is only reachable inside this assembly.
/// Each collection field wraps a freshly built array with Array.AsReadOnly, so callers holding
/// these lists cannot add, remove or replace entries through them. The field initializers run in
/// textual order, but no field depends on another, so the order of the fields themselves does not
/// matter.
/// </summary>
internal static class AlphaKitProfileData
{
    /// <summary>
    /// The value has 64 hexadecimal characters, the length of a SHA-256 digest. Nothing in this
    /// class computes it or compares it with anything. Editing any table below therefore leaves
    /// this constant as it is until someone changes it by hand.
    /// </summary>
    internal const string ContentSha256 = "EA33BF4408844206F71C2E5F9E6A226A2AE02BF1C0BAED8779596125B0C9D8A6";

    /// <summary>
    /// Four abilities, in ordinal order by name. The name string is the key that every ability list
    /// in Definitions, Npcs and PlayerPlacements uses, and each name used there appears here.
    /// Renaming an entry means renaming every use of it. BasicAttack is the only entry with null as
    /// its sixth argument and 0 as its second. Heal is the only entry that targets
    /// AllyIncludingSelf and the only one with 0 as its third argument. AlphaPhysicalShot and
    /// MagicBolt end with 10, while the others end with 0. The effect amounts are 0 for both
    /// physical effects and 2 for the heal and the magic bolt.
    /// </summary>
    internal static readonly IReadOnlyList<AbilitySpec> LegacyAbilities = Array.AsReadOnly(
    [
        new AbilitySpec("AlphaPhysicalShot", 2, 2, 3, AbilityTargetRelation.Enemy, 1, new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 10),
        new AbilitySpec("BasicAttack", 0, 1, 1, AbilityTargetRelation.Enemy, null, new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 0),
        new AbilitySpec("Heal", 3, 0, 3, AbilityTargetRelation.AllyIncludingSelf, 1, new EffectSpec(AbilityEffectKind.Heal, 2), 0),
        new AbilitySpec("MagicBolt", 3, 1, 3, AbilityTargetRelation.Enemy, 1, new EffectSpec(AbilityEffectKind.MagicDamage, 2), 10)
    ]);

    /// <summary>
    /// There are 69 entries in ordinal order by id. Sixty of them are twelve alpha classes, each in
    /// the variants dark, fire, light, water and wind. The other nine are five legendary oracle
    /// variants and four m3 or m7 entries. Within a class, the variants differ only in id and in
    /// the 64-character hex string, and the second argument is 1 for every entry. Each entry has
    /// two stat blocks that differ only in their first field, which is 49 higher in the second
    /// block. For example, the archer has 14 and 63, and the lancer has 19 and 68.
    /// </summary>
    internal static readonly IReadOnlyList<AlphaKitBaseDefinition> Definitions = Array.AsReadOnly(
    [
        new AlphaKitBaseDefinition("character.alpha.archer.dark", 1, "90F82A51DF4005B7D99BA0E57229DFDEE70F326D1486FB9CAF48F5F69910B1AF", "unit.alpha.archer", new CombatStats(14, 6, 6, 0, 1, 1, 10, 4), new CombatStats(63, 6, 6, 0, 1, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.archer.fire", 1, "A1788CA2A6C28FE10E2D6B387DEC641BC91C2ED5C298D8905A3DDE8486E906F6", "unit.alpha.archer", new CombatStats(14, 6, 6, 0, 1, 1, 10, 4), new CombatStats(63, 6, 6, 0, 1, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.archer.light", 1, "9A76A138D027F507363085494A18A3CB80634FF1A5C1B5D6659DF6DDDA63C0F6", "unit.alpha.archer", new CombatStats(14, 6, 6, 0, 1, 1, 10, 4), new CombatStats(63, 6, 6, 0, 1, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.archer.water", 1, "98A16A026B51A4DA25A16FF4E2A93C840B5FDE6763F2EA9662A8770D1C9704BD", "unit.alpha.archer", new CombatStats(14, 6, 6, 0, 1, 1, 10, 4), new CombatStats(63, 6, 6, 0, 1, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.archer.wind", 1, "B038A73A960403B6CBD70B823458C208A451BAC61FF371562A3BE2C8AB60F05D", "unit.alpha.archer", new CombatStats(14, 6, 6, 0, 1, 1, 10, 4), new CombatStats(63, 6, 6, 0, 1, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.eagle.dark", 1, "FF894E38AA495F8CA373E77A711B8B809EDB514260351662F63DCC79ABFA6ADB", "unit.alpha.eagle", new CombatStats(12, 6, 4, 0, 0, 1, 10, 4), new CombatStats(61, 6, 4, 0, 0, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.eagle.fire", 1, "EFDB8D22605684A49AB903731E6EF4B972C72D540A7A166C947A9807C384B856", "unit.alpha.eagle", new CombatStats(12, 6, 4, 0, 0, 1, 10, 4), new CombatStats(61, 6, 4, 0, 0, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.eagle.light", 1, "BBFB1310BB54CC75501E562163AF24B0A5E5026CD0E1B94C2100189C79E66B15", "unit.alpha.eagle", new CombatStats(12, 6, 4, 0, 0, 1, 10, 4), new CombatStats(61, 6, 4, 0, 0, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.eagle.water", 1, "421DC31F56BEA7F042CF32DBF962B62CF36B1687291664FB0C987C7309B7937A", "unit.alpha.eagle", new CombatStats(12, 6, 4, 0, 0, 1, 10, 4), new CombatStats(61, 6, 4, 0, 0, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.eagle.wind", 1, "9B9CDE6F5AA3FE84B52DD964D7137CA7666BD25740ADCE1A562609FB7EF0901B", "unit.alpha.eagle", new CombatStats(12, 6, 4, 0, 0, 1, 10, 4), new CombatStats(61, 6, 4, 0, 0, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.etherling.dark", 1, "30B37A55E02CEC7237C1FC16D3E5E8FE716002644B25BBBE832B16B68C4F4F83", "unit.alpha.etherling", new CombatStats(10, 6, 3, 3, 0, 1, 10, 4), new CombatStats(59, 6, 3, 3, 0, 1, 10, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.etherling.fire", 1, "1885C06DB434A38DC35B5EC27A1B78C4A2A05937BBA0D4E9A2E5C8B02F689A3D", "unit.alpha.etherling", new CombatStats(10, 6, 3, 3, 0, 1, 10, 4), new CombatStats(59, 6, 3, 3, 0, 1, 10, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.etherling.light", 1, "FF22EAD773111577953F80B851A24BFDFC4EF62C99F278ABFEE444F0C2F1E04A", "unit.alpha.etherling", new CombatStats(10, 6, 3, 3, 0, 1, 10, 4), new CombatStats(59, 6, 3, 3, 0, 1, 10, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.etherling.water", 1, "C73B1C276E59C94AC0554F55DEC1E87B630D808E56A5AC1440432F54338EF392", "unit.alpha.etherling", new CombatStats(10, 6, 3, 3, 0, 1, 10, 4), new CombatStats(59, 6, 3, 3, 0, 1, 10, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.etherling.wind", 1, "7C0AC9D49DCC9E14D0AD4B2A00AF2546B77BF8128EE75F20A6C361CADDBE2AB1", "unit.alpha.etherling", new CombatStats(10, 6, 3, 3, 0, 1, 10, 4), new CombatStats(59, 6, 3, 3, 0, 1, 10, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.fairy.dark", 1, "3FEB6C9554937A1D334A846B6CB1516ADEE8EBFC365D9B8633582CCA433F583D", "unit.alpha.fairy", new CombatStats(12, 9, 2, 4, 0, 2, 12, 4), new CombatStats(61, 9, 2, 4, 0, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.fairy.fire", 1, "F243ECDA268F651086991B4746F80846012292BA3A942987F235A4262B82C1DA", "unit.alpha.fairy", new CombatStats(12, 9, 2, 4, 0, 2, 12, 4), new CombatStats(61, 9, 2, 4, 0, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.fairy.light", 1, "30655E7C59749143029B00E7AADCFAFAF22C97324DD2C64AEF4F1372B54C56E8", "unit.alpha.fairy", new CombatStats(12, 9, 2, 4, 0, 2, 12, 4), new CombatStats(61, 9, 2, 4, 0, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.fairy.water", 1, "1A3B7E46726CBD8B3B9E1C24568020672916E908B2C867BBED41FF859D65F925", "unit.alpha.fairy", new CombatStats(12, 9, 2, 4, 0, 2, 12, 4), new CombatStats(61, 9, 2, 4, 0, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.fairy.wind", 1, "E1B5190AC9FE75815772DDF45AADC077F0C7DFBBB4F706DBDF8629C75944973A", "unit.alpha.fairy", new CombatStats(12, 9, 2, 4, 0, 2, 12, 4), new CombatStats(61, 9, 2, 4, 0, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.high-priest.dark", 1, "4868C782F2F2F974094A4CA519E88599D98575DE50DE58B6E59C5E0264AB3A12", "unit.alpha.high-priest", new CombatStats(16, 10, 3, 7, 1, 2, 12, 4), new CombatStats(65, 10, 3, 7, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.high-priest.fire", 1, "88113885057A3A120B89BFD4A5CDEF82A6849A60076D3FEE89E6037353CEF702", "unit.alpha.high-priest", new CombatStats(16, 10, 3, 7, 1, 2, 12, 4), new CombatStats(65, 10, 3, 7, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.high-priest.light", 1, "10401390DF90EF6E6796CD0792415CE8454D085F1774699FA3CDC85B0700CC65", "unit.alpha.high-priest", new CombatStats(16, 10, 3, 7, 1, 2, 12, 4), new CombatStats(65, 10, 3, 7, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.high-priest.water", 1, "9D5B8AD30F4BC6DDBFE9DEE10CC6E1081F991A4C01245599C128F9B1F24DB684", "unit.alpha.high-priest", new CombatStats(16, 10, 3, 7, 1, 2, 12, 4), new CombatStats(65, 10, 3, 7, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.high-priest.wind", 1, "9173181481E871AD8F665D3DA2051A76BDB45BE7FF0E6DA639BC8F75A1350089", "unit.alpha.high-priest", new CombatStats(16, 10, 3, 7, 1, 2, 12, 4), new CombatStats(65, 10, 3, 7, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.hunter.dark", 1, "AA9AF91BFF03DE7C3A255CF93CE3129438A7059B4240F01C9F811340E84D8675", "unit.alpha.hunter", new CombatStats(15, 8, 6, 0, 1, 2, 10, 4), new CombatStats(64, 8, 6, 0, 1, 2, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.hunter.fire", 1, "9114D206F757C2B2D99F9AD9E0BC171BC60FA01FD154303E52480CE771B07610", "unit.alpha.hunter", new CombatStats(15, 8, 6, 0, 1, 2, 10, 4), new CombatStats(64, 8, 6, 0, 1, 2, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.hunter.light", 1, "8C6160E698FBF68ED745229E66A3F3425A0226500BC5ECB789EAEECF7BA16638", "unit.alpha.hunter", new CombatStats(15, 8, 6, 0, 1, 2, 10, 4), new CombatStats(64, 8, 6, 0, 1, 2, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.hunter.water", 1, "113AA7C38D6A135E8A8A81A8443FDE848FE03029B7509E7F6FE383360FE50199", "unit.alpha.hunter", new CombatStats(15, 8, 6, 0, 1, 2, 10, 4), new CombatStats(64, 8, 6, 0, 1, 2, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.hunter.wind", 1, "95771522D286B5D0BBEABB9660E6A3BE628103D494B4DC7E3C46B360DE66A718", "unit.alpha.hunter", new CombatStats(15, 8, 6, 0, 1, 2, 10, 4), new CombatStats(64, 8, 6, 0, 1, 2, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.knight.dark", 1, "61F77799AF113A32B461E4537C934CA292F7710B2D7CC08A779E86E9E8A65C38", "unit.alpha.knight", new CombatStats(18, 0, 6, 0, 2, 1, 10, 4), new CombatStats(67, 0, 6, 0, 2, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.knight.fire", 1, "AC0D36D1544340141F5D2A47109D33A297BEEAB058F42AB125E8FD80B91B83D5", "unit.alpha.knight", new CombatStats(18, 0, 6, 0, 2, 1, 10, 4), new CombatStats(67, 0, 6, 0, 2, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.knight.light", 1, "D2AC448B959BB26940D1E5829B7CA15ECB854D290DB45417BB09656B13B22719", "unit.alpha.knight", new CombatStats(18, 0, 6, 0, 2, 1, 10, 4), new CombatStats(67, 0, 6, 0, 2, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.knight.water", 1, "04F9C00827B5CBA558BA7A2D2B0B7FDD33E208DA50FCA2C238829A56EBCDEEF2", "unit.alpha.knight", new CombatStats(18, 0, 6, 0, 2, 1, 10, 4), new CombatStats(67, 0, 6, 0, 2, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.knight.wind", 1, "2D11AC6D62A2C03B03B812E36AF8AF9D95F198DC8D138F3678D35635A12AAE8D", "unit.alpha.knight", new CombatStats(18, 0, 6, 0, 2, 1, 10, 4), new CombatStats(67, 0, 6, 0, 2, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.lancer.dark", 1, "835CEFE8EA001CE5E842383BE3D5459834B9B80FFB3FD16C6389283DBC3EB47D", "unit.alpha.lancer", new CombatStats(19, 0, 7, 0, 1, 1, 10, 4), new CombatStats(68, 0, 7, 0, 1, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.lancer.fire", 1, "3398F46CCCD502C9A0C56A828C16C7260F03B754A75005A0F4E970B38BA90C75", "unit.alpha.lancer", new CombatStats(19, 0, 7, 0, 1, 1, 10, 4), new CombatStats(68, 0, 7, 0, 1, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.lancer.light", 1, "F6E3A18C020E15722D7F1E2BFCBDDA4213D95C0875C57F07CEE8E314301D7D4B", "unit.alpha.lancer", new CombatStats(19, 0, 7, 0, 1, 1, 10, 4), new CombatStats(68, 0, 7, 0, 1, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.lancer.water", 1, "E53CE641705EAC5B87B611CC3CCF990C48E3C26A95241F0A3109D169C0E989A2", "unit.alpha.lancer", new CombatStats(19, 0, 7, 0, 1, 1, 10, 4), new CombatStats(68, 0, 7, 0, 1, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.lancer.wind", 1, "E929D59595B4AD0602096CB254E410944D97E336281DA373DCF04E911D88F6F1", "unit.alpha.lancer", new CombatStats(19, 0, 7, 0, 1, 1, 10, 4), new CombatStats(68, 0, 7, 0, 1, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.mage.dark", 1, "DDC76D773D02339851DF88043181A0A3A0033FE04DCDF46DCB4053E96F212483", "unit.alpha.mage", new CombatStats(13, 9, 3, 6, 0, 2, 12, 4), new CombatStats(62, 9, 3, 6, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.mage.fire", 1, "84DB4072D28E2DC35028724B16E57DA1696450BFF8A8DE45AB56196484218598", "unit.alpha.mage", new CombatStats(13, 9, 3, 6, 0, 2, 12, 4), new CombatStats(62, 9, 3, 6, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.mage.light", 1, "64BC858D47CB65979C422CAA9C43A07EFFA429EFBC55C05B125F0C3F06D8042C", "unit.alpha.mage", new CombatStats(13, 9, 3, 6, 0, 2, 12, 4), new CombatStats(62, 9, 3, 6, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.mage.water", 1, "20E2C7F470A7DD5FD9CDBDCDDA4A8AA64E7C6A273FC4B19D458C2DC4D9CE0646", "unit.alpha.mage", new CombatStats(13, 9, 3, 6, 0, 2, 12, 4), new CombatStats(62, 9, 3, 6, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.mage.wind", 1, "0B00FF1226A8AE36C8B9BA2AC1B1F6EE47323F128C7A78E963B0E715E5EDFA97", "unit.alpha.mage", new CombatStats(13, 9, 3, 6, 0, 2, 12, 4), new CombatStats(62, 9, 3, 6, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.priest.dark", 1, "7D9104427C8301D8A95837B0A022CB65FE14846A2DF58834770B66933123A5B0", "unit.alpha.priest", new CombatStats(14, 9, 3, 6, 1, 2, 12, 4), new CombatStats(63, 9, 3, 6, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.priest.fire", 1, "ABFD582E106E2543269FE1EA574B3CB053C023E6E105D7771FAE1E2D9CA2998D", "unit.alpha.priest", new CombatStats(14, 9, 3, 6, 1, 2, 12, 4), new CombatStats(63, 9, 3, 6, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.priest.light", 1, "725084281516210297DC0135DD141B8FEBA13BF4ADD29EBA85764C25EE2DBE48", "unit.alpha.priest", new CombatStats(14, 9, 3, 6, 1, 2, 12, 4), new CombatStats(63, 9, 3, 6, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.priest.water", 1, "4E9FD8B85C1EBA5ACFD5E844BC45A630A565A162E7443744DC910A145219663D", "unit.alpha.priest", new CombatStats(14, 9, 3, 6, 1, 2, 12, 4), new CombatStats(63, 9, 3, 6, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.priest.wind", 1, "E6CEC420C089DE3746D6EBF8778AB7155BD5821D6ED93D1E1012B9A45C0D28DB", "unit.alpha.priest", new CombatStats(14, 9, 3, 6, 1, 2, 12, 4), new CombatStats(63, 9, 3, 6, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.warlock.dark", 1, "E096ECEB73DA437951EEB78CD8197EE276F492B0CE9635D9A14B1589EAE57F7A", "unit.alpha.warlock", new CombatStats(15, 10, 3, 7, 0, 2, 12, 4), new CombatStats(64, 10, 3, 7, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.warlock.fire", 1, "5A4C9F38F071A1654DDB96E01663C9A414BEB7A010B5768F19E875EAEE4998E5", "unit.alpha.warlock", new CombatStats(15, 10, 3, 7, 0, 2, 12, 4), new CombatStats(64, 10, 3, 7, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.warlock.light", 1, "1A4AE0E703D7F08F7D8C801A6D6C459A95A6BC3B45F61F12A914E04950CD6049", "unit.alpha.warlock", new CombatStats(15, 10, 3, 7, 0, 2, 12, 4), new CombatStats(64, 10, 3, 7, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.warlock.water", 1, "D8CECE27E53DD16B16F0BB6E3F836D813F239B2D97EB2A0D67B9D3051AF33AFE", "unit.alpha.warlock", new CombatStats(15, 10, 3, 7, 0, 2, 12, 4), new CombatStats(64, 10, 3, 7, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.warlock.wind", 1, "37AE610CBC6337B77D2562AAE14A3E5540D1E41CEA541A74B789E85D14673EB3", "unit.alpha.warlock", new CombatStats(15, 10, 3, 7, 0, 2, 12, 4), new CombatStats(64, 10, 3, 7, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.alpha.wolf.dark", 1, "965445BF67573D956BB7C85B8FE3C4422EB29941C75B67FF6E5D1632397CAE27", "unit.alpha.wolf", new CombatStats(15, 0, 5, 0, 1, 0, 10, 4), new CombatStats(64, 0, 5, 0, 1, 0, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.wolf.fire", 1, "3640E6877D482AD70C7D7602EB6927C293D28E7347B638B58989D5A42F54322C", "unit.alpha.wolf", new CombatStats(15, 0, 5, 0, 1, 0, 10, 4), new CombatStats(64, 0, 5, 0, 1, 0, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.wolf.light", 1, "AB6D729C742358E6E341C6E726CA8A701513C8548EC32CA192AA026DD0343520", "unit.alpha.wolf", new CombatStats(15, 0, 5, 0, 1, 0, 10, 4), new CombatStats(64, 0, 5, 0, 1, 0, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.wolf.water", 1, "6B7ECD8075ED96C58107C5B14537EEAF3A969056F910B3641F848B8753FFA766", "unit.alpha.wolf", new CombatStats(15, 0, 5, 0, 1, 0, 10, 4), new CombatStats(64, 0, 5, 0, 1, 0, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.alpha.wolf.wind", 1, "5FCB5761CE4F04E32D721AE458B1BC3E3EADD1CFAC54702819AA347B0AE3C4B9", "unit.alpha.wolf", new CombatStats(15, 0, 5, 0, 1, 0, 10, 4), new CombatStats(64, 0, 5, 0, 1, 0, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.legendary.oracle.dark", 1, "17099286A5FFBA93486C1E46631EC3590D3A68BA2A1A7AF1AAA9ABD3A1773C70", "unit.alpha.high-priest", new CombatStats(16, 12, 3, 7, 1, 2, 11, 4), new CombatStats(65, 12, 3, 7, 1, 2, 11, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.legendary.oracle.fire", 1, "1F3FFF09E70A4C3EFADE597A661E26052F3D391D37F7AB0BD4CBE30877D7BF90", "unit.alpha.high-priest", new CombatStats(16, 12, 3, 7, 1, 2, 11, 4), new CombatStats(65, 12, 3, 7, 1, 2, 11, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.legendary.oracle.light", 1, "D82E16656B6F7E4E70BDD142C4946B8C86CDA29CA71E8BAE7E43F0ACFC5D295E", "unit.alpha.high-priest", new CombatStats(16, 12, 3, 7, 1, 2, 11, 4), new CombatStats(65, 12, 3, 7, 1, 2, 11, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.legendary.oracle.water", 1, "F72E1F9AC81E8BEE48FC646F3FC3928ED2547B9D984050AA9315131B1A4CC038", "unit.alpha.high-priest", new CombatStats(16, 12, 3, 7, 1, 2, 11, 4), new CombatStats(65, 12, 3, 7, 1, 2, 11, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.legendary.oracle.wind", 1, "96AC7036B12FCE87129ED70F9393D552099CD229E5F13F1221844C2CC8746512", "unit.alpha.high-priest", new CombatStats(16, 12, 3, 7, 1, 2, 11, 4), new CombatStats(65, 12, 3, 7, 1, 2, 11, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.m3.caster-support", 1, "9598017CB5DD615175094CE0E58E29651A13E0CBDED02755FB0FA7931DFB02E2", "unit.m2.caster-support", new CombatStats(14, 9, 3, 6, 1, 2, 12, 4), new CombatStats(63, 9, 3, 6, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.m3.player-melee", 1, "B802D8DE4636947E08441B6973EFBEC11582ABE41ADAE730E6DCDE3B2B0552A5", "unit.m2.player-melee", new CombatStats(18, 0, 6, 0, 2, 1, 10, 4), new CombatStats(67, 0, 6, 0, 2, 1, 10, 4), ["BasicAttack"]),
        new AlphaKitBaseDefinition("character.m7.light-healer", 1, "C08A3FC49DDDDC0F4037E4C11FB02C834B7E7A47B084149EE4C951CE24B68C11", "unit.m2.caster-support", new CombatStats(16, 10, 3, 7, 1, 2, 12, 4), new CombatStats(65, 10, 3, 7, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new AlphaKitBaseDefinition("character.m7.wind-warrior", 1, "147C62B20D3F85F32D27387C06FC00ECBE5ADDDD1F9563BE734F7C5A0177162C", "unit.m2.player-melee", new CombatStats(17, 0, 6, 0, 1, 2, 11, 4), new CombatStats(66, 0, 6, 0, 1, 2, 11, 4), ["BasicAttack"])
    ]);

    /// <summary>
    /// The grid has 144 cells, listed row by row: y runs from 0 to 11 in the outer order and x runs
    /// from 0 to 11 in the inner order. Cell (x, y) is therefore at list position y*12+x; for
    /// example, (2,4) is at position 50. Most cells are (0, true, 1). The block with x 3–8 and y
    /// 2–9 has 1 as its second argument, except for eight cells at x 5–6 on rows 2, 5, 6 and 9,
    /// which have 0 and false. Columns 2 and 9 on rows 4–7 end with 2. The layout is unchanged
    /// under x→11−x and y→11−y, and an unmirrored edit breaks that symmetry.
    /// </summary>
    internal static readonly CombatGrid Grid = new(12, 12, [
        new GridCell(new GridCoordinate(0, 0), 0, true, 1), new GridCell(new GridCoordinate(1, 0), 0, true, 1), new GridCell(new GridCoordinate(2, 0), 0, true, 1), new GridCell(new GridCoordinate(3, 0), 0, true, 1), new GridCell(new GridCoordinate(4, 0), 0, true, 1), new GridCell(new GridCoordinate(5, 0), 0, true, 1), new GridCell(new GridCoordinate(6, 0), 0, true, 1), new GridCell(new GridCoordinate(7, 0), 0, true, 1), new GridCell(new GridCoordinate(8, 0), 0, true, 1), new GridCell(new GridCoordinate(9, 0), 0, true, 1), new GridCell(new GridCoordinate(10, 0), 0, true, 1), new GridCell(new GridCoordinate(11, 0), 0, true, 1),
        new GridCell(new GridCoordinate(0, 1), 0, true, 1), new GridCell(new GridCoordinate(1, 1), 0, true, 1), new GridCell(new GridCoordinate(2, 1), 0, true, 1), new GridCell(new GridCoordinate(3, 1), 0, true, 1), new GridCell(new GridCoordinate(4, 1), 0, true, 1), new GridCell(new GridCoordinate(5, 1), 0, true, 1), new GridCell(new GridCoordinate(6, 1), 0, true, 1), new GridCell(new GridCoordinate(7, 1), 0, true, 1), new GridCell(new GridCoordinate(8, 1), 0, true, 1), new GridCell(new GridCoordinate(9, 1), 0, true, 1), new GridCell(new GridCoordinate(10, 1), 0, true, 1), new GridCell(new GridCoordinate(11, 1), 0, true, 1),
        new GridCell(new GridCoordinate(0, 2), 0, true, 1), new GridCell(new GridCoordinate(1, 2), 0, true, 1), new GridCell(new GridCoordinate(2, 2), 0, true, 1), new GridCell(new GridCoordinate(3, 2), 1, true, 1), new GridCell(new GridCoordinate(4, 2), 1, true, 1), new GridCell(new GridCoordinate(5, 2), 0, false, 1), new GridCell(new GridCoordinate(6, 2), 0, false, 1), new GridCell(new GridCoordinate(7, 2), 1, true, 1), new GridCell(new GridCoordinate(8, 2), 1, true, 1), new GridCell(new GridCoordinate(9, 2), 0, true, 1), new GridCell(new GridCoordinate(10, 2), 0, true, 1), new GridCell(new GridCoordinate(11, 2), 0, true, 1),
        new GridCell(new GridCoordinate(0, 3), 0, true, 1), new GridCell(new GridCoordinate(1, 3), 0, true, 1), new GridCell(new GridCoordinate(2, 3), 0, true, 1), new GridCell(new GridCoordinate(3, 3), 1, true, 1), new GridCell(new GridCoordinate(4, 3), 1, true, 1), new GridCell(new GridCoordinate(5, 3), 1, true, 1), new GridCell(new GridCoordinate(6, 3), 1, true, 1), new GridCell(new GridCoordinate(7, 3), 1, true, 1), new GridCell(new GridCoordinate(8, 3), 1, true, 1), new GridCell(new GridCoordinate(9, 3), 0, true, 1), new GridCell(new GridCoordinate(10, 3), 0, true, 1), new GridCell(new GridCoordinate(11, 3), 0, true, 1),
        new GridCell(new GridCoordinate(0, 4), 0, true, 1), new GridCell(new GridCoordinate(1, 4), 0, true, 1), new GridCell(new GridCoordinate(2, 4), 0, true, 2), new GridCell(new GridCoordinate(3, 4), 1, true, 1), new GridCell(new GridCoordinate(4, 4), 1, true, 1), new GridCell(new GridCoordinate(5, 4), 1, true, 1), new GridCell(new GridCoordinate(6, 4), 1, true, 1), new GridCell(new GridCoordinate(7, 4), 1, true, 1), new GridCell(new GridCoordinate(8, 4), 1, true, 1), new GridCell(new GridCoordinate(9, 4), 0, true, 2), new GridCell(new GridCoordinate(10, 4), 0, true, 1), new GridCell(new GridCoordinate(11, 4), 0, true, 1),
        new GridCell(new GridCoordinate(0, 5), 0, true, 1), new GridCell(new GridCoordinate(1, 5), 0, true, 1), new GridCell(new GridCoordinate(2, 5), 0, true, 2), new GridCell(new GridCoordinate(3, 5), 1, true, 1), new GridCell(new GridCoordinate(4, 5), 1, true, 1), new GridCell(new GridCoordinate(5, 5), 0, false, 1), new GridCell(new GridCoordinate(6, 5), 0, false, 1), new GridCell(new GridCoordinate(7, 5), 1, true, 1), new GridCell(new GridCoordinate(8, 5), 1, true, 1), new GridCell(new GridCoordinate(9, 5), 0, true, 2), new GridCell(new GridCoordinate(10, 5), 0, true, 1), new GridCell(new GridCoordinate(11, 5), 0, true, 1),
        new GridCell(new GridCoordinate(0, 6), 0, true, 1), new GridCell(new GridCoordinate(1, 6), 0, true, 1), new GridCell(new GridCoordinate(2, 6), 0, true, 2), new GridCell(new GridCoordinate(3, 6), 1, true, 1), new GridCell(new GridCoordinate(4, 6), 1, true, 1), new GridCell(new GridCoordinate(5, 6), 0, false, 1), new GridCell(new GridCoordinate(6, 6), 0, false, 1), new GridCell(new GridCoordinate(7, 6), 1, true, 1), new GridCell(new GridCoordinate(8, 6), 1, true, 1), new GridCell(new GridCoordinate(9, 6), 0, true, 2), new GridCell(new GridCoordinate(10, 6), 0, true, 1), new GridCell(new GridCoordinate(11, 6), 0, true, 1),
        new GridCell(new GridCoordinate(0, 7), 0, true, 1), new GridCell(new GridCoordinate(1, 7), 0, true, 1), new GridCell(new GridCoordinate(2, 7), 0, true, 2), new GridCell(new GridCoordinate(3, 7), 1, true, 1), new GridCell(new GridCoordinate(4, 7), 1, true, 1), new GridCell(new GridCoordinate(5, 7), 1, true, 1), new GridCell(new GridCoordinate(6, 7), 1, true, 1), new GridCell(new GridCoordinate(7, 7), 1, true, 1), new GridCell(new GridCoordinate(8, 7), 1, true, 1), new GridCell(new GridCoordinate(9, 7), 0, true, 2), new GridCell(new GridCoordinate(10, 7), 0, true, 1), new GridCell(new GridCoordinate(11, 7), 0, true, 1),
        new GridCell(new GridCoordinate(0, 8), 0, true, 1), new GridCell(new GridCoordinate(1, 8), 0, true, 1), new GridCell(new GridCoordinate(2, 8), 0, true, 1), new GridCell(new GridCoordinate(3, 8), 1, true, 1), new GridCell(new GridCoordinate(4, 8), 1, true, 1), new GridCell(new GridCoordinate(5, 8), 1, true, 1), new GridCell(new GridCoordinate(6, 8), 1, true, 1), new GridCell(new GridCoordinate(7, 8), 1, true, 1), new GridCell(new GridCoordinate(8, 8), 1, true, 1), new GridCell(new GridCoordinate(9, 8), 0, true, 1), new GridCell(new GridCoordinate(10, 8), 0, true, 1), new GridCell(new GridCoordinate(11, 8), 0, true, 1),
        new GridCell(new GridCoordinate(0, 9), 0, true, 1), new GridCell(new GridCoordinate(1, 9), 0, true, 1), new GridCell(new GridCoordinate(2, 9), 0, true, 1), new GridCell(new GridCoordinate(3, 9), 1, true, 1), new GridCell(new GridCoordinate(4, 9), 1, true, 1), new GridCell(new GridCoordinate(5, 9), 0, false, 1), new GridCell(new GridCoordinate(6, 9), 0, false, 1), new GridCell(new GridCoordinate(7, 9), 1, true, 1), new GridCell(new GridCoordinate(8, 9), 1, true, 1), new GridCell(new GridCoordinate(9, 9), 0, true, 1), new GridCell(new GridCoordinate(10, 9), 0, true, 1), new GridCell(new GridCoordinate(11, 9), 0, true, 1),
        new GridCell(new GridCoordinate(0, 10), 0, true, 1), new GridCell(new GridCoordinate(1, 10), 0, true, 1), new GridCell(new GridCoordinate(2, 10), 0, true, 1), new GridCell(new GridCoordinate(3, 10), 0, true, 1), new GridCell(new GridCoordinate(4, 10), 0, true, 1), new GridCell(new GridCoordinate(5, 10), 0, true, 1), new GridCell(new GridCoordinate(6, 10), 0, true, 1), new GridCell(new GridCoordinate(7, 10), 0, true, 1), new GridCell(new GridCoordinate(8, 10), 0, true, 1), new GridCell(new GridCoordinate(9, 10), 0, true, 1), new GridCell(new GridCoordinate(10, 10), 0, true, 1), new GridCell(new GridCoordinate(11, 10), 0, true, 1),
        new GridCell(new GridCoordinate(0, 11), 0, true, 1), new GridCell(new GridCoordinate(1, 11), 0, true, 1), new GridCell(new GridCoordinate(2, 11), 0, true, 1), new GridCell(new GridCoordinate(3, 11), 0, true, 1), new GridCell(new GridCoordinate(4, 11), 0, true, 1), new GridCell(new GridCoordinate(5, 11), 0, true, 1), new GridCell(new GridCoordinate(6, 11), 0, true, 1), new GridCell(new GridCoordinate(7, 11), 0, true, 1), new GridCell(new GridCoordinate(8, 11), 0, true, 1), new GridCell(new GridCoordinate(9, 11), 0, true, 1), new GridCell(new GridCoordinate(10, 11), 0, true, 1), new GridCell(new GridCoordinate(11, 11), 0, true, 1),
    ]);

    /// <summary>
    /// There are five enemy units in column x=10, on rows 1, 3, 5, 7 and 9, all facing West. Each
    /// unit's stats and ability list equal the first stat block and abilities of the same class
    /// among the alpha entries in Definitions, not the block that is 49 higher. The values are 18
    /// for the knight, 14 for the archer, 13 for the mage, 14 for the priest and 15 for the wolf.
    /// All five positions fall on plain (0, true, 1) cells of Grid, outside the false cells at x
    /// 5–6. The positions mirror the player column, since 11−10 gives 1.
    /// </summary>
    internal static readonly IReadOnlyList<EncounterUnitSnapshot> Npcs = Array.AsReadOnly(
    [
        new EncounterUnitSnapshot("qa5.crossroads.enemy.01.knight", CombatTeam.Enemy, new GridCoordinate(10, 1), Facing.West, new CombatStats(18, 0, 6, 0, 2, 1, 10, 4), ["BasicAttack"]),
        new EncounterUnitSnapshot("qa5.crossroads.enemy.02.archer", CombatTeam.Enemy, new GridCoordinate(10, 3), Facing.West, new CombatStats(14, 6, 6, 0, 1, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new EncounterUnitSnapshot("qa5.crossroads.enemy.03.mage", CombatTeam.Enemy, new GridCoordinate(10, 5), Facing.West, new CombatStats(13, 9, 3, 6, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new EncounterUnitSnapshot("qa5.crossroads.enemy.04.priest", CombatTeam.Enemy, new GridCoordinate(10, 7), Facing.West, new CombatStats(14, 9, 3, 6, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new EncounterUnitSnapshot("qa5.crossroads.enemy.05.wolf", CombatTeam.Enemy, new GridCoordinate(10, 9), Facing.West, new CombatStats(15, 0, 5, 0, 1, 0, 10, 4), ["BasicAttack"])
    ]);

    /// <summary>
    /// These five ids equal the ids in PlayerPlacements, in the same order. The two lists are kept
    /// in step only by their literals, so adding, removing, reordering or renaming a player unit
    /// means editing both lists. Each id carries a number from 01 to 05 and a class suffix, and
    /// that suffix matches the stats and abilities of the placement with the same id.
    /// </summary>
    internal static readonly IReadOnlyList<string> PlayerActors = Array.AsReadOnly(
    [
        "qa5.crossroads.player.01.knight",
        "qa5.crossroads.player.02.archer",
        "qa5.crossroads.player.03.mage",
        "qa5.crossroads.player.04.priest",
        "qa5.crossroads.player.05.wolf"
    ]);

    /// <summary>
    /// This list mirrors Npcs entry by entry. It has the same class order, the same stat literals
    /// and the same ability lists, but the team is Player, the column is x=1 instead of 10, and the
    /// units face East instead of West. Each player shares a row with its enemy counterpart; for
    /// example, the player knight at (1,1) faces the enemy knight at (10,1), nine columns away.
    /// Because the two sides differ only in team, column and facing, the starting setup matches the
    /// grid's left-right symmetry. Changing one side without the other breaks that match.
    /// </summary>
    internal static readonly IReadOnlyList<EncounterUnitSnapshot> PlayerPlacements = Array.AsReadOnly(
    [
        new EncounterUnitSnapshot("qa5.crossroads.player.01.knight", CombatTeam.Player, new GridCoordinate(1, 1), Facing.East, new CombatStats(18, 0, 6, 0, 2, 1, 10, 4), ["BasicAttack"]),
        new EncounterUnitSnapshot("qa5.crossroads.player.02.archer", CombatTeam.Player, new GridCoordinate(1, 3), Facing.East, new CombatStats(14, 6, 6, 0, 1, 1, 10, 4), ["AlphaPhysicalShot", "BasicAttack"]),
        new EncounterUnitSnapshot("qa5.crossroads.player.03.mage", CombatTeam.Player, new GridCoordinate(1, 5), Facing.East, new CombatStats(13, 9, 3, 6, 0, 2, 12, 4), ["BasicAttack", "MagicBolt"]),
        new EncounterUnitSnapshot("qa5.crossroads.player.04.priest", CombatTeam.Player, new GridCoordinate(1, 7), Facing.East, new CombatStats(14, 9, 3, 6, 1, 2, 12, 4), ["BasicAttack", "Heal", "MagicBolt"]),
        new EncounterUnitSnapshot("qa5.crossroads.player.05.wolf", CombatTeam.Player, new GridCoordinate(1, 9), Facing.East, new CombatStats(15, 0, 5, 0, 1, 0, 10, 4), ["BasicAttack"])
    ]);
}
