/*
 * Defines constants and a callback type for calling the BASS audio library through ManagedBass.
 * These are a DSP callback delegate, flag enums for device info, stream and sample creation and
 * device setup, and small enums for DirectSound interfaces, 3D algorithms and DirectX effect phase
 * and waveform. Flag values are combined with bitwise OR and tested with AND. BassFlags reuses the
 * same bits for different add-ons, so the meaning of a value depends on the function that receives
 * it.
 */
using System;

namespace ManagedBass
{
    /// <summary>
    /// No UnmanagedFunctionPointer attribute is given, so marshaling uses the default platform
    /// convention. The delegate instance must stay referenced as long as native code may call it.
    /// </summary>
    public delegate void DSPProcedure(int Handle, int Channel, IntPtr Buffer, int Length, IntPtr User);

    [Flags]
    public enum DeviceInfoFlags
    {
        None = 0,
        Enabled = 1,
        Default = 2,
        Initialized = 4,
        Loopback = 8,
        /// <summary>
        /// -16777216 is 0xFF000000 as a signed int. The top eight bits form a field rather than a
        /// flag, so extract them with flags &amp; TypeMask instead of HasFlag.
        /// </summary>
        TypeMask = -16777216
    }

    /// <summary>
    /// The enum is backed by uint because Unicode needs bit 31 (2147483648), which does not fit in
    /// a positive int.
    /// </summary>
    [Flags]
    public enum BassFlags : uint
    {
        Default = 0,
        Byte = 1,
        Mono = 2,
        Loop = 4,
        Bass3D = 8,
        SoftwareMixing = 16,
        FX = 128,
        Float = 256,
        Prescan = 131072,
        AutoFree = 262144,
        RestrictDownloadRate = 524288,
        StreamDownloadBlocks = 1048576,
        Decode = 2097152,
        StreamStatus = 8388608,
        AsyncFile = 1073741824,
        Unicode = 2147483648,
        /// <summary>
        /// From here on, members reuse low bits already taken above. For example, FxBpmBackground,
        /// MidiNoHeader and SampleChannelNew all equal Byte (1), so HasFlag and ToString cannot
        /// tell them apart; pass only the group meant for the target function.
        /// </summary>
        FxBpmBackground = 1,
        FXBpmMult2 = 2,
        FxTempoAlgorithmLinear = 512,
        FxTempoAlgorithmCubic = 1024,
        FxTempoAlgorithmShannon = 2048,
        FxFreeSource = 65536,
        MidiNoHeader = 1,
        Midi16Bit = 2,
        MidiNoSystemReset = 2048,
        MidiDecayEnd = 4096,
        MidiNoFx = 8192,
        MidiDecaySeek = 16384,
        MidiNoCrop = 32768,
        MidiNoteOff1 = 65536,
        MidiFontMemoryMap = 131072,
        MidiFontXGDRUMS = 262144,
        SincInterpolation = 8388608,
        MusicRamp = 512,
        MusicSensitiveRamping = 1024,
        MusicSurround = 2048,
        MusicSurround2 = 4096,
        MusicFT2Mod = 8192,
        MusicFT2PAN = 8192,
        MusicPT1Mod = 16384,
        MusicPositionReset = 32768,
        MusicNonInterpolated = 65536,
        MusicStopBack = 524288,
        MusicNoSample = 1048576,
        MusicPositionResetEx = 4194304,
        MuteMax = 32,
        VAM = 64,
        SampleOverrideLowestVolume = 65536,
        SampleOverrideLongestPlaying = 131072,
        /// <summary>
        /// 196608 is 65536 + 131072, both override bits together, so
        /// HasFlag(SampleOverrideLowestVolume) is also true for this value. Compare the masked bits
        /// for equality instead.
        /// </summary>
        SampleOverrideDistance = 196608,
        SampleChannelNew = 1,
        SampleChannelStream = 2,
        CDSubChannel = 512,
        CDSubchannelNoHW = 1024,
        CdC2Errors = 2048,
        MixerChanAbsolute = 4096,
        SplitSlave = 4096,
        SplitPosition = 8192,
        MixerResume = 4096,
        MixerPositionEx = 8192,
        MixerChanBuffer = 8192,
        /// <summary>
        /// Each obsolete alias keeps the same value as its replacement. Old code still compiles,
        /// with a warning, and produces identical bits.
        /// </summary>
        [System.Obsolete("Renamed to MixerChanBuffer for clarity.")]
        MixerBuffer = 8192,
        MixerChanLimit = 16384,
        [System.Obsolete("Renamed to MixerChanLimit for clarity.")]
        MixerLimit = 16384,
        MixerEnd = 65536,
        MixerChanMatrix = 65536,
        [System.Obsolete("Renamed to MixerChanMatrix for clarity.")]
        MixerMatrix = 65536,
        MixerNonStop = 131072,
        MixerChanPause = 131072,
        [System.Obsolete("Renamed to MixerChanPause for clarity.")]
        MixerPause = 131072,
        MixerChanDownMix = 4194304,
        [System.Obsolete("Renamed to MixerChanDownMix for clarity.")]
        MixerDownMix = 4194304,
        MixerChanNoRampin = 8388608,
        [System.Obsolete("Renamed to MixerChanNoRampin for clarity.")]
        MixerNoRampin = 8388608,
        RecordPause = 32768,
        RecordEchoCancel = 8192,
        RecordAGC = 16384,
        /// <summary>
        /// Speaker values live in bits 24 and up. SpeakerPairN is N × 16777216 (N &lt;&lt; 24), so
        /// SpeakerPair3 = 50331648.
        /// </summary>
        SpeakerFront = 16777216,
        SpeakerRear = 33554432,
        SpeakerCenterLFE = 50331648,
        SpeakerRearCenter = 67108864,
        SpeakerPair1 = 16777216,
        SpeakerPair2 = 33554432,
        SpeakerPair3 = 50331648,
        SpeakerPair4 = 67108864,
        SpeakerPair5 = 83886080,
        SpeakerPair6 = 100663296,
        SpeakerPair7 = 117440512,
        SpeakerPair8 = 134217728,
        SpeakerPair9 = 150994944,
        SpeakerPair10 = 167772160,
        SpeakerPair11 = 184549376,
        SpeakerPair12 = 201326592,
        SpeakerPair13 = 218103808,
        SpeakerPair14 = 234881024,
        SpeakerPair15 = 251658240,
        /// <summary>
        /// SpeakerLeft (bit 28) and SpeakerRight (bit 29) are added to a pair to pick one side.
        /// SpeakerFrontLeft 285212672 = 268435456 + 16777216, and SpeakerLFE 587202560 = 536870912
        /// + 50331648, the right side of pair 3.
        /// </summary>
        SpeakerLeft = 268435456,
        SpeakerRight = 536870912,
        SpeakerFrontLeft = 285212672,
        SpeakerRearLeft = 301989888,
        SpeakerCenter = 318767104,
        SpeakerRearCenterLeft = 335544320,
        SpeakerFrontRight = 553648128,
        SpeakerRearRight = 570425344,
        SpeakerLFE = 587202560,
        SpeakerRearCenterRight = 603979776,
        AacFrame960 = 4096,
        AacStereo = 4194304,
        DSDOverPCM = 1024,
        DSDRaw = 512,
        Ac3DownmixStereo = 512,
        Ac3DownmixQuad = 1024,
        /// <summary>
        /// 1536 is 512 + 1024, so Ac3DownmixDolby overlaps both Ac3DownmixStereo and
        /// Ac3DownmixQuad. Test it by equality on the masked bits.
        /// </summary>
        Ac3DownmixDolby = 1536,
        Ac3DRC = 2048,
        DShowNoAudioProcessing = 524288,
        DShowStreamMix = 16777216,
        DShowAutoDVD = 67108864,
        DShowLoop = 134217728,
        DShowVideoProcessing = 131072,
        /// <summary>
        /// BassLoudnessCurrent is 0, the same as Default. HasFlag with a zero value is true for any
        /// value, so this member cannot be detected with HasFlag.
        /// </summary>
        BassLoudnessCurrent = 0,
        BassLoudnessIntegrated = 1,
        BassLoudnessRange = 2,
        BassLoudnessPeak = 4,
        BassLoudnessTruePeak = 8,
        BassLoudnessAutofree = 32768,
        WVStereo = 4194304
    }

