/*
 * Declares managed copies of a native speech engine's constants: a stdcall callback signature plus
 * enums for engine and voice parameters, language dialect codes, callback messages and return
 * codes, filter and dictionary errors, parts of speech and dictionary volumes. The enums hold no
 * logic. Their numeric values are what cross the native boundary, so each must match the engine's
 * value exactly. The callback's Msg and return value are plain ints, so ECIMessage and
 * ECICallbackReturn values need casts on each side.
 */
using System.Runtime.InteropServices;

namespace IBM.ECI
{
    /// <summary>
    /// StdCall must match the convention of the native caller. A delegate handed to native code
    /// must stay referenced from managed code for as long as the engine may call it, or the garbage
    /// collector can reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int ECICallbackDelegate(System.IntPtr hEngine, int Msg, int lParam, System.IntPtr pData);

    /// <summary>
    /// The values are not contiguous: 4, 6 and 11 are missing. A loop from 0 to eciNumParams
    /// therefore passes integers with no member, since only 14 members come before eciNumParams =
    /// 17.
    /// </summary>
    public enum ECIParam
    {
        eciSynthMode = 0,
        eciInputType = 1,
        eciTextMode = 2,
        eciDictionary = 3,
        eciSampleRate = 5,
        eciWantPhonemeIndices = 7,
        eciRealWorldUnits = 8,
        eciLanguageDialect = 9,
        eciNumberMode = 10,
        eciWantWordIndex = 12,
        eciNumDeviceBlocks = 13,
        eciSizeDeviceBlocks = 14,
        eciNumPrerollDeviceBlocks = 15,
        eciSizePrerollDeviceBlocks = 16,
        eciNumParams = 17
    }

    /// <summary>
    /// The upper bits pick a language in steps of 0x10000 and the low bits pick a variant. For
    /// example, eciBritishEnglish 0x10001 is eciGeneralAmericanEnglish plus 1, and names ending in
    /// UCS add 0x800 to their base, as 0x60000 becomes 0x60800.
    /// </summary>
    public enum ECILanguageDialect
    {
        NODEFINEDCODESET = 0,
        eciGeneralAmericanEnglish = 0x10000,
        eciBritishEnglish = 0x10001,
        eciCastilianSpanish = 0x20000,
        eciMexicanSpanish = 0x20001,
        eciStandardFrench = 0x30000,
        eciCanadianFrench = 0x30001,
        eciStandardGerman = 0x40000,
        eciStandardItalian = 0x50000,
        eciMandarinChinese = 0x60000,
        /// <summary>
        /// Several names share a value with another member, here 0x60000. Enum.ToString on such a
        /// value may return either name, so compare dialects numerically rather than by name.
        /// </summary>
        eciMandarinChineseGB = 0x60000,
        eciMandarinChinesePinYin = 0x60100,
        eciMandarinChineseUCS = 0x60800,
        eciTaiwaneseMandarin = 0x60001,
        eciTaiwaneseMandarinBig5 = 0x60001,
        eciTaiwaneseMandarinZhuYin = 0x60101,
        eciTaiwaneseMandarinPinYin = 0x60201,
        eciTaiwaneseMandarinUCS = 0x60801,
        eciBrazilianPortuguese = 0x70000,
        eciStandardJapanese = 0x80000,
        eciStandardJapaneseSJIS = 0x80000,
        eciStandardJapaneseUCS = 0x80800,
        eciStandardFinnish = 0x90000,
        eciStandardKorean = 0xA0000,
        eciStandardKoreanUHC = 0xA0000,
        eciStandardKoreanUCS = 0xA0800,
        eciStandardCantonese = 0xB0000,
        eciStandardCantoneseGB = 0xB0000,
        eciStandardCantoneseUCS = 0xB0800,
        eciHongKongCantonese = 0xB0001,
        eciHongKongCantoneseBig5 = 0xB0001,
        eciHongKongCantoneseUCS = 0xB0801,
        eciStandardDutch = 0xC0000,
        eciStandardNorwegian = 0xD0000,
        eciStandardSwedish = 0xE0000,
        eciStandardDanish = 0xF0000
    }

    public enum ECICallbackReturn
    {
        eciDataNotProcessed = 0,
        eciDataProcessed = 1,
        eciDataAbort = 2
    }

    public enum ECIMessage
    {
        eciWaveformBuffer = 0,
        eciPhonemeBuffer = 1,
        eciIndexReply = 2,
        eciPhonemeIndexReply = 3,
        eciWordIndexReply = 4
    }

    /// <summary>
    /// eciNumVoiceParams is 8, the count of the contiguous members 0 to 7 above it, so it serves as
    /// an exclusive loop bound.
    /// </summary>
    public enum ECIVoiceParam
    {
        eciGender = 0,
        eciHeadSize = 1,
        eciPitchBaseline = 2,
        eciPitchFluctuation = 3,
        eciRoughness = 4,
        eciBreathiness = 5,
        eciSpeed = 6,
        eciVolume = 7,
        eciNumVoiceParams = 8
    }

    /// <summary>
    /// Members after the first take implicit values 1 to 4 in declaration order. Inserting or
    /// reordering members would change the codes matched against native results.
    /// </summary>
    public enum ECIFilterError
    {
        FilterNoError = 0,
        FilterFileNotFound,
        FilterOutOfMemory,
        FilterInternalError,
        FilterAccessError
    }

    /// <summary>
    /// Implicit numbering runs from 1 to 7 after DictNoError and ends with DictInvalidVolume = 7.
    /// The declaration order is part of the contract.
    /// </summary>
    public enum ECIDictError
    {
        DictNoError = 0,
        DictFileNotFound,
        DictOutOfMemory,
        DictInternalError,
        DictNoEntry,
        DictErrLookUpKey,
        DictAccessError,
        DictInvalidVolume
    }

    public enum ECIPartOfSpeech
    {
        eciUndefinedPOS = 0,
        eciFutsuuMeishi = 1,
        eciKoyuuMeishi = 2,
        eciMingCi = 3
    }

    public enum ECIDictVolume
    {
        eciMainDict = 0,
        eciRootDict = 1,
        eciAbbvDict = 2,
        eciMainDictExt = 3
    }
}
