/*
 * Holds a speech engine's tuning values and applies each change through VVTTS.InvokeNative, under
 * the lock it shares with its owning VVTTS. Each setter first runs the owner's disposal check and
 * rejects values outside 0 to 100 with InvalidParameter. It then records the native result through
 * the owner's recorder and, only on Success, caches the value and marks it modified. Getters read
 * live values from the engine and clamp them to 0 to 100. Changing the voice replays the modified
 * values, and the property setters throw where the Set methods return a result.
 */
using System;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 对外公开的 ViaVoice 语音合成参数集合。
    /// 参数属性和 SetXxx/GetXxx 方法通过同一个类型访问。
    /// </summary>
    public sealed class VVTTSParameters
    {
        /// <summary>
        /// The allowed voices. The order must match VoiceNames, because VoiceName maps a name to a
        /// voice by its index.
        /// </summary>
        private static readonly VVTTSVoice[] Voices =
        {
            VVTTSVoice.Male1,
            VVTTSVoice.Female1,
            VVTTSVoice.Child,
            VVTTSVoice.Male2,
            VVTTSVoice.Male3,
            VVTTSVoice.Female2,
            VVTTSVoice.ElderlyFemale
        };

        /// <summary>
        /// Built from the enum member names, so name matching follows the enum spellings.
        /// </summary>
        private static readonly string[] VoiceNames =
        {
            VVTTSVoice.Male1.ToString(),
            VVTTSVoice.Female1.ToString(),
            VVTTSVoice.Child.ToString(),
            VVTTSVoice.Male2.ToString(),
            VVTTSVoice.Male3.ToString(),
            VVTTSVoice.Female2.ToString(),
            VVTTSVoice.ElderlyFemale.ToString()
        };

        /// <summary>
        /// The owner's SetLastResult; every native result passes through it, so LastResult also
        /// reflects parameter calls.
        /// </summary>
        private readonly Func<int, VVTTSResult> _recordResult;
        private readonly Func<string> _getLastError;
        /// <summary>
        /// The owner's disposal check, which throws ObjectDisposedException.
        /// </summary>
        private readonly Action _ensureAvailable;
        /// <summary>
        /// The same static lock that VVTTS uses, so parameter changes are serialized with the
        /// owner's locked native calls.
        /// </summary>
        private readonly object _nativeSync;

        /// <summary>
        /// The last values that were set successfully, on the 0 to 100 scale; they are used only to
        /// replay settings after a voice change.
        /// </summary>
        private int _rate;
        private int _volume;
        private int _pitch;
        private int _headSize;
        private int _roughness;
        private int _breathiness;

        /// <summary>
        /// Set on the first successful set. Only flagged values are replayed, so a parameter that
        /// was never set keeps whatever value the engine has.
        /// </summary>
        private bool _rateModified;
        private bool _volumeModified;
        private bool _pitchModified;
        private bool _headSizeModified;
        private bool _roughnessModified;
        private bool _breathinessModified;
        /// <summary>
        /// A cache only, never read back from the engine; it reflects the last successful
        /// SetLanguage or the language given at initialization.
        /// </summary>
        private VVTTSLanguage _language = VVTTSLanguage.MandarinChinese;
        private VVTTSVoice _voice = VVTTSVoice.Male1;

        internal VVTTSParameters(
            Func<int, VVTTSResult> recordResult,
            Func<string> getLastError,
            Action ensureAvailable,
            object nativeSync)
        {
            _recordResult = recordResult ?? throw new ArgumentNullException(nameof(recordResult));
            _getLastError = getLastError ?? throw new ArgumentNullException(nameof(getLastError));
            _ensureAvailable = ensureAvailable ?? throw new ArgumentNullException(nameof(ensureAvailable));
            _nativeSync = nativeSync ?? throw new ArgumentNullException(nameof(nativeSync));
        }

        // 发音人参数范围为0到100。0表示最低速度或最低值；100时设为ViaVoice原生最大值250。
        public uint Speed
        {
            // The live engine value, scaled back to 0 to 100.
            get => (uint)GetRate();
            set
            {
                // An out-of-range value throws ArgumentOutOfRangeException before any native call.
                // The uint overload only needs to check the upper bound.
                ValidateRange(value, VVTTS.MaximumParameter, nameof(Speed));
                // A result other than Success becomes an InvalidOperationException that carries
                // the native error text.
                SetOrThrow(SetRate((int)value), nameof(Speed));
            }
        }

        // 语速的百分制范围为0到100，ViaVoice原生接口范围为0到250。100为最大值。
        public int Rate
        {
            get => GetRate();
            set
            {
                // The int overload rejects negative values as well as values above 100.
                ValidateRange(value, VVTTS.MaximumParameter, nameof(Rate));
                SetOrThrow(SetRate(value), nameof(Rate));
            }
        }

        // 发音人参数范围为0到100。0表示最低音量或静音；设置超出范围的原始值将返回失败。
        public uint Volume
        {
            get => (uint)GetVolume();
            set
            {
                ValidateRange(value, VVTTS.MaximumParameter, nameof(Volume));
                SetOrThrow(SetVolume((int)value), nameof(Volume));
            }
        }

        // 发音人参数范围为0到100。
        public uint Pitch
        {
            get => (uint)GetPitch();
            set
            {
                ValidateRange(value, VVTTS.MaximumParameter, nameof(Pitch));
                SetOrThrow(SetPitch((int)value), nameof(Pitch));
            }
        }

        public int HeadSize
        {
            get => GetHeadSize();
            set
            {
                ValidateRange(value, VVTTS.MaximumParameter, nameof(HeadSize));
                SetOrThrow(SetHeadSize(value), nameof(HeadSize));
            }
        }

        public int Roughness
        {
            get => GetRoughness();
            set
            {
                ValidateRange(value, VVTTS.MaximumParameter, nameof(Roughness));
                SetOrThrow(SetRoughness(value), nameof(Roughness));
            }
        }

        public int Breathiness
        {
            get => GetBreathiness();
            set
            {
                ValidateRange(value, VVTTS.MaximumParameter, nameof(Breathiness));
                SetOrThrow(SetBreathiness(value), nameof(Breathiness));
            }
        }

        public VVTTSVoice Voice
        {
            get => _voice;
            // There is no range check here; SetVoice rejects unknown enum values with
            // InvalidParameter, and SetOrThrow turns that into an exception.
            set => SetOrThrow(SetVoice(value), nameof(Voice));
        }

        public string VoiceName
        {
            get => _voice.ToString();
            set
            {
                // The comparison ignores case, so "female1" selects Female1. A null value matches
                // no name and throws ArgumentException.
                int index = Array.FindIndex(VoiceNames, name =>
                    string.Equals(name, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    throw new ArgumentException(
                        "不存在指定的ViaVoice发音人。",
                        nameof(value));
                }
                SetOrThrow(SetVoice(Voices[index]), nameof(VoiceName));
            }
        }

        public VVTTSLanguage Language
        {
            get => _language;
            set => SetOrThrow(SetLanguage(value), nameof(Language));
        }

        /// <summary>
        /// 获取ViaVoice的发音人名称集合。
        /// 这些名称可直接传给 <see cref="VVTTS.Voice" /> 或 <see cref="VoiceName" />。
        /// </summary>
        public string[] GetVoices()
        {
            // Returns a copy so that callers cannot change the static name table.
            return (string[])VoiceNames.Clone();
        }

        public VVTTSResult SetRate(int rate)
        {
            lock (_nativeSync)
            {
                // The disposal check runs before the range check, so a disposed owner throws even
                // for an invalid rate.
                _ensureAvailable();
                // 语速的百分制值域为0到100，原生值域为0到250。0表示最低速度，100转换为最大原生速度。
                if (!IsInRange(rate, VVTTS.MaximumParameter))
                {
                    // The rejected value is recorded as InvalidParameter, and the cached value
                    // stays unchanged.
                    return _recordResult(unchecked((int)VVTTSResult.InvalidParameter));
                }

                // Example: a rate of 40 becomes 40 × 250 / 100 = 100 on the native scale.
                VVTTSResult result = _recordResult(VVTTS.InvokeNative(
                    () => VVTTSNative.SetRate(ToNativeRate(rate))));
                if (result == VVTTSResult.Success)
                {
                    // Cached on the 0 to 100 scale, not as the native value.
                    _rate = rate;
                    _rateModified = true;
                }
                return result;
            }
        }

        public int GetRate()
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // 语速的百分制值域为0到100。原生0到250换算后四舍五入；小于0的底层错误返回0。
                return FromNativeRate(VVTTS.InvokeNative(VVTTSNative.GetRate));
            }
        }

        public VVTTSResult SetPitch(int pitch)
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // 发音人参数范围为0到100。拒绝超出范围的值，不把非法参数直接传入原生接口。
                if (!IsInRange(pitch, VVTTS.MaximumParameter))
                {
                    return _recordResult(unchecked((int)VVTTSResult.InvalidParameter));
                }

                // Pitch goes to the engine unscaled, unlike rate.
                VVTTSResult result = _recordResult(VVTTS.InvokeNative(() => VVTTSNative.SetPitch(pitch)));
                if (result == VVTTSResult.Success)
                {
                    _pitch = pitch;
                    _pitchModified = true;
                }
                return result;
            }
        }

        public int GetPitch()
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // 发音人参数范围为0到100。负数表示底层操作未成功，不作为有效参数值。
                return ClampParameter(VVTTS.InvokeNative(VVTTSNative.GetPitch));
            }
        }

        public VVTTSResult SetVolume(int volume)
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // 发音人参数范围为0到100。0表示最低音量或静音，拒绝超出范围的值。
                if (!IsInRange(volume, VVTTS.MaximumParameter))
                {
                    return _recordResult(unchecked((int)VVTTSResult.InvalidParameter));
                }

                VVTTSResult result = _recordResult(VVTTS.InvokeNative(() => VVTTSNative.SetVolume(volume)));
                if (result == VVTTSResult.Success)
                {
                    _volume = volume;
                    _volumeModified = true;
                }
                return result;
            }
        }

        public int GetVolume()
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // 发音人参数范围为0到100。负数表示底层操作未成功，不作为有效参数值。
                return ClampParameter(VVTTS.InvokeNative(VVTTSNative.GetVolume));
            }
        }

        public VVTTSResult SetHeadSize(int size)
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // ViaVoice原始参数范围为0到100；不对超出范围的值进行拟合。
                if (!IsInRange(size, VVTTS.MaximumParameter))
                {
                    return _recordResult(unchecked((int)VVTTSResult.InvalidParameter));
                }

                VVTTSResult result = _recordResult(VVTTS.InvokeNative(() => VVTTSNative.SetHeadSize(size)));
                if (result == VVTTSResult.Success)
                {
                    _headSize = size;
                    _headSizeModified = true;
                }
                return result;
            }
        }

        public int GetHeadSize()
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // ViaVoice原始参数范围为0到100。负数表示底层操作未成功，不作为有效参数值。
                return ClampParameter(VVTTS.InvokeNative(VVTTSNative.GetHeadSize));
            }
        }

        public VVTTSResult SetRoughness(int roughness)
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // ViaVoice原始参数范围为0到100；拒绝超出范围的值，不直接传入原生接口。
                if (!IsInRange(roughness, VVTTS.MaximumParameter))
                {
                    return _recordResult(unchecked((int)VVTTSResult.InvalidParameter));
                }

                VVTTSResult result = _recordResult(VVTTS.InvokeNative(() => VVTTSNative.SetRoughness(roughness)));
                if (result == VVTTSResult.Success)
                {
                    _roughness = roughness;
                    _roughnessModified = true;
                }
                return result;
            }
        }

        public int GetRoughness()
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // ViaVoice原始参数范围为0到100。负数表示底层操作未成功，不作为有效参数值。
                return ClampParameter(VVTTS.InvokeNative(VVTTSNative.GetRoughness));
            }
        }

        public VVTTSResult SetBreathiness(int breathiness)
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // ViaVoice原始参数范围为0到100；不对超出范围的值进行拟合。
                if (!IsInRange(breathiness, VVTTS.MaximumParameter))
                {
                    return _recordResult(unchecked((int)VVTTSResult.InvalidParameter));
                }

                VVTTSResult result = _recordResult(VVTTS.InvokeNative(() => VVTTSNative.SetBreathiness(breathiness)));
                if (result == VVTTSResult.Success)
                {
                    _breathiness = breathiness;
                    _breathinessModified = true;
                }
                return result;
            }
        }

        public int GetBreathiness()
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // ViaVoice原始参数范围为0到100。负数表示底层操作未成功，不作为有效参数值。
                return ClampParameter(VVTTS.InvokeNative(VVTTSNative.GetBreathiness));
            }
        }

        public VVTTSResult SetVoice(VVTTSVoice voice)
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // Rejects any numeric enum value that is not one of the seven listed voices.
                if (Array.IndexOf(Voices, voice) < 0)
                {
                    return _recordResult(unchecked((int)VVTTSResult.InvalidParameter));
                }

                int value = (int)voice;
                VVTTSResult result = _recordResult(VVTTS.InvokeNative(() => VVTTSNative.SetVoice(value)));
                if (result != VVTTSResult.Success)
                {
                    return result;
                }

                // The voice is cached before the replay, so a replay failure still leaves the new
                // voice recorded.
                _voice = voice;
                // 底层调用会重置相关发音参数，使用记录的值恢复用户已经设置的语速、音量等参数。
                return ApplyModifiedParameters();
            }
        }

        public VVTTSResult SetLanguage(VVTTSLanguage language)
        {
            lock (_nativeSync)
            {
                _ensureAvailable();
                // Unlike SetVoice, no modified parameters are replayed after a language change.
                VVTTSResult result = _recordResult(VVTTS.InvokeNative(() => VVTTSNative.SetLanguage((int)language)));
                if (result != VVTTSResult.Success)
                {
                    return result;
                }
                _language = language;
                // Success has already been stored by the recorder, so it is returned without being
                // recorded again.
                return VVTTSResult.Success;
            }
        }

        /// <summary>
        /// Updates only the cache; it is used after an initializer that has already received the
        /// language.
        /// </summary>
        internal void SetLanguageCache(VVTTSLanguage language)
        {
            _language = language;
        }

        private void SetOrThrow(VVTTSResult result, string parameterName)
        {
            if (result == VVTTSResult.Success)
            {
                return;
            }
            // Falls back to the parameter name and result when the engine reports no error text.
            string error = _getLastError();
            throw new InvalidOperationException(string.IsNullOrEmpty(error)
                ? $"设置{parameterName}失败：{result}。"
                : "设置" + parameterName + "失败：" + error);
        }

        /// <summary>
        /// Runs inside SetVoice's lock, so the nested SetXxx calls re-enter the same monitor, which
        /// the lock statement allows. The values are replayed in a fixed order, and the replay
        /// stops at the first failure, leaving the later parameters unapplied.
        /// </summary>
        private VVTTSResult ApplyModifiedParameters()
        {
            VVTTSResult result;
            if (_rateModified && (result = SetRate(_rate)) != VVTTSResult.Success) return result;
            if (_volumeModified && (result = SetVolume(_volume)) != VVTTSResult.Success) return result;
            if (_pitchModified && (result = SetPitch(_pitch)) != VVTTSResult.Success) return result;
            if (_headSizeModified && (result = SetHeadSize(_headSize)) != VVTTSResult.Success) return result;
            if (_roughnessModified && (result = SetRoughness(_roughness)) != VVTTSResult.Success) return result;
            if (_breathinessModified && (result = SetBreathiness(_breathiness)) != VVTTSResult.Success) return result;
            return VVTTSResult.Success;
        }

        /// <summary>
        /// Example: 33 × 250 / 100 = 82.5, which Math.Round turns into 82 because it rounds halves
        /// to the even neighbor.
        /// </summary>
        private static int ToNativeRate(int rate)
        {
            // 语速的百分制值域为0到100。0表示最低速度，100→ViaVoice最大原生值250。
            return (int)Math.Round(rate * (double)VVTTS.MaximumRate / VVTTS.MaximumParameter);
        }

        /// <summary>
        /// Example: a native 82 gives 82 × 100 / 250 = 32.8, rounded to 33, so a rate set to 33
        /// reads back as 33. A native 250 gives 100, and any value above 250 is clamped to 100.
        /// </summary>
        private static int FromNativeRate(int rate)
        {
            // ViaVoice最大原生值250对应百分制的100。小于0的失败代码返回0。
            return rate < 0
                ? 0
                : ClampParameter((int)Math.Round(rate * (double)VVTTS.MaximumParameter / VVTTS.MaximumRate));
        }

        /// <summary>
        /// Example: -1 gives 0, 150 gives 100, and 42 stays 42.
        /// </summary>
        private static int ClampParameter(int value)
        {
            // ViaVoice参数范围为0到100；小于0的失败代码返回0。
            return value < 0
                ? 0
                : Math.Min(value, VVTTS.MaximumParameter);
        }

        private static bool IsInRange(int value, int maximum)
        {
            return value >= 0 && value <= maximum;
        }

        private static void ValidateRange(uint value, uint maximum, string parameterName)
        {
            if (value > maximum)
            {
                // The message inserts the constant 0 and the maximum, which gives a range of 0 to
                // 100 for every caller here.
                throw new ArgumentOutOfRangeException(parameterName, value,
                    $"参数值必须处于{0}到{maximum}之间。");
            }
        }

        private static void ValidateRange(int value, int maximum, string parameterName)
        {
            if (value < 0 || value > maximum)
            {
                throw new ArgumentOutOfRangeException(parameterName, value,
                    $"参数值必须处于{0}到{maximum}之间。");
            }
        }
    }
}
