/*
 * Holds one managed delegate for each native speech-engine entry point the wrapper calls, each
 * looked up by export name. The two platform functions come from PlatformModule and the speech
 * functions come from VeModule. The static Resolve builds the whole table in one pass, and the
 * constructor only stores what it is given. Each property has a private setter and is assigned
 * only in the constructor, so a table does not change once it is built.
 */
using System;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    internal sealed class VocalizerFunctionTable
    {
        internal VocalizerFunctionTable(
            VPlatformGetInterfacesDelegate getInterfaces,
            VPlatformReleaseInterfacesDelegate releaseInterfaces,
            VeTtsInitializeDelegate initialize,
            VeTtsUnInitializeDelegate unInitialize,
            VeTtsOpenDelegate open,
            VeTtsCloseDelegate close,
            VeTtsSetOutDeviceDelegate setOutDevice,
            VeTtsSetParamListDelegate setParamList,
            VeTtsGetLanguageListDelegate getLanguageList,
            VeTtsGetVoiceListDelegate getVoiceList,
            VeTtsProcessTextToSpeechDelegate processTextToSpeech)
        {
            GetInterfaces = getInterfaces;
            ReleaseInterfaces = releaseInterfaces;
            Initialize = initialize;
            UnInitialize = unInitialize;
            Open = open;
            Close = close;
            SetOutDevice = setOutDevice;
            SetParamList = setParamList;
            GetLanguageList = getLanguageList;
            GetVoiceList = getVoiceList;
            ProcessTextToSpeech = processTextToSpeech;
        }

        internal VPlatformGetInterfacesDelegate GetInterfaces { get; private set; }
        internal VPlatformReleaseInterfacesDelegate ReleaseInterfaces { get; private set; }
        internal VeTtsInitializeDelegate Initialize { get; private set; }
        internal VeTtsUnInitializeDelegate UnInitialize { get; private set; }
        internal VeTtsOpenDelegate Open { get; private set; }
        internal VeTtsCloseDelegate Close { get; private set; }
        internal VeTtsSetOutDeviceDelegate SetOutDevice { get; private set; }
        internal VeTtsSetParamListDelegate SetParamList { get; private set; }
        internal VeTtsGetLanguageListDelegate GetLanguageList { get; private set; }
        internal VeTtsGetVoiceListDelegate GetVoiceList { get; private set; }
        internal VeTtsProcessTextToSpeechDelegate ProcessTextToSpeech { get; private set; }

        /// <summary>
        /// Each lookup goes through api.GetSymbol on the module that exports it. If a symbol yields
        /// IntPtr.Zero, GetDelegateForFunctionPointer throws, so the first unresolvable entry point
        /// makes the whole table fail rather than producing a partial table. VocalizerNative calls
        /// this when no table is injected.
        /// </summary>
        internal static VocalizerFunctionTable Resolve(VocalizerLibrarySet libraries, INativeLibraryApi api)
        {
            return new VocalizerFunctionTable(
                Resolve<VPlatformGetInterfacesDelegate>(api, libraries.PlatformModule, "vplatform_GetInterfaces"),
                Resolve<VPlatformReleaseInterfacesDelegate>(api, libraries.PlatformModule, "vplatform_ReleaseInterfaces"),
                Resolve<VeTtsInitializeDelegate>(api, libraries.VeModule, "ve_ttsInitialize"),
                Resolve<VeTtsUnInitializeDelegate>(api, libraries.VeModule, "ve_ttsUnInitialize"),
                Resolve<VeTtsOpenDelegate>(api, libraries.VeModule, "ve_ttsOpen"),
                Resolve<VeTtsCloseDelegate>(api, libraries.VeModule, "ve_ttsClose"),
                Resolve<VeTtsSetOutDeviceDelegate>(api, libraries.VeModule, "ve_ttsSetOutDevice"),
                Resolve<VeTtsSetParamListDelegate>(api, libraries.VeModule, "ve_ttsSetParamList"),
                Resolve<VeTtsGetLanguageListDelegate>(api, libraries.VeModule, "ve_ttsGetLanguageList"),
                Resolve<VeTtsGetVoiceListDelegate>(api, libraries.VeModule, "ve_ttsGetVoiceList"),
                Resolve<VeTtsProcessTextToSpeechDelegate>(api, libraries.VeModule, "ve_ttsProcessText2Speech"));
        }

        /// <summary>
        /// The cast goes through object because T is constrained only to class, and C# allows no
        /// direct conversion from Delegate to such a type parameter. T must be one of the delegate
        /// types declared for these functions, or the runtime rejects the conversion.
        /// </summary>
        private static T Resolve<T>(INativeLibraryApi api, IntPtr module, string name) where T : class
        {
            return (T)(object)Marshal.GetDelegateForFunctionPointer(api.GetSymbol(module, name), typeof(T));
        }
    }
}
