/*
 * Turns BGRA pictures into H.264 byte arrays of start-code units through a Media Foundation
 * encoder transform, reached with hand-declared COM interop. TryCreate first walks the hardware
 * encoders in OpenHardware and keeps the first one that has an event generator, opens, and returns
 * a test picture. Otherwise it builds the software encoder class. Both routes go through Open,
 * which sets codec values, sets the output type before the input type, and starts streaming. Each
 * Encode call converts one picture to NV12, feeds one sample and pulls at most one result; in the
 * event form, the counters _wantInput and _haveOutput gate each step.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Brivaza
{
    /// <summary>
    /// H.264 through Media Foundation.  The graphics card's encoder is used in its event form
    /// where one opens and gives back a picture; the built in software encoder otherwise.
    /// </summary>
    internal sealed class H264Encoder : IDisposable
    {
        // ---- Media Foundation by hand ----

        [DllImport("mfplat.dll")] static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll")] static extern int MFCreateMediaType(out IMFMediaType type);
        [DllImport("mfplat.dll")] static extern int MFCreateSample(out IMFSample sample);
        [DllImport("mfplat.dll")] static extern int MFCreateMemoryBuffer(int size, out IMFMediaBuffer buffer);
        /// <summary>
        /// Fills list with a CoTaskMem array of count IMFActivate pointers; OpenHardware releases
        /// each pointer and then frees the array.
        /// </summary>
        [DllImport("mfplat.dll")] static extern int MFTEnumEx(Guid category, int flags,
            IntPtr inputType, ref TypeInfo outputType, out IntPtr activates, out int count);
        /// <summary>
        /// This pair brackets the life of a kept hardware encoder: OpenHardware calls
        /// timeBeginPeriod(1) and Dispose undoes it, so each begin has exactly one end.
        /// </summary>
        [DllImport("winmm.dll")] static extern int timeBeginPeriod(int ms);
        [DllImport("winmm.dll")] static extern int timeEndPeriod(int ms);

        /// <summary>
        /// Shorthand so the key table below stays one line per key.
        /// </summary>
        private static Guid G(string s) { return new Guid(s); }

        /// <summary>
        /// Keys for the attribute and codec setters. C# does not allow a static readonly field to
        /// be passed by ref, so every call site copies the key into a local Guid first.
        /// </summary>
        static readonly Guid MajorType = G("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        static readonly Guid Subtype = G("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        static readonly Guid AvgBitrate = G("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        static readonly Guid FrameSize = G("1652c33d-d6b2-4012-b834-72030849a37d");
        static readonly Guid FrameRate = G("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        static readonly Guid Interlace = G("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        static readonly Guid PixelAspect = G("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        static readonly Guid Profile = G("ad76a80b-2d5c-4e0b-b375-64e520137036");
        static readonly Guid YuvMatrix = G("3e23d450-2c75-4d25-a00e-b91670d12327");
        static readonly Guid NominalRange = G("c21b8ee5-b956-4071-8daf-325edf5cab11");
        static readonly Guid Video = G("73646976-0000-0010-8000-00AA00389B71");
        static readonly Guid H264 = G("34363248-0000-0010-8000-00AA00389B71");
        static readonly Guid Nv12 = G("3231564E-0000-0010-8000-00AA00389B71");
        static readonly Guid EncoderClass = G("6ca50344-051a-4ded-9779-a43305165e35");
        static readonly Guid CleanPoint = G("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
        static readonly Guid LowLatency = G("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        static readonly Guid RateControl = G("1c0608e9-370c-4710-8a58-cb6181c42423");
        static readonly Guid MeanBitRate = G("f7222374-2144-4815-b550-a37f8e12ee52");
        static readonly Guid ForceKeyFrame = G("398c1b98-8353-475a-9ef2-8f265d260345");
        static readonly Guid GopSize = G("95f31b26-95a4-41aa-9303-246a7fc6eef1");
        static readonly Guid BFrames = G("8d390aac-dc5c-4200-b57f-814d04babab2");
        static readonly Guid EncoderCategory = G("f79eac7d-e545-4387-bdee-d647d7bde42a");
        static readonly Guid FriendlyName = G("314ffbae-5b41-4c95-9c19-4e7d586face3");
        static readonly Guid AsyncUnlock = G("e5666d6b-3422-4eb6-a421-da7db1f8e207");
        static readonly Guid TransformIid = G("bf94c121-5b05-4e6f-8000-ba598961414d");

        /// <summary>
        /// HRESULTs compared for exact equality: ProcessOutput can return NeedMoreInput or
        /// StreamChange, and GetEvent can return NoEvents. Every other negative value counts as a
        /// failure.
        /// </summary>
        const int NeedMoreInput = unchecked((int)0xC00D6D72);
        const int StreamChange = unchecked((int)0xC00D6D61);
        const int NoEvents = unchecked((int)0xC00D3E80);

        /// <summary>
        /// PreserveSig keeps the HRESULT as the int return value instead of throwing, so each
        /// caller tests its sign. Every interface here is called only through the methods that
        /// carry real signatures.
        /// </summary>
        [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaBuffer
        {
            [PreserveSig] int Lock(out IntPtr data, out int max, out int current);
            [PreserveSig] int Unlock();
            [PreserveSig] int GetCurrentLength(out int length);
            [PreserveSig] int SetCurrentLength(int length);
        }

        [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFAttributes
        {
            /// <summary>
            /// Parameterless void members only reserve vtable slots, so that the declared methods
            /// land at their true positions; they are never called here.
            /// </summary>
            void GetItem(); void GetItemType(); void CompareItem(); void Compare();
            void GetUINT32(); void GetUINT64(); void GetDouble(); void GetGUID();
            void GetStringLength(); void GetString();
            [PreserveSig] int GetAllocatedString(ref Guid key,
                [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
            void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown();
            void SetItem(); void DeleteItem(); void DeleteAllItems();
            [PreserveSig] int SetUINT32(ref Guid key, int value);
        }

        /// <summary>
        /// A C# COM interface does not take its base's slots, so IMFActivate lists every attribute
        /// slot again before ActivateObject and ShutdownObject.
        /// </summary>
        [ComImport, Guid("7FEE9E9A-4A89-47a6-899C-B6A53A70FB67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFActivate
        {
            void GetItem(); void GetItemType(); void CompareItem(); void Compare();
            void GetUINT32(); void GetUINT64(); void GetDouble(); void GetGUID();
            void GetStringLength(); void GetString();
            [PreserveSig] int GetAllocatedString(ref Guid key,
                [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
            void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown();
            void SetItem(); void DeleteItem(); void DeleteAllItems(); void SetUINT32();
            void SetUINT64(); void SetDouble(); void SetGUID(); void SetString(); void SetBlob();
            void SetUnknown(); void LockStore(); void UnlockStore(); void GetCount();
            void GetItemByIndex(); void CopyAllItems();
            [PreserveSig] int ActivateObject(ref Guid iid,
                [MarshalAs(UnmanagedType.IUnknown)] out object obj);
            [PreserveSig] int ShutdownObject();
        }

        [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaType
        {
            void GetItem(); void GetItemType(); void CompareItem(); void Compare();
            void GetUINT32(); void GetUINT64(); void GetDouble(); void GetGUID();
            void GetStringLength(); void GetString(); void GetAllocatedString(); void GetBlobSize();
            void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem();
            void DeleteItem(); void DeleteAllItems();
            [PreserveSig] int SetUINT32(ref Guid key, int value);
            [PreserveSig] int SetUINT64(ref Guid key, long value);
            void SetDouble();
            [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        }

        /// <summary>
        /// From samples, only the CleanPoint value is read (GetUINT32) and removed (DeleteItem);
        /// the timing, buffer slots and RemoveAllBuffers are declared for completeness of use.
        /// </summary>
        [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSample
        {
            void GetItem(); void GetItemType(); void CompareItem(); void Compare();
            [PreserveSig] int GetUINT32(ref Guid key, out int value);
            void GetUINT64(); void GetDouble(); void GetGUID(); void GetStringLength();
            void GetString(); void GetAllocatedString(); void GetBlobSize(); void GetBlob();
            void GetAllocatedBlob(); void GetUnknown(); void SetItem();
            [PreserveSig] int DeleteItem(ref Guid key);
            void DeleteAllItems(); void SetUINT32(); void SetUINT64(); void SetDouble();
            void SetGUID(); void SetString(); void SetBlob(); void SetUnknown(); void LockStore();
            void UnlockStore(); void GetCount(); void GetItemByIndex(); void CopyAllItems();
            void GetSampleFlags(); void SetSampleFlags();
            void GetSampleTime();
            [PreserveSig] int SetSampleTime(long time);
            void GetSampleDuration();
            [PreserveSig] int SetSampleDuration(long duration);
            void GetBufferCount(); void GetBufferByIndex();
            [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
            [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
            void RemoveBufferByIndex();
            [PreserveSig] int RemoveAllBuffers();
        }

        /// <summary>
        /// Only stream 0 is ever addressed, since the calls below pass 0 as the stream id.
        /// </summary>
        [ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFTransform
        {
            void GetStreamLimits();
            void GetStreamCount();
            void GetStreamIDs();
            void GetInputStreamInfo();
            [PreserveSig] int GetOutputStreamInfo(int stream, out StreamInfo info);
            [PreserveSig] int GetAttributes(out IMFAttributes attributes);
            void GetInputStreamAttributes(); void GetOutputStreamAttributes();
            void DeleteInputStream(); void AddInputStreams();
            void GetInputAvailableType();
            [PreserveSig] int GetOutputAvailableType(int stream, int index, out IMFMediaType type);
            [PreserveSig] int SetInputType(int stream, IMFMediaType type, int flags);
            [PreserveSig] int SetOutputType(int stream, IMFMediaType type, int flags);
            void GetInputCurrentType(); void GetOutputCurrentType();
            void GetInputStatus(); void GetOutputStatus();
            void SetOutputBounds(); void ProcessEvent();
            [PreserveSig] int ProcessMessage(int message, IntPtr param);
            [PreserveSig] int ProcessInput(int stream, IMFSample sample, int flags);
            [PreserveSig] int ProcessOutput(int flags, int count, ref OutputBuffer buffers, out int status);
        }

        [ComImport, Guid("DF598932-F10C-4E39-BBA2-C308F101DAA3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaEvent
        {
            void GetItem(); void GetItemType(); void CompareItem(); void Compare();
            void GetUINT32(); void GetUINT64(); void GetDouble(); void GetGUID();
            void GetStringLength(); void GetString(); void GetAllocatedString(); void GetBlobSize();
            void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem();
            void DeleteItem(); void DeleteAllItems(); void SetUINT32(); void SetUINT64();
            void SetDouble(); void SetGUID(); void SetString(); void SetBlob(); void SetUnknown();
            void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex();
            void CopyAllItems();
            /// <summary>
            /// The event's numeric type, which WaitFor reads to tell asks for input from ready
            /// output.
            /// </summary>
            [PreserveSig] int GetType(out int type);
        }

        [ComImport, Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaEventGenerator
        {
            [PreserveSig] int GetEvent(int flags, out IMFMediaEvent ev);
        }

        /// <summary>
        /// Flags decides whether the encoder supplies its own output samples; Size is the least
        /// size Open gives a lent output buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StreamInfo { public int Flags; public int Size; public int Alignment; }
        [StructLayout(LayoutKind.Sequential)]
        private struct TypeInfo { public Guid Major; public Guid Sub; }

        [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICodecAPI
        {
            void IsSupported();
            void IsModifiable();
            void GetParameterRange();
            void GetParameterValues();
            void GetDefaultValue();
            void GetValue();
            [PreserveSig] int SetValue(ref Guid api, [In] ref object value);
        }

        /// <summary>
        /// Sample is either a lent sample pointer or zero for the encoder to fill in. Events may
        /// come back set, and Encode releases it after each ProcessOutput.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OutputBuffer { public int StreamId; public IntPtr Sample; public int Status; public IntPtr Events; }

        /// <summary>
        /// Non-null only for an encoder opened by OpenHardware; its presence switches Encode to the
        /// event-gated path and makes Hardware true.
        /// </summary>
        private IMFMediaEventGenerator _events;
        /// <summary>
        /// Asks and outputs seen but not yet used. WaitFor raises them and Encode lowers them by
        /// one per step, so extra events carry over to the next call.
        /// </summary>
        private int _wantInput;
        private int _haveOutput;
        /// <summary>
        /// True when the encoder hands out its own output samples; then _outSample and _outBuffer
        /// stay null.
        /// </summary>
        private bool _ownSamples;

        /// <summary>
        /// Polls the event queue until the chosen counter is positive, sleeping 1 ms between empty
        /// polls. It returns false once ms milliseconds pass with nothing, or on any GetEvent
        /// failure, which also sets Error.
        /// </summary>
        private bool WaitFor(bool output, int ms)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
            while (output ? _haveOutput <= 0 : _wantInput <= 0)
            {
                IMFMediaEvent ev;
                // The loop handles NoEvents as an empty poll, so an empty queue never blocks here.
                int hr = _events.GetEvent(1, out ev);
                if (hr == NoEvents)
                {
                    if (DateTime.UtcNow > until)
                        return false;
                    System.Threading.Thread.Sleep(1);
                    continue;
                }
                if (hr < 0)
                {
                    Error = "GetEvent 0x" + hr.ToString("X8");
                    return false;
                }
                int type;
                ev.GetType(out type);
                // The event is released as soon as its type is read. Types other than 601 and 602
                // are dropped without changing either counter.
                Marshal.ReleaseComObject(ev);
                if (type == 601)
                    _wantInput++;
                else if (type == 602)
                    _haveOutput++;
            }
            return true;
        }

        /// <summary>
        /// Process-wide switch checked by TryCreate; volatile so a value set on another thread is
        /// seen.
        /// </summary>
        public static volatile bool HardwareOff;
        private IMFTransform _mft;
        private ICodecAPI _api;
        /// <summary>
        /// The lent output sample and its one buffer are reused for every picture when _ownSamples
        /// is false.
        /// </summary>
        private IMFSample _outSample;
        private IMFMediaBuffer _outBuffer;
        private readonly int _w, _h;
        /// <summary>
        /// Running presentation time in 100 ns ticks; each input sample starts where the last one
        /// ended.
        /// </summary>
        private long _time;
        /// <summary>
        /// Bytes before the idr unit of the last key frame that carried a type 7 unit; they are
        /// prepended to later key frames that lack them.
        /// </summary>
        private byte[] _headers;
        private bool _fineTimer;
        public string Error;
        public string Name = "software";
        /// <summary>
        /// -1 means not yet asked, 1 means usable, 0 means not. The first call to Available settles
        /// it, and it is never asked again.
        /// </summary>
        static int _available = -1;

        /// <summary>Whether the Media Foundation H.264 encoder can be created on this computer;
        /// asked once and kept.</summary>
        public static bool Available
        {
            get
            {
                if (_available < 0)
                {
                    try
                    {
                        // With false, an unregistered class yields null instead of an exception,
                        // and that leads to 0.
                        Type t = Type.GetTypeFromCLSID(EncoderClass, false);
                        object o = t == null ? null : Activator.CreateInstance(t);
                        // The object must also answer as IMFTransform, not merely be creatable.
                        _available = (o is IMFTransform) ? 1 : 0;
                        if (o != null) Marshal.ReleaseComObject(o);
                    }
                    catch { _available = 0; }
                }
                return _available == 1;
            }
        }

        /// <summary>
        /// Only TryCreate and OpenHardware build instances; the size is fixed for the encoder's
        /// life.
        /// </summary>
        private H264Encoder(int w, int h) { _w = w; _h = h; }

        public int Width { get { return _w; } }
        public int Height { get { return _h; } }
        public int Kbps { get; private set; }
        public bool Hardware { get { return _events != null; } }

        /// <summary>
        /// Returns null for a rejected size or when no encoder opens. BRIVAZA_H264 set to
        /// "software" skips hardware, and set to "hardware" forbids the software fallback.
        /// </summary>
        public static H264Encoder TryCreate(int w, int h, int fps, int kbps)
        {
            // NV12 packs chroma per two by two block, so both sides must be even. For example,
            // 1366x768 passes, while 1365x768 or 60x60 returns null.
            if ((w & 1) != 0 || (h & 1) != 0 || w < 64 || h < 64)
                return null;
            if (!HardwareOff && Environment.GetEnvironmentVariable("BRIVAZA_H264") != "software")
            {
                try
                {
                    H264Encoder hw = OpenHardware(w, h, fps, kbps);
                    if (hw != null) { Log.Info("H.264 by " + hw.Name); return hw; }
                }
                catch (Exception e) { Log.Info("hardware H.264: " + e.Message); }
            }
            // The hardware path failed or was skipped; with "hardware" demanded, nothing else is
            // tried.
            if (Environment.GetEnvironmentVariable("BRIVAZA_H264") == "hardware")
                return null;
            var encoder = new H264Encoder(w, h);
            try
            {
                if (encoder.Open(fps, kbps)) return encoder;
                Log.Info("H.264 encoder not usable: " + encoder.Error);
            }
            catch (Exception e) { Log.Error("H.264 encoder", e); }
            // Whether Open returned false or threw, the half-built encoder's COM objects are
            // released before giving up.
            encoder.Dispose();
            return null;
        }

        /// <summary>
        /// Negative HRESULTs are failures; the step name and code in hex go into Error, for example
        /// "SetInputType 0xC00D36B4".
        /// </summary>
        bool Check(int hr, string what)
        {
            if (hr < 0) { Error = what + " 0x" + hr.ToString("X8"); return false; }
            return true;
        }

        /// <summary>
        /// Sets one codec value through ICodecAPI. It gives false when there is no such interface,
        /// on a failing HRESULT, or on any exception, and most callers ignore the result. The boxed
        /// value marshals as a VARIANT, so uint and bool become their matching variant kinds.
        /// </summary>
        bool Set(Guid api, object value)
        {
            try { return _api != null && _api.SetValue(ref api, ref value) >= 0; }
            catch { return false; }
        }

        /// <summary>The graphics card's encoder: the first hardware encoder that opens in its
        /// event form and gives back a test picture is kept.</summary>
        static H264Encoder OpenHardware(int w, int h, int fps, int kbps)
        {
            // Started again here because OpenHardware runs before any Open; the result is not
            // checked here.
            MFStartup(0x00020070, 0);
            TypeInfo want = new TypeInfo { Major = Video, Sub = H264 };
            IntPtr list;
            int count;
            int hr = MFTEnumEx(EncoderCategory, 0x04 | 0x40, IntPtr.Zero, ref want, out list, out count);
            // No encoders listed, or the listing failed: the caller falls back to software.
            if (hr < 0 || count == 0) return null;
            H264Encoder found = null;
            for (int i = 0; i < count; i++)
            {
                // Each entry is a raw IUnknown pointer at an offset of i times the pointer size.
                IntPtr act = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                try
                {
                    // After a hit, the loop keeps going only so the finally below releases every
                    // remaining pointer.
                    if (found != null) continue;
                    var entry = (IMFActivate)Marshal.GetObjectForIUnknown(act);
                    Guid fn = FriendlyName, iid = TransformIid;
                    string name;
                    int used;
                    // An encoder without a readable name is logged and labelled "graphics card".
                    if (entry.GetAllocatedString(ref fn, out name, out used) < 0)
                        name = "graphics card";
                    object o;
                    if (entry.ActivateObject(ref iid, out o) >= 0 && o is IMFTransform)
                    {
                        var attempt = new H264Encoder(w, h) { Name = name };
                        try
                        {
                            attempt._mft = (IMFTransform)o;
                            attempt._api = o as ICodecAPI;
                            attempt._events = o as IMFMediaEventGenerator;
                            IMFAttributes a;
                            // Without an event generator, or without attributes to unlock, this
                            // encoder is not used and the next one is tried.
                            if (attempt._events == null || attempt._mft.GetAttributes(out a) < 0)
                            {
                                attempt.Dispose();
                                continue;
                            }
                            // Both attributes are written to the transform before Open, because
                            // its streams and types come after; set results are not checked.
                            Guid un = AsyncUnlock, ll = LowLatency;
                            a.SetUINT32(ref un, 1);
                            a.SetUINT32(ref ll, 1);
                            Marshal.ReleaseComObject(a);
                            // Opening is not enough: a test picture must come back too, or the
                            // entry is discarded.
                            if (attempt.Open(fps, kbps) && attempt.TestFrame())
                            {
                                found = attempt;
                                // The 1 ms timer period makes the Sleep(1) polls in WaitFor close
                                // to 1 ms; _fineTimer makes Dispose undo it once.
                                if (!attempt._fineTimer) { timeBeginPeriod(1); attempt._fineTimer = true; }
                            }
                            else
                            {
                                Log.Info("H.264 by " + name + " not usable: " + attempt.Error);
                                attempt.Dispose();
                                // The activation object is told to shut down what it made; a throw
                                // there is ignored.
                                try { entry.ShutdownObject(); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Info("H.264 by " + name + ": " + ex.Message);
                            attempt.Dispose();
                        }
                    }
                }
                finally { Marshal.Release(act); }
            }
            Marshal.FreeCoTaskMem(list);
            return found;
        }

        /// <summary>The hardware path is asked for a picture before it is trusted, since being
        /// able to be set up is not being able to do the work.</summary>
        unsafe bool TestFrame()
        {
            // A mid-gray BGRA picture, with 128 in every byte including alpha.
            var bmp = new byte[_w * _h * 4];
            for (int i = 0; i < bmp.Length; i++) bmp[i] = 128;
            fixed (byte* p = bmp)
            for (int n = 0; n < 6; n++)
            {
                bool k;
                // The first try forces a key frame with a 33 ms duration. Up to six tries allow
                // for an encoder that holds back its first outputs.
                byte[] r = Encode(p, _w * 4, n == 0, 33, out k);
                if (r != null && r.Length > 4) return true;
                // A null result with no Error means "not yet", so the loop tries again; a set
                // Error ends the test at once.
                if (Error != null) return false;
            }
            Error = Error ?? "no picture came back";
            return false;
        }

        /// <summary>
        /// Creates the software transform if none was given, sets the codec values, the output type
        /// and then the input type, prepares the output sample if needed, and starts streaming. It
        /// returns false with Error set at the first failing required step.
        /// </summary>
        bool Open(int fps, int kbps)
        {
            // Without Media Foundation the encoder's class cannot be made (and Mono aborts trying).
            if (!Check(MFStartup(0x00020070, 0), "MFStartup")) return false;
            // OpenHardware has already filled in _mft; only the software path creates the class
            // here.
            if (_mft == null)
                _mft = (IMFTransform)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(EncoderClass, true));
            _api = _mft as ICodecAPI;
            Kbps = kbps;
            Set(LowLatency, true);
            // Rate control mode 4 is tried first; if the encoder refuses it, mode 2 is tried
            // instead.
            if (!Set(RateControl, 4u)) Set(RateControl, 2u);
            Set(MeanBitRate, (uint)(kbps * 1000));
            Set(BFrames, 0u);
            // Key frame spacing in frames: 30 fps gives 18000 frames between automatic key frames,
            // so key frames mostly come from forceKey.
            Set(GopSize, (uint)(fps * 600));
            IMFMediaType ot;
            // Profiles are tried in the order 100, 77, 66 with a fresh media type each time; the
            // first one accepted ends the loop.
            foreach (int prof in new[] { 100, 77, 66 })
            {
                if (!Check(MFCreateMediaType(out ot), "output type")) return false;
                Guid mt = MajorType, v = Video;
                ot.SetGUID(ref mt, ref v);
                Guid st = Subtype, he = H264;
                ot.SetGUID(ref st, ref he);
                Guid br = AvgBitrate; ot.SetUINT32(ref br, kbps * 1000);
                // Width goes in the high 32 bits and height in the low: 1920x1080 packs as (1920
                // << 32) | 1080.
                Guid sz = FrameSize; ot.SetUINT64(ref sz, ((long)_w << 32) | (uint)_h);
                // The rate is the ratio fps over 1, so 30 becomes 30/1; the pixel aspect below is
                // 1/1.
                Guid fr = FrameRate; ot.SetUINT64(ref fr, ((long)fps << 32) | 1);
                Guid pa = PixelAspect; ot.SetUINT64(ref pa, ((long)1 << 32) | 1);
                Guid il = Interlace; ot.SetUINT32(ref il, 2);
                Guid pr = Profile; ot.SetUINT32(ref pr, prof);
                int got = _mft.SetOutputType(0, ot, 0);
                Marshal.ReleaseComObject(ot);
                if (got >= 0) break;
                // Only when the last profile is refused as well does Open fail, with Error naming
                // SetOutputType.
                if (prof == 66) return Check(got, "SetOutputType");
            }
            IMFMediaType it;
            // The input matches the output in size, rate and aspect, with the NV12 subtype that
            // Encode produces.
            if (!Check(MFCreateMediaType(out it), "input type")) return false;
            {
                Guid mt = MajorType, v = Video;
                it.SetGUID(ref mt, ref v);
                Guid st = Subtype, nv = Nv12;
                it.SetGUID(ref st, ref nv);
                Guid sz = FrameSize; it.SetUINT64(ref sz, ((long)_w << 32) | (uint)_h);
                Guid fr = FrameRate; it.SetUINT64(ref fr, ((long)fps << 32) | 1);
                Guid pa = PixelAspect; it.SetUINT64(ref pa, ((long)1 << 32) | 1);
                Guid il = Interlace; it.SetUINT32(ref il, 2);
                Guid ym = YuvMatrix; it.SetUINT32(ref ym, 1);
                Guid nr = NominalRange; it.SetUINT32(ref nr, 2);
            }
            int ir = _mft.SetInputType(0, it, 0);
            Marshal.ReleaseComObject(it);
            if (!Check(ir, "SetInputType")) return false;
            StreamInfo si;
            if (!Check(_mft.GetOutputStreamInfo(0, out si), "GetOutputStreamInfo")) return false;
            // Flag 0x100 set means ProcessOutput is passed a null sample and the encoder returns
            // its own.
            _ownSamples = (si.Flags & 0x100) != 0;
            if (!_ownSamples)
            {
                if (!Check(MFCreateSample(out _outSample), "output sample")) return false;
                // The lent buffer holds at least one byte per pixel: for 1920x1080 that is
                // 2,073,600 bytes, or more if the encoder asks for more.
                if (!Check(MFCreateMemoryBuffer(Math.Max(si.Size, _w * _h), out _outBuffer),
                        "output buffer")) return false;
                _outSample.AddBuffer(_outBuffer);
            }
            // The event encoder gets low latency and the bitrate again now that its types are set;
            // the results are ignored.
            if (_events != null)
            {
                Set(LowLatency, true);
                Set(MeanBitRate, (uint)(kbps * 1000));
            }
            // Two streaming messages are sent last, once both types are in place; their results
            // are not checked.
            _mft.ProcessMessage(0x10000000, IntPtr.Zero);
            _mft.ProcessMessage(0x10000003, IntPtr.Zero);
            return true;
        }

        /// <summary>
        /// Changes only the codec bitrate, skipping a call when the value is unchanged; the media
        /// type keeps its original average bitrate.
        /// </summary>
        public void SetBitrate(int kbps)
        {
            if (kbps == Kbps) return;
            Kbps = kbps;
            Set(MeanBitRate, (uint)(kbps * 1000));
        }

        /// <summary>NV12 in, regardless of what the software encoder would prefer.  The chroma
        /// of each two by two block is the average of its four pixels.</summary>
        public unsafe byte[] Encode(byte* bgra, int stride, bool forceKey, int elapsedMs, out bool key)
        {
            key = false;
            // NV12 is a full-size luma plane plus a half-height interleaved chroma plane: for
            // 1920x1080, 2,073,600 + 1,036,800 = 3,110,400 bytes.
            int nv12Size = _w * _h * 3 / 2;
            IMFMediaBuffer ib;
            if (MFCreateMemoryBuffer(nv12Size, out ib) < 0) return null;
            try
            {
                IntPtr p;
                int max, cur;
                // If the new buffer cannot be locked, null is returned without setting Error.
                if (ib.Lock(out p, out max, out cur) < 0) return null;
                ToNv12(bgra, stride, (byte*)p, _w, _h);
                ib.Unlock();
                // A new memory buffer reports zero valid bytes until its length is set, so the
                // converted picture is declared in full.
                ib.SetCurrentLength(nv12Size);
                IMFSample inSample;
                if (MFCreateSample(out inSample) < 0) return null;
                try
                {
                    // Example: 33 ms becomes 330,000 ticks, and 0 or a negative value counts as 1
                    // ms, so time always moves forward.
                    long dur = (long)Math.Max(1, elapsedMs) * 10000; // 100 ns ticks
                    inSample.AddBuffer(ib);
                    inSample.SetSampleTime(_time);
                    inSample.SetSampleDuration(dur);
                    _time += dur;
                    // Set just before input, so it applies to this picture; a failed set is
                    // ignored.
                    if (forceKey) Set(ForceKeyFrame, 1u);
                    // The event encoder is gated the other way: nothing may go in until it has
                    // asked for a picture, so the input step waits for that ask and then gives one.
                    if (_events != null)
                    {
                        if (!WaitFor(false, 400)) { Error = Error ?? "the encoder did not ask for a picture"; return null; }
                        // One ask is used up by this one input.
                        _wantInput--;
                    }
                    // A failure here leaves _time already advanced by this picture's duration.
                    int hr = _mft.ProcessInput(0, inSample, 0);
                    if (hr < 0) { Error = "ProcessInput 0x" + hr.ToString("X8"); return null; }
                }
                finally { Marshal.ReleaseComObject(inSample); }
            }
            finally { Marshal.ReleaseComObject(ib); }
            // Stays the lent sample unless the encoder supplies its own below.
            IMFSample sample = _outSample;
            if (_events != null)
            {
                // No output within 250 ms returns null with Error unchanged, which callers treat
                // as no picture yet.
                if (!WaitFor(true, 250)) return null;
                _haveOutput--;
            }
            // The encoder fills the buffer it is lent, so the length is reset first. Otherwise a
            // short picture would be read back with the tail of the previous one. The clean point
            // mark goes too, as an encoder may set it on key frames only.
            Guid clean = CleanPoint;
            if (!_ownSamples) { _outBuffer.SetCurrentLength(0); _outSample.DeleteItem(ref clean); }
            // When the sample is lent, a fresh COM pointer to it is placed in the struct; the
            // finally below releases it.
            var ob = new OutputBuffer
            {
                Sample = _ownSamples ? IntPtr.Zero : Marshal.GetComInterfaceForObject(_outSample, typeof(IMFSample))
            };
            try
            {
                int status;
                // At most one output is taken per call, even if the encoder holds more.
                int hr = _mft.ProcessOutput(0, 1, ref ob, out status);
                if (ob.Events != IntPtr.Zero) Marshal.Release(ob.Events);
                // On a stream change, the encoder's first offered output type is applied, and the
                // output is asked for once more with the same buffer struct.
                if (hr == StreamChange)
                {
                    IMFMediaType t;
                    if (_mft.GetOutputAvailableType(0, 0, out t) >= 0)
                    {
                        _mft.SetOutputType(0, t, 0);
                        Marshal.ReleaseComObject(t);
                    }
                    hr = _mft.ProcessOutput(0, 1, ref ob, out status);
                    if (ob.Events != IntPtr.Zero) Marshal.Release(ob.Events);
                }
                // The encoder is still buffering: null without Error, and the input has already
                // been consumed.
                if (hr == NeedMoreInput) return null;
                if (hr < 0) { Error = "ProcessOutput 0x" + hr.ToString("X8"); return null; }
                if (_ownSamples)
                {
                    // With its own samples, the encoder gave nothing back.
                    if (ob.Sample == IntPtr.Zero) return null;
                    // The runtime wrapper takes its own reference, so the raw pointer can still be
                    // released in the finally.
                    sample = (IMFSample)Marshal.GetObjectForIUnknown(ob.Sample);
                }
            }
            finally
            {
                // Releases either the pointer made for the lent sample or the one the encoder
                // handed out.
                if (ob.Sample != IntPtr.Zero) Marshal.Release(ob.Sample);
            }
            byte[] result;
            try
            {
                IMFMediaBuffer buffer = _outBuffer;
                // Several buffers in the encoder's sample are joined into one; the lent sample
                // already has exactly one.
                if (_ownSamples && sample.ConvertToContiguousBuffer(out buffer) < 0) return null;
                try
                {
                    IntPtr p;
                    int max, cur;
                    if (buffer.Lock(out p, out max, out cur) < 0) return null;
                    // An empty output is treated as no picture.
                    if (cur <= 0) { buffer.Unlock(); return null; }
                    result = new byte[cur];
                    Marshal.Copy(p, result, 0, cur);
                    buffer.Unlock();
                }
                finally
                {
                    if (_ownSamples && buffer != null) Marshal.ReleaseComObject(buffer);
                }
                int v;
                // The key flag comes from the sample's CleanPoint value, which is true only if it
                // is present and nonzero.
                key = sample.GetUINT32(ref clean, out v) >= 0 && v != 0;
            }
            finally { if (_ownSamples) Marshal.ReleaseComObject(sample); }
            if (!key && FindUnit(result, 5) >= 0)
                key = true; // an idr that wasn't marked is still an idr
            if (!key) return result;
            // The idr position found again; it is the cut point between the header units and the
            // picture.
            int idr = FindUnit(result, 5);
            // A key frame with a type 7 unit ahead of its idr is kept as the header source. For
            // example, if the idr starts at byte 40, bytes 0 to 39 become _headers.
            if (FindUnit(result, 7) >= 0 && idr > 0)
            {
                _headers = new byte[idr];
                Buffer.BlockCopy(result, 0, _headers, 0, idr);
                return result;
            }
            // A key frame without headers, before any were seen, goes out as it is.
            if (_headers == null) return result;
            // Later key frames that lack headers get the cached ones in front, so each key frame
            // can be decoded on its own.
            byte[] r = new byte[_headers.Length + result.Length];
            Buffer.BlockCopy(_headers, 0, r, 0, _headers.Length);
            Buffer.BlockCopy(result, 0, r, _headers.Length, result.Length);
            return r;
        }

        /// <summary>Position of an annex B unit of the given type, counting the start code's
        /// zero before the three bytes of it so a cut can start the whole of it.</summary>
        static int FindUnit(byte[] d, int type)
        {
            // Looks for a three-byte 00 00 01 start code followed by a header byte whose low five
            // bits equal type. For example, 00 00 00 01 65 with type 5 matches at 1 and returns 0.
            for (int i = 0; i + 3 < d.Length; i++)
                if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1 && (d[i + 3] & 0x1f) == type)
                    return i > 0 && d[i - 1] == 0 ? i - 1 : i;
            return -1;
        }

        /// <summary>
        /// Converts BGRA at stride bytes per row into NV12 at dst: a w by h luma plane followed by
        /// h/2 rows of w bytes of interleaved U,V pairs.
        /// </summary>
        static unsafe void ToNv12(byte* src, int stride, byte* dst, int w, int h)
        {
            IntPtr s = (IntPtr)src, d = (IntPtr)dst;
            // Each iteration owns two source rows, two luma rows and one chroma row, so no two
            // iterations write the same bytes. Parallelism is the processor count minus one, kept
            // between 1 and 8: four processors give 3.
            Parallel.For(0, h / 2, new ParallelOptions
                { MaxDegreeOfParallelism = Math.Max(1, Math.Min(8, Environment.ProcessorCount - 1)) },
                row =>
            {
                byte* p0 = (byte*)s + (row * 2) * stride;
                byte* p1 = p0 + stride;
                byte* y0 = (byte*)d + (row * 2) * w;
                byte* y1 = y0 + w;
                // The chroma plane starts after w*h luma bytes, and each chroma row is w bytes
                // long, holding w/2 U,V pairs.
                byte* uv = (byte*)d + w * h + row * w;
                for (int x = 0; x < w; x += 2, p0 += 8, p1 += 8, y0 += 2, y1 += 2, uv += 2)
                {
                    int b0 = p0[0], g0 = p0[1], r0 = p0[2];
                    int b1 = p0[4], g1 = p0[5], r1 = p0[6];
                    int b2 = p1[0], g2 = p1[1], r2 = p1[2];
                    int b3 = p1[4], g3 = p1[5], r3 = p1[6];
                    // Fixed-point luma with rounding, offset by 16. Mid-gray 128,128,128 gives 16
                    // + ((220*128 + 128) >> 8) = 16 + 110 = 126.
                    y0[0] = (byte)(16 + ((47 * r0 + 157 * g0 + 16 * b0 + 128) >> 8));
                    y0[1] = (byte)(16 + ((47 * r1 + 157 * g1 + 16 * b1 + 128) >> 8));
                    y1[0] = (byte)(16 + ((47 * r2 + 157 * g2 + 16 * b2 + 128) >> 8));
                    y1[1] = (byte)(16 + ((47 * r3 + 157 * g3 + 16 * b3 + 128) >> 8));
                    // Each channel is averaged over the block of four with rounding, for example
                    // (10+11+12+13+2) >> 2 = 12.
                    int r = (r0 + r1 + r2 + r3 + 2) >> 2;
                    int g = (g0 + g1 + g2 + g3 + 2) >> 2;
                    int b = (b0 + b1 + b2 + b3 + 2) >> 2;
                    // For gray, the coefficients of each row sum to 0, so (0*128 + 128) >> 8 = 0
                    // and both U and V stay at 128.
                    uv[0] = (byte)(128 + ((-26 * r - 87 * g + 112 * b + 128) >> 8));
                    uv[1] = (byte)(128 + ((112 * r - 102 * g - 10 * b + 128) >> 8));
                }
            });
        }

        /// <summary>
        /// Times both encoder kinds at three sizes over 60 pictures each and returns one report
        /// line per pairing. Choosing the kind by setting BRIVAZA_H264 around TryCreate makes
        /// hardware and software runs separate.
        /// </summary>
        public static string Bench()
        {
            var sb = new System.Text.StringBuilder();
            foreach (int[] shape in new[] { new[] { 1920, 1080 }, new[] { 2560, 1440 }, new[] { 3840, 2160 } })
            {
                foreach (string which in new[] { "hardware", "software" })
                {
                    int w = shape[0], h = shape[1];
                    Environment.SetEnvironmentVariable("BRIVAZA_H264", which);
                    var enc = TryCreate(w, h, 30, 6000);
                    if (enc == null) { sb.AppendLine(w + "x" + h + " " + which + ": not available"); continue; }
                    var bmp = new byte[w * h * 4];
                    // A fixed seed makes each run draw the same noise positions and values.
                    var rnd = new Random(7);
                    int frames = 0, keys = 0;
                    long bytes = 0;
                    bool headers = false;
                    TimeSpan cpu0 = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    unsafe
                    {
                        fixed (byte* p = bmp)
                        for (int n = 0; n < 60; n++)
                        {
                            // a desktop: a changing background with a block of noise moving across it
                            for (int yy = 0; yy < h; yy += 4)
                            {
                                // Every fourth row and every fourth pixel get blue and green set
                                // from the row and picture number, so the background changes each
                                // picture.
                                byte v = (byte)(yy + n * 6);
                                int row = yy * w * 4;
                                for (int i = 0; i < w * 4; i += 16) bmp[row + i] = bmp[row + i + 1] = v;
                            }
                            // The 200 by 200 noise block moves to a random spot and writes only
                            // the red channel; the size needs to exceed 200 on both sides.
                            int bx = rnd.Next(w - 200), by = rnd.Next(h - 200);
                            for (int yy = by; yy < by + 200; yy++)
                                for (int xx = bx; xx < bx + 200; xx++)
                                    bmp[(yy * w + xx) * 4 + 2] = (byte)rnd.Next(256);
                            bool key;
                            var picture = enc.Encode(p, w * 4, n == 0, 33, out key);
                            // A null result without Error is skipped as a held-back picture; an
                            // error ends this run early.
                            if (picture == null) { if (enc.Error != null) break; continue; }
                            frames++; bytes += picture.Length;
                            if (key) { keys++; if (FindUnit(picture, 7) >= 0) headers = true; }
                        }
                    }
                    sw.Stop();
                    double wall = sw.Elapsed.TotalMilliseconds;
                    // Processor time covers the whole process, including the conversion threads,
                    // divided per picture slot like the wall time.
                    double cpu = (System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime - cpu0).TotalMilliseconds;
                    sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0}x{1} {2} ({3}): {4} of 60 pictures, {5:0.0} ms each, processor {6:0.0} ms each, {7:0} KB each, key frames {8}, with headers {9}{10}",
                        w, h, which, enc.Name, frames, wall / 60.0, cpu / 60.0,
                        frames == 0 ? 0 : bytes / 1024.0 / frames, keys, headers,
                        enc.Error != null ? ", ERROR " + enc.Error : ""));
                    // Each encoder is released before the next one is created, including its timer
                    // period.
                    enc.Dispose();
                }
            }
            // Clears the variable so later TryCreate calls follow their normal order again.
            Environment.SetEnvironmentVariable("BRIVAZA_H264", null);
            return sb.ToString();
        }

        /// <summary>
        /// Ends streaming, then releases the lent buffer, the lent sample and the transform. _api
        /// and _events are casts of the same object as _mft, so they are only cleared. It can be
        /// called more than once, since each part is nulled or flagged off.
        /// </summary>
        public void Dispose()
        {
            // Any failure of the end-of-streaming message is ignored so that the releases still
            // happen.
            try { if (_mft != null) _mft.ProcessMessage(0x10000001, IntPtr.Zero); } catch { }
            foreach (object o in new object[] { _outBuffer, _outSample, _mft })
                try { if (o != null) Marshal.ReleaseComObject(o); } catch { }
            _outBuffer = null; _outSample = null; _mft = null; _api = null; _events = null;
            // Undoes the 1 ms timer period only for the instance that set it.
            if (_fineTimer) { timeEndPeriod(1); _fineTimer = false; }
        }
    }
}
