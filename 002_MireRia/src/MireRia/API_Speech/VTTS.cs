/*
 * Wraps a native text-to-speech library through P/Invoke and plays its PCM output with BASS. The
 * constructor initializes the library, creates one native instance for the default voice,
 * initializes BASS on the default device if it is not already up, and registers a callback that
 * pushes each PCM chunk into the current BASS push stream. SpeakEx queues text, creates and starts
 * a 22050 Hz mono push stream when none exists, and runs synthesis on a worker task that dequeues
 * one text under a lock on the object. Stop cancels waiting tasks, stops synthesis, frees the
 * stream and empties the queue. Close then also releases the native instance, the library and, if
 * this class initialized it, BASS.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ManagedBass;

namespace MireRia.API_Speech {
    /// <summary>
    /// Holds one native instance handle and one BASS output stream, both replaced over the object's
    /// life: the handle when Voice changes, the stream after every Stop.
    /// </summary>
    [Obsolete("应该使用VocalizerTTS")]
    public class VTTS : ITTS, ISpeech {
        public const string DllName = "VTTS.dll";

        /// <summary>
        /// Texts waiting for a worker task; each SpeakEx adds one entry and starts one task that
        /// removes at most one.
        /// </summary>
        private ConcurrentQueue<string> SpeakQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Replaced by a fresh source on every Stop, so tasks scheduled before the Stop see a
        /// cancelled token and tasks scheduled after it do not.
        /// </summary>
        private volatile System.Threading.CancellationTokenSource CancelS = new System.Threading.CancellationTokenSource();
        private bool BassManage;//标记Bass是否由该类管理
        private IntPtr CurrentI;//当前VTTSInstance
        public delegate void SpeakCallback(string text);//委托类型
        public SpeakCallback SCB;//回调委托类型变量
        /// <summary>
        /// Stored on the native scale of 50 to 400 rather than the public 0 to 100 scale; the
        /// default 400 reads back through Speed as (400 - 50) / 3.5 = 100.
        /// </summary>
        private uint _Speed = 400;//发音速度
        private uint _Volume = 80;//发音音量
        private uint _Pitch = 100;//发音音调
        private string _Voice = "Ting-Ting";//发音说话人
        /// <summary>
        /// Zero means no stream exists yet; SpeakEx creates one on demand and Stop sets it back to
        /// zero.
        /// </summary>
        private int OutStream;//本次语音对应流
        /// <summary>
        /// Keeping the delegate in a field keeps it reachable for as long as native code may still
        /// call it through the registered function pointer.
        /// </summary>
        private VTTSPcmNotify DataCallback;//声音流数据传入回调

        #region DllImport函数

        #region 全局操作

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern bool VTTSInit();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern void VTTSFree();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern uint VTTSGetVoiceCount();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr VTTSGetVoiceName(uint idx);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern void VTTSSetPcmNotify(VTTSPcmNotify fn);

        #endregion 全局操作

        #region VTTSInstance操作

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr VTTSCreateInstance([MarshalAs(UnmanagedType.LPStr)]string voiceName);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern void VTTSDestroyInstance(IntPtr hVTTS);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern bool VTTSTextToSpeech(IntPtr hVTTS, [MarshalAs(UnmanagedType.LPWStr)] string text, int format);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern bool VTTSStop(IntPtr hVTTS);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern ushort VTTSSetParam(IntPtr hVTTS, uint id, ushort value);

        #endregion VTTSInstance操作

        #region VTTSInstance声音流数据传入回调委托

        private delegate void VTTSPcmNotify(IntPtr hVTTSInstance, IntPtr pPcmData, UIntPtr length);

        #endregion VTTSInstance声音流数据传入回调委托

        #endregion DllImport函数

        #region 构造函数

        /// <summary>
        /// 创建新实例
        /// </summary>
        /// <param name="name">指定内部使用的说话人,目前应当为null或者不输入</param>
        public VTTS(string name = null) {
            //全局初始化
            if (!VTTSInit())
                throw new Exception("VTTS初始化失败！");

            //创建实例
            CurrentI = VTTSCreateInstance(_Voice);
            if (CurrentI == IntPtr.Zero)
                throw new Exception("创建实例失败！");

            //初始化输出（仅当BASS未初始化时）
            BassManage = Bass.Init(-1, 22050, DeviceInitFlags.Default, IntPtr.Zero, 0);

            //创建回调委托
            DataCallback = (i, d, l) => {
                // The instance argument is ignored, so data is pushed into whichever stream
                // OutStream holds at that moment. The native length is narrowed to int through
                // uint.
                Bass.StreamPutData(OutStream, d, (int)(uint)l);
            };

            //注册回调
            VTTSSetPcmNotify(DataCallback);
        }

        #endregion 构造函数

        #region 方法

        /// <summary>
        /// 说出文本
        /// </summary>
        /// <param name="text">所说文本</param>
        /// <param name="interrupt">是否打断之前的</param>
        /// <returns>是否成功（未抛出异常）</returns>
        public bool Speak(string text, bool interrupt = true) => SpeakEx(text, interrupt);

        /// <summary>
        /// The flag t selects native text format 1 when true and 0 when false.
        /// </summary>
        public bool SpeakEx(string text, bool interrupt = true, bool t = false) {
            //打断及队列操作
            if (interrupt) Stop();
            // With interrupt set, Stop has just emptied the queue, so this text is the only entry;
            // otherwise it waits behind earlier texts.
            SpeakQueue.Enqueue(text);

            //创建输出流
            if (OutStream == 0) {
                OutStream = Bass.CreateStream(22050, 1, BassFlags.Default, StreamProcedureType.Push);
                Bass.ChannelPlay(OutStream, true);
                if (OutStream == 0)
                    throw new Exception("创建输出流失败！");
            }

            //开始执行
            Task.Run(() => {
                // Task.Run was given the token current at call time, so a Stop before the task
                // starts keeps it from running; inside, the check reads whatever source is current
                // when the task runs.
                CancellationToken T = CancelS.Token;
                // The lock serializes native synthesis across tasks, and each task takes the
                // oldest queued text, so texts are spoken in queue order whichever task wins the
                // lock.
                lock (this)
                    if (!T.IsCancellationRequested)
                        if (SpeakQueue.TryDequeue(out string r))
                            VTTSTextToSpeech(CurrentI, r, t == false ? 0 : 1);
            }, CancelS.Token);

            // Always true when nothing was thrown; whether synthesis succeeded is not reported
            // here.
            return true;
        }

        #endregion 方法

        #region 属性

        /// <summary>
        /// 发音速度
        /// </summary>
        public uint Speed {
            // Converts the stored native value back to 0 to 100; for example, a stored 225 gives
            // (225 - 50) / 3.5 = 50.
            get { return (uint)Math.Round((_Speed - 50) / 3.5f); }
            set {
                // Maps 0 to 100 onto 50 to 400: a value of 50 becomes 50 * 3.5 + 50 = 225. The
                // stored value is whatever the native call returns.
                _Speed = VTTSSetParam(CurrentI, 9, (ushort)Math.Round(value * 3.5f + 50));//0-100到50-400
            }
        }

        /// <summary>
        /// 发音音量
        /// </summary>
        public uint Volume {
            get => _Volume;
            set {
                // Volume uses the same 0 to 100 scale on both sides, so no conversion is applied.
                _Volume = VTTSSetParam(CurrentI, 8, (ushort)value);//0-100到0-100
            }
        }

        /// <summary>
        /// 发音音调
        /// </summary>
        public uint Pitch {
            // Converts from 50 to 200 back to 0 to 100; the default stored 100 reads as (100 - 50)
            // / 1.5 = 33.3, rounded to 33.
            get { return (uint)Math.Round((_Pitch - 50) / 1.5); }
            set {
                // Maps 0 to 100 onto 50 to 200: a value of 100 becomes 100 * 1.5 + 50 = 200.
                _Pitch = VTTSSetParam(CurrentI, 10, (ushort)Math.Round(value * 1.5 + 50));//0-100到50-200
            }
        }

        /// <summary>
        /// 发音的说话人
        /// </summary>
        public string Voice {
            get => _Voice;
            set {
                // Switching voice rebuilds the native instance, so speed, pitch and volume are
                // written again to the new one.
                VTTSDestroyInstance(CurrentI);//销毁原始实例
                CurrentI = VTTSCreateInstance(value);//创建新实例
                _Voice = value;//写入新的说话人值
                // Each assignment reads the public value derived from the stored native one and
                // writes it to the new instance, since the new instance starts without these
                // settings.
                Speed = Speed;//写入之前的设置
                Pitch = Pitch;
                Volume = Volume;
            }
        }

        #endregion 属性

        #region 接口方法

        /// <summary>
        /// Asks the library for its voice count, then reads each name as an ANSI string by index.
        /// </summary>
        public string[] GetVoices() {
            uint T = VTTSGetVoiceCount();
            List<string> R = new List<string>((int)T);
            for (uint i = 0; i < T; i++) {
                R.Add(Marshal.PtrToStringAnsi(VTTSGetVoiceName(i)));
            }
            return R.ToArray();
        }

        /// <summary>
        /// 获取状态
        /// </summary>
        public States GetState() {
            // Reports reading only while the BASS output stream is playing; any other channel
            // state counts as idle.
            if (Bass.ChannelIsActive(OutStream) == PlaybackState.Playing)
                return States.正在朗读;
            else
                return States.空闲;
        }

        /// <summary>
        /// 终止当前朗读
        /// </summary>
        /// <returns>操作是否成功</returns>
        public bool Stop() {
            //取消等待
            CancelS?.Cancel();
            // The old source is disposed after cancelling, and any task still running reads
            // CancelS afresh instead of keeping the disposed one.
            CancelS?.Dispose();
            CancelS = new System.Threading.CancellationTokenSource();

            //结束合成
            bool R = VTTSStop(CurrentI);

            //停止并清除输出流
            Bass.StreamFree(OutStream);
            // Resetting to zero makes the next SpeakEx create and start a new stream.
            OutStream = 0;
            // Drains texts whose tasks have not yet dequeued them, so those tasks find the queue
            // empty.
            while (SpeakQueue.Count > 0)
                SpeakQueue.TryDequeue(out string o);

            return R;
        }

        /// <summary>
        /// 关闭并释放内部使用的资源
        /// </summary>
        public void Close() {
            // Stop runs first, so synthesis and playback end before the native instance and the
            // library are released.
            Stop();
            VTTSDestroyInstance(CurrentI);
            VTTSFree();
            // BASS is freed only when this class's Bass.Init succeeded, which leaves a BASS set up
            // elsewhere running.
            if (BassManage)
                Bass.Free();
        }

        public override string ToString() => $"{nameof(VTTS)}";

        #endregion 接口方法
    }
}
