/*
 * Defines the result codes, preset voices and languages used with the ViaVoice wrapper. The
 * language values are taken from the IBM.ECI dialect enum, so their numbers are that library's
 * own.
 */
using IBM.ECI;

namespace MireRia.API_Speech
{
    /// <summary>
    /// ViaVoice 接口的执行结果。0 及正值表示成功，负值为失败编码。
    /// </summary>
    public enum VVTTSResult
    {
        Success = 0,
        /// <summary>
        /// This code is positive, so a check for negative results treats it as success.
        /// </summary>
        AlreadyInitialized = 1,
        NotInitialized = -1,
        InvalidParameter = -2,
        /// <summary>
        /// 正在朗读时再次开始朗读，或排队的文本在开始前已被停止。
        /// </summary>
        Busy = -3,
        /// <summary>
        /// Kept separate from Busy, which already covers queued text that was stopped before it
        /// started.
        /// </summary>
        Cancelled = -4,
        LoadFailed = -5,
        SynthesisFailed = -6,
        BufferTooSmall = -7
    }

    /// <summary>
    /// ViaVoice 的发音人，取值为 ECI 的预设发音人编号 1 到 7。
    /// </summary>
    public enum VVTTSVoice
    {
        /// <summary>
        /// Numbering starts at 1, so default(VVTTSVoice), which is 0, matches no member.
        /// </summary>
        Male1 = 1,
        Female1 = 2,
        Child = 3,
        Male2 = 4,
        Male3 = 5,
        Female2 = 6,
        ElderlyFemale = 7
    }

    /// <summary>
    /// ViaVoice 的语言，取值为 ECI 的语言方言编码。
    /// </summary>
    public enum VVTTSLanguage
    {
        /// <summary>
        /// Each member is cast from the matching ECILanguageDialect member, keeping the ECI
        /// numbering; a new language needs its ECI member cast the same way.
        /// </summary>
        GeneralAmericanEnglish = (int)ECILanguageDialect.eciGeneralAmericanEnglish,
        BritishEnglish = (int)ECILanguageDialect.eciBritishEnglish,
        CastilianSpanish = (int)ECILanguageDialect.eciCastilianSpanish,
        MexicanSpanish = (int)ECILanguageDialect.eciMexicanSpanish,
        StandardFrench = (int)ECILanguageDialect.eciStandardFrench,
        CanadianFrench = (int)ECILanguageDialect.eciCanadianFrench,
        StandardGerman = (int)ECILanguageDialect.eciStandardGerman,
        StandardItalian = (int)ECILanguageDialect.eciStandardItalian,
        MandarinChinese = (int)ECILanguageDialect.eciMandarinChinese,
        TaiwaneseMandarin = (int)ECILanguageDialect.eciTaiwaneseMandarin,
        BrazilianPortuguese = (int)ECILanguageDialect.eciBrazilianPortuguese,
        StandardJapanese = (int)ECILanguageDialect.eciStandardJapanese,
        StandardFinnish = (int)ECILanguageDialect.eciStandardFinnish,
        StandardKorean = (int)ECILanguageDialect.eciStandardKorean,
        StandardCantonese = (int)ECILanguageDialect.eciStandardCantonese,
        HongKongCantonese = (int)ECILanguageDialect.eciHongKongCantonese,
        StandardDutch = (int)ECILanguageDialect.eciStandardDutch,
        StandardNorwegian = (int)ECILanguageDialect.eciStandardNorwegian,
        StandardSwedish = (int)ECILanguageDialect.eciStandardSwedish,
        StandardDanish = (int)ECILanguageDialect.eciStandardDanish
    }
}
