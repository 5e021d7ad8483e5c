/*
 * Numbers the kinds of hierarchy objects as byte values from 1 to 21, covering sounds, containers,
 * actions, events, buses, music nodes, attenuation, effects and modulators.
 */
using System;

namespace NorteDor.AkPlayer
{
    public enum HircType : byte
    {
        State = 1,
        Sound = 2,
        Action = 3,
        Event = 4,
        RanSeqCntr = 5,
        SwitchCntr = 6,
        ActorMixer = 7,
        AudioBus = 8,
        LayerCntr = 9,
        MusicSegment = 10,
        MusicTrack = 11,
        MusicSwitch = 12,
        MusicRanSeq = 13,
        Attenuation = 14,
        DialogueEvent = 15,
        FxShareSet = 16,
        FxCustom = 17,
        AuxBus = 18,
        Lfo = 19,
        Envelope = 20,
        AudioDevice = 21,
    }
}
