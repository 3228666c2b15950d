using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Brivaza
{
    /// <summary>
    /// Plays the remote computer's sound with winmm's waveOut. Each frame is [4] then 16-bit little-endian PCM,
    /// the channels interleaved, at the rate and channel count audio-info gave (SoundCapture sends them).
    /// </summary>
    sealed class AudioPlayer : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        struct WAVEFORMATEX { public short wFormatTag, nChannels; public int nSamplesPerSec, nAvgBytesPerSec; public short nBlockAlign, wBitsPerSample, cbSize; }
        [StructLayout(LayoutKind.Sequential)]
        struct WAVEHDR { public IntPtr lpData; public int dwBufferLength, dwBytesRecorded; public IntPtr dwUser; public int dwFlags, dwLoops; public IntPtr lpNext, reserved; }
        [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr h, int device, ref WAVEFORMATEX format, IntPtr callback, IntPtr instance, int flags);
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr h, IntPtr header, int size);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr h, IntPtr header, int size);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr h, IntPtr header, int size);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr h);
        const int WAVE_MAPPER = -1, WHDR_DONE = 1;
        static readonly int HeaderSize = Marshal.SizeOf(typeof(WAVEHDR));

        readonly Queue<IntPtr> _queued = new Queue<IntPtr>();    // headers handed to waveOut, oldest first; each owns its data
        IntPtr _h;
        int _bytesPerSecond;
        public string Error;

        public bool Configure(int rate, int channels)
        {
            lock (_queued)
            {
                Close();
                if (rate <= 0 || channels <= 0) { Error = "The remote computer sent no usable sound format."; return false; }
                var format = new WAVEFORMATEX { wFormatTag = 1, nChannels = (short)channels, nSamplesPerSec = rate, wBitsPerSample = 16, nBlockAlign = (short)(2 * channels) };
                format.nAvgBytesPerSec = rate * format.nBlockAlign;
                try
                {
                    int r = waveOutOpen(out _h, WAVE_MAPPER, ref format, IntPtr.Zero, IntPtr.Zero, 0);
                    if (r != 0) { _h = IntPtr.Zero; Error = "This computer cannot play the remote sound (no sound output, error " + r + ")."; return false; }
                }
                catch (Exception e) { _h = IntPtr.Zero; Error = "This computer cannot play the remote sound: " + e.Message; return false; }
                _bytesPerSecond = format.nAvgBytesPerSec;
                Error = null;
                return true;
            }
        }

        public void Play(byte[] frame)
        {
            lock (_queued)
            {
                if (_h == IntPtr.Zero || frame.Length < 2) return;
                while (_queued.Count > 0 && (((WAVEHDR)Marshal.PtrToStructure(_queued.Peek(), typeof(WAVEHDR))).dwFlags & WHDR_DONE) != 0) Free(_queued.Dequeue());
                // More than half a second waiting means the line is behind: drop this frame rather than fall further behind.
                long waiting = 0;
                foreach (var q in _queued) waiting += ((WAVEHDR)Marshal.PtrToStructure(q, typeof(WAVEHDR))).dwBufferLength;
                if (waiting > _bytesPerSecond / 2) return;
                var data = Marshal.AllocHGlobal(frame.Length - 1);
                Marshal.Copy(frame, 1, data, frame.Length - 1);
                var header = Marshal.AllocHGlobal(HeaderSize);
                Marshal.StructureToPtr(new WAVEHDR { lpData = data, dwBufferLength = frame.Length - 1 }, header, false);
                if (waveOutPrepareHeader(_h, header, HeaderSize) != 0 || waveOutWrite(_h, header, HeaderSize) != 0)
                { waveOutUnprepareHeader(_h, header, HeaderSize); Marshal.FreeHGlobal(data); Marshal.FreeHGlobal(header); return; }
                _queued.Enqueue(header);
            }
        }

        void Free(IntPtr header)
        {
            waveOutUnprepareHeader(_h, header, HeaderSize);
            Marshal.FreeHGlobal(((WAVEHDR)Marshal.PtrToStructure(header, typeof(WAVEHDR))).lpData);
            Marshal.FreeHGlobal(header);
        }

        void Close()
        {
            if (_h == IntPtr.Zero) return;
            waveOutReset(_h);                          // every buffer comes back marked done
            while (_queued.Count > 0) Free(_queued.Dequeue());
            waveOutClose(_h);
            _h = IntPtr.Zero;
        }

        public void Dispose() { lock (_queued) Close(); }
    }
}
