/*
 * Turns a track handler's id into the name shown for it. Description first looks the id up in a
 * fixed table. Failing that, it splits off a trailing "_long_" and cell-count suffix, names the
 * part before it by calling itself, and appends the count. An id that matches neither way is
 * returned unchanged.
 */
namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// The display names of the track handlers, by handler id. A long track's id carries its length in
/// cells, and its name says so; an id not in the table is shown as it is.
/// </summary>
public static class TrackTypes
{
    /// <summary>
    /// Keys are whole handler ids, matched with the default string comparer, so a lookup is exact
    /// and case-sensitive. None of the keys carries a "_long_" suffix, so a long track is named
    /// from its base entry plus the count that Description adds. For example, "xenon2_longtrack" is
    /// its own entry, and because it has no "_long_" it is never split.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        ["unformatted"] = "Unformatted",
        ["amigados"] = "AmigaDOS",
        ["amigados_unknown_length"] = "AmigaDOS, length unknown",
        ["ibm_mfm_dd"] = "IBM MFM, double density",
        ["ibm_mfm_hd"] = "IBM MFM, high density",
        ["ibm_mfm_ed"] = "IBM MFM, extra density",
        ["ibm_mfm_dd_recovery"] = "IBM MFM, double density, bad sectors kept",
        ["ibm_mfm_dd_unknown_length"] = "IBM MFM, double density, length unknown",
        ["ibm_fm_sd"] = "IBM FM, single density",
        ["ibm_fm_dd"] = "IBM FM, double density",
        ["ibm_fm_sd_recovery"] = "IBM FM, single density, bad sectors kept",
        ["dec_rx01"] = "DEC RX01",
        ["dec_rx02"] = "DEC RX02",
        ["dec_rx01_525"] = "DEC RX01, 5.25\"",
        ["dec_rx02_525"] = "DEC RX02, 5.25\"",
        ["ibm_pc_dd"] = "IBM PC 720K, 9 sectors",
        ["ibm_pc_dd_10sec"] = "IBM PC 800K, 10 sectors",
        ["ibm_pc_hd_5_25"] = "IBM PC 1.2M, 5.25\"",
        ["ibm_pc_hd"] = "IBM PC 1.44M",
        ["ibm_pc_ed"] = "IBM PC 2.88M",
        ["siemens_isdx_hd"] = "Siemens iSDX",
        ["microsoft_dmf_hd"] = "Microsoft DMF",
        ["trace_traceback_hd"] = "Trace Traceback",
        ["acorn_adfs_s_m_l"] = "Acorn ADFS S/M/L",
        ["acorn_adfs_d_e"] = "Acorn ADFS D/E",
        ["acorn_adfs_f"] = "Acorn ADFS F",
        ["atari_st_720kb"] = "Atari ST 720K",
        ["fears"] = "Fears",
        ["federation_of_free_traders"] = "Federation of Free Traders",
        ["firebird"] = "Firebird",
        ["ikplus"] = "IK+",
        ["afterburner_data"] = "After Burner data",
        ["quartz_a"] = "Quartz A",
        ["quartz_b"] = "Quartz B",
        ["flimbos_quest_a"] = "Flimbo's Quest A",
        ["flimbos_quest_b"] = "Flimbo's Quest B",
        ["full_contact"] = "Full Contact",
        ["fun_factory"] = "Fun Factory",
        ["gadgetslostintime_a"] = "Gadgets Lost in Time A",
        ["gadgetslostintime_b"] = "Gadgets Lost in Time B",
        ["fuzzball"] = "Fuzzball",
        ["garrison_dir"] = "Garrison directory",
        ["garrison"] = "Garrison",
        ["ghost_battle"] = "Ghost Battle",
        ["gladiators"] = "Gladiators",
        ["savage"] = "Savage",
        ["sega_system_24"] = "Sega System 24",
        ["sensible"] = "Sensible Software",
        ["sextett_protection"] = "Sextett protection",
        ["shadow_beast"] = "Shadow of the Beast",
        ["shadow_beast_190c"] = "Shadow of the Beast, long track",
        ["shadow_beast_2"] = "Shadow of the Beast II",
        ["shuffle"] = "Shuffle",
        ["silkworm"] = "Silkworm",
        ["sink_or_swim"] = "Sink or Swim",
        ["skaermtrolden_hugo"] = "Hugo (Skærmtrolden)",
        ["sliders"] = "Sliders",
        ["sliding_skill"] = "Sliding Skill",
        ["smartdos"] = "SmartDOS",
        ["wayne_gretzky"] = "Wayne Gretzky Hockey",
        ["anarchy"] = "Anarchy",
        ["baal"] = "Baal",
        ["ork_a"] = "Ork A",
        ["ork_b"] = "Ork B",
        ["beastlord_a"] = "Beastlord A",
        ["beastlord_b"] = "Beastlord B",
        ["creatures_a"] = "Creatures A",
        ["creatures_b"] = "Creatures B",
        ["spell_bound"] = "Spell Bound",
        ["world_championship_boxing"] = "World Championship Boxing Manager",
        ["x_out"] = "X-Out",
        ["xenon2"] = "Xenon 2",
        ["xenon2_longtrack"] = "Xenon 2, long track",
        ["xorron_2001"] = "Xorron 2001",
        ["xorron_2001_short"] = "Xorron 2001, short track",
        ["xtroll_dualformat"] = "Xtroll dual format",
        ["yo_joe_a"] = "Yo! Joe! A",
        ["yo_joe_b"] = "Yo! Joe! B",
        ["yo_joe_boot"] = "Yo! Joe! boot",
        ["zgz"] = "ZGZ",
        ["zyconix"] = "Zyconix",
        ["zzkj_boot"] = "ZZKJ boot",
        ["zzkj_11sec"] = "ZZKJ, 11 sectors",
    };

    /// <summary>The display name of a handler id.</summary>
    public static string Description(string id)
    {
        // The table is checked first, so an id listed here is never split, even if it contains
        // "_long_".
        if (Names.TryGetValue(id, out string? name))
        {
            return name;
        }

        // LastIndexOf splits at the final "_long_", so a base id that itself contains "_long_"
        // further left stays whole. Because at must be greater than 0, an id that starts with
        // "_long_" has no base and is shown as it is.
        int at = id.LastIndexOf("_long_", StringComparison.Ordinal);
        // The six characters of "_long_" are skipped and the rest must parse as a uint, otherwise
        // the raw id is returned. The base is named by recursion, so an unknown base still shows
        // as its raw text. For example, "ibm_pc_dd_long_105500" splits at 9, giving "IBM PC 720K,
        // 9 sectors, long track of 105,500 cells". The group separator in the count comes from the
        // current culture.
        return at > 0 && uint.TryParse(id.AsSpan(at + 6), out uint cells)
            ? $"{Description(id[..at])}, long track of {cells:N0} cells"
            : id;
    }
}
