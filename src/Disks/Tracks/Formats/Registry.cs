namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>
/// Every track handler the format search knows: the handlers of each format class in this folder,
/// gathered in one list. Each handler's id is its own.
/// </summary>
internal static class Registry
{
    /// <summary>The handlers of every format class.</summary>
    public static IEnumerable<TrackHandler> Handlers() =>
    [
        .. AmigaDos.Handlers(), .. Fears.Handlers(), .. FederationOfFreeTraders.Handlers(), .. Firebird.Handlers(),
        .. FlimbosQuest.Handlers(), .. FullContact.Handlers(), .. FunFactory.Handlers(), .. Fuzzball.Handlers(),
        .. Garrison.Handlers(), .. GhostBattle.Handlers(), .. Gladiators.Handlers(), .. Ibm.Handlers(),
        .. IbmImg.Handlers(), .. Savage.Handlers(), .. SegaSystem24.Handlers(), .. Sensible.Handlers(),
        .. Sextett.Handlers(), .. ShadowBeast.Handlers(), .. Shuffle.Handlers(), .. Silkworm.Handlers(),
        .. SinkOrSwim.Handlers(), .. SkaermtroldenHugo.Handlers(), .. Sliders.Handlers(), .. SlidingSkill.Handlers(),
        .. Smartdos.Handlers(), .. WayneGretzky.Handlers(), .. WjsDesign.Handlers(), .. WorldChampionshipBoxing.Handlers(),
        .. XOut.Handlers(), .. Xenon2.Handlers(), .. Xorron2001.Handlers(), .. XtrollDualformat.Handlers(),
        .. YoJoe.Handlers(), .. Zgz.Handlers(), .. Zyconix.Handlers(), .. Zzkj.Handlers(),
    ];
}