    /// <summary>
    /// These flags are separate from BassFlags. Numbers such as Byte = 1 and Mono = 2 mean the same
    /// here only because both enums declare them, and they apply only to device initialisation.
    /// </summary>
    [Flags]
    public enum DeviceInitFlags
    {
        Default = 0,
        Byte = 1,
        Mono = 2,
        Device3D = 4,
        Bits16 = 8,
        Latency = 256,
        CPSpeakers = 1024,
        ForcedSpeakerAssignment = 2048,
        NoSpeakerAssignment = 4096,
        DMix = 8192,
        Frequency = 16384,
        Stereo = 32768,
        Hog = 65536,
        AudioTrack = 131072,
        DirectSound = 262144
    }

    public enum DSInterface
    {
        /// <summary>
        /// Numbering starts at 1, and IDirectSound3DListener takes 2 implicitly.
        /// </summary>
        IDirectSound = 1,
        IDirectSound3DListener
    }

    public enum Algorithm3D
    {
        Default = 0,
        Off,
        Full,
        Light
    }

    /// <summary>
    /// Implicit values 0 to 4 follow declaration order from Negative180 to Positive180. Reordering
    /// would shift every phase value sent to native code.
    /// </summary>
    public enum DXPhase
    {
        Negative180 = 0,
        Negative90,
        Zero,
        Positive90,
        Positive180
    }

    public enum DXWaveform
    {
        Triangle = 0,
        Sine
    }
}
