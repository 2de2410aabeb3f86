// Stand-in for the ManagedBass package's Bass class (no registry serves ManagedBass): only the
// members 002's VTTS calls, over the bass stand-in in stubs/bass (bass.dll); the package's
// constants are 002's own ManagedBass.BassConstants.cs.
using System;
using System.Runtime.InteropServices;

namespace ManagedBass
{
    public enum PlaybackState
    {
        Stopped = 0,
        Playing = 1,
        Stalled = 2,
        Paused = 3
    }

    public enum StreamProcedureType
    {
        Dummy = 0,
        Push = -1
    }

    public static class Bass
    {
        private const string DllName = "bass.dll";

        [DllImport(DllName)]
        private static extern bool BASS_Init(int device, int frequency, DeviceInitFlags flags, IntPtr window, IntPtr classId);

        [DllImport(DllName)]
        private static extern int BASS_StreamCreate(int frequency, int channels, BassFlags flags, IntPtr procedure, IntPtr user);

        [DllImport(DllName)]
        private static extern int BASS_StreamPutData(int handle, IntPtr buffer, int length);

        [DllImport(DllName)]
        private static extern bool BASS_ChannelPlay(int handle, bool restart);

        [DllImport(DllName)]
        private static extern PlaybackState BASS_ChannelIsActive(int handle);

        [DllImport(DllName)]
        private static extern bool BASS_StreamFree(int handle);

        [DllImport(DllName)]
        private static extern bool BASS_Free();

        public static bool Init(int Device = -1, int Frequency = 44100, DeviceInitFlags Flags = DeviceInitFlags.Default, IntPtr Win = default(IntPtr), int ClassID = 0) =>
            BASS_Init(Device, Frequency, Flags, Win, new IntPtr(ClassID));

        public static int CreateStream(int Frequency, int Channels, BassFlags Flags, StreamProcedureType ProcedureType) =>
            BASS_StreamCreate(Frequency, Channels, Flags, new IntPtr((int)ProcedureType), IntPtr.Zero);

        public static int StreamPutData(int Handle, IntPtr Buffer, int Length) => BASS_StreamPutData(Handle, Buffer, Length);

        public static bool ChannelPlay(int Handle, bool Restart = false) => BASS_ChannelPlay(Handle, Restart);

        public static PlaybackState ChannelIsActive(int Handle) => BASS_ChannelIsActive(Handle);

        public static bool StreamFree(int Handle) => BASS_StreamFree(Handle);

        public static bool Free() => BASS_Free();
    }
}
