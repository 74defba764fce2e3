
/*
 * Declares enums for automation targets and track kinds, each member with an explicit integer
 * value.
 */
namespace DAWCito.Data
{
public enum AutomationTargetKind
{
    TrackVolume = 0,
    TrackPan = 1,
    MixerSend = 2,
    PluginParameter = 3,
    MasterGain = 4,
    Tempo = 5
}

public enum TrackKind
{
    Instrument = 0,
    Midi = 1,
    Audio = 2,
    Bus = 3,
    Master = 4
}
}
