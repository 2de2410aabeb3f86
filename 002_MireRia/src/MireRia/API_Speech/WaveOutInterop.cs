using System;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    /// <summary>
    /// The waveOut calls WaveOutPlayer makes, so a test can stand in for the device.
    /// </summary>
    internal interface IWaveOutApi
    {
        /// <summary>
        /// Each call returns an MMRESULT code, 0 on success.
        /// </summary>
        uint Open(out IntPtr handle, ref WaveFormatEx format, WaveOutCallback callback, IntPtr instance, uint flags);
        /// <summary>
        /// headerSize is the size of WaveHeader. The header and its data must stay at the same
        /// address from PrepareHeader until UnprepareHeader.
        /// </summary>
        uint PrepareHeader(IntPtr handle, IntPtr header, uint headerSize);
        uint Write(IntPtr handle, IntPtr header, uint headerSize);
        uint Reset(IntPtr handle);
        uint UnprepareHeader(IntPtr handle, IntPtr header, uint headerSize);
        uint Close(IntPtr handle);
    }

    /// <summary>
    /// WAVEFORMATEX: 18 bytes, packed on 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct WaveFormatEx
    {
        /// <summary>
        /// Pack = 2 gives 2+2+4+4+2+2+2 = 18 bytes; default packing would pad the struct to 20.
        /// </summary>
        internal ushort FormatTag;
        internal ushort Channels;
        /// <summary>
        /// BlockAlign is Channels * BitsPerSample / 8, and AverageBytesPerSecond is
        /// SamplesPerSecond * BlockAlign. For example, 16000 Hz mono 16-bit gives 2 and 32000.
        /// </summary>
        internal uint SamplesPerSecond;
        internal uint AverageBytesPerSecond;
        internal ushort BlockAlign;
        internal ushort BitsPerSample;
        internal ushort ExtraSize;
    }

    /// <summary>
    /// WAVEHDR.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WaveHeader
    {
        /// <summary>
        /// Pointer-sized fields are IntPtr or UIntPtr so the default layout matches WAVEHDR: 32
        /// bytes on x86, 48 on x64.
        /// </summary>
        internal IntPtr Data;
        internal uint BufferLength;
        internal uint BytesRecorded;
        internal UIntPtr User;
        internal uint Flags;
        internal uint Loops;
        internal IntPtr Next;
        internal UIntPtr Reserved;
    }
}
