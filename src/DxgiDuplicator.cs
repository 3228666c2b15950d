using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Brivaza
{
    /// <summary>
    /// Fast screen capture of a single monitor output via DXGI Desktop
    /// Duplication. Each Grab copies the monitor's current contents for
    /// the desired screen rect into a caller-supplied BGRA buffer, going
    /// through a GPU copy into a staging texture and without waiting for
    /// a new frame.
    /// </summary>
    sealed class DxgiDuplicator : IDisposable
    {
        const int WaitTimeout = -2005270489;  // DXGI_ERROR_WAIT_TIMEOUT (0x887A0027)
        const int NotFound = -2005270526;     // DXGI_ERROR_NOT_FOUND

        [DllImport("dxgi.dll")]
        static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

        [DllImport("d3d11.dll")]
        static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software,
            uint flags, IntPtr levels, uint levelCount, uint sdkVersion, out IntPtr device,
            out int level, out IntPtr context);

        static Guid IID_Factory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        static Guid IID_Output1 = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
        static Guid IID_Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

        // vtable-slot calls through the function pointers stored in each
        // COM object's vtable. {self, args...} are stdcall; the slot must
        // match the exact signature of each DXGI/D3D11 interface method.
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint ReleaseFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumFn(IntPtr self, uint index, out IntPtr item);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetDescFn(IntPtr self, IntPtr desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int DuplicateOutputFn(IntPtr self, IntPtr device, out IntPtr duplication);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int AcquireNextFrameFn(IntPtr self, uint timeoutMs, IntPtr frameInfo, out IntPtr resource);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ReleaseFrameFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateTexture2DFn(IntPtr self, ref TextureDesc desc, IntPtr initialData, out IntPtr texture);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int MapFn(IntPtr self, IntPtr resource, uint subresource, int mapType, uint flags, out Mapped mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void UnmapFn(IntPtr self, IntPtr resource, uint subresource);

        // D3D11_TEXTURE2D_DESC
        struct TextureDesc
        {
            public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
            public uint Usage, BindFlags, CpuAccessFlags, MiscFlags;
        }

        // D3D11_MAPPED_SUBRESOURCE
        struct Mapped
        {
            public IntPtr Data;
            public uint RowPitch;
            public uint DepthPitch;
        }

        /// <summary>
        /// A COM object starts with a pointer to its vtable, and each slot holds one method
        /// pointer. For example, slot 2 on a 64-bit process is read at byte offset 16.
        /// </summary>
        static T Fn<T>(IntPtr obj, int slot) where T : Delegate
        {
            IntPtr vt = Marshal.ReadIntPtr(obj);
            return (T)Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(vt, slot * IntPtr.Size), typeof(T));
        }

        /// <summary>
        /// Zeroing the pointer makes repeated calls harmless, so the finally blocks can release
        /// pointers that were already released or never set.
        /// </summary>
        static void Release(ref IntPtr obj)
        {
            if (obj != IntPtr.Zero)
            {
                Fn<ReleaseFn>(obj, 2)(obj);
                obj = IntPtr.Zero;
            }
        }

        IntPtr _device, _context, _duplication, _staging;
        readonly int _w, _h;
        readonly IntPtr _frameInfo = Marshal.AllocHGlobal(64);   // DXGI_OUTDUPL_FRAME_INFO
        AcquireNextFrameFn _acquire;
        ReleaseFrameFn _releaseFrame;
        CopyResourceFn _copy;
        MapFn _map;
        UnmapFn _unmap;
        /// <summary>
        /// This is static, so it is shared by all instances. It is only reported in the failure
        /// log.
        /// </summary>
        public static int Step;   // last native step reached, for diagnostics
        bool _disposed;

        DxgiDuplicator(int w, int h) { _w = w; _h = h; }

        /// <summary>
        /// Creates a duplicator for the output whose desktop bounds are
        /// exactly <paramref name="area"/>; null when no such output
        /// exists or any step of setup fails (the caller then keeps the
        /// GDI capture path).
        /// </summary>
        public static DxgiDuplicator TryCreate(Rectangle area)
        {
            IntPtr factory = IntPtr.Zero, adapter = IntPtr.Zero, output = IntPtr.Zero, output1 = IntPtr.Zero;
            // 128 bytes covers everything read below, which ends with the rotation field at bytes
            // 84 to 87.
            IntPtr desc = Marshal.AllocHGlobal(128);
            // If setup fails, the finally block disposes this instance, which also frees its
            // frame-info buffer.
            var d = new DxgiDuplicator(area.Width, area.Height);
            try
            {
                if (CreateDXGIFactory1(ref IID_Factory1, out factory) < 0) return null;
                var enumAdapters = Fn<EnumFn>(factory, 12);
                for (uint ai = 0; ; ai++)
                {
                    int hr = enumAdapters(factory, ai, out adapter);
                    // Any failure ends enumeration, including NotFound after the last adapter.
                    if (hr == NotFound || hr < 0) break;
                    var enumOutputs = Fn<EnumFn>(adapter, 7);
                    for (uint oi = 0; ; oi++)
                    {
                        if (enumOutputs(adapter, oi, out output) < 0) break;
                        Fn<GetDescFn>(output, 7)(output, desc);
                        // DXGI_OUTPUT_DESC { wchar_t DeviceName[32]; RECT DesktopCoordinates; BOOL AttachedToDesktop; ... }
                        int left = Marshal.ReadInt32(desc, 64), top = Marshal.ReadInt32(desc, 68);
                        // The DeviceName field is 32 UTF-16 chars, which is 64 bytes, so the RECT sits
                        // at bytes 64 to 79. Right and bottom are exclusive, like Rectangle.Right
                        // and Rectangle.Bottom.
                        int right = Marshal.ReadInt32(desc, 72), bottom = Marshal.ReadInt32(desc, 76);
                        int attached = Marshal.ReadInt32(desc, 80), rotation = Marshal.ReadInt32(desc, 84);
                        // Rotated outputs are skipped because the staging texture is sized width
                        // by height, unrotated.
                        if (attached != 0 && rotation <= 1 &&   // DXGI_MODE_ROTATION_IDENTITY
                            left == area.Left && top == area.Top &&
                            right == area.Right && bottom == area.Bottom)
                        {
                            // The device is created on the adapter that owns the matched output.
                            if (D3D11CreateDevice(adapter, 0 /*D3D_DRIVER_TYPE_UNKNOWN*/, IntPtr.Zero, 0,
                                    IntPtr.Zero, 0, 7 /*D3D11_SDK_VERSION*/, out d._device, out _, out d._context) < 0)
                                return null;
                            // IDXGIOutput::QueryInterface(IDXGIOutput1) -> DuplicateOutput
                            if (Fn<QueryInterfaceFn>(output, 0)(output, ref IID_Output1, out output1) < 0) return null;
                            if (Fn<DuplicateOutputFn>(output1, 22)(output1, d._device, out d._duplication) < 0) return null;
                            var td = new TextureDesc
                            {
                                Width = (uint)area.Width, Height = (uint)area.Height,
                                MipLevels = 1, ArraySize = 1, Format = 87 /*B8G8R8A8_UNORM*/, SampleCount = 1,
                                Usage = 3 /*STAGING*/, CpuAccessFlags = 0x20000 /*CPU_ACCESS_READ*/
                            };
                            if (Fn<CreateTexture2DFn>(d._device, 5)(d._device, ref td, IntPtr.Zero, out d._staging) < 0) return null;
                            d._acquire = Fn<AcquireNextFrameFn>(d._duplication, 8);
                            d._releaseFrame = Fn<ReleaseFrameFn>(d._duplication, 14);
                            d._copy = Fn<CopyResourceFn>(d._context, 47);
                            d._map = Fn<MapFn>(d._context, 14);
                            d._unmap = Fn<UnmapFn>(d._context, 15);
                            // Clearing d hands ownership to the caller, so the finally block does
                            // not dispose the result.
                            var result = d; d = null;
                            return result;
                        }
                        // Each out parameter overwrites the pointer, so the previous output must
                        // be released before the next enumeration step.
                        Release(ref output);
                    }
                    Release(ref adapter);
                }
                return null;
            }
            catch (Exception e) { Log.Info("fast capture not available: " + e.Message); return null; }
            finally
            {
                Marshal.FreeHGlobal(desc);
                // This runs on every path, including success. The duplicator keeps only the
                // device, context, duplication and staging texture.
                Release(ref output1); Release(ref output); Release(ref adapter); Release(ref factory);
                if (d != null) d.Dispose();   // only when setup failed
            }
        }

        /// <summary>
        /// Copies the current frame into dest (GPU copy into the staging
        /// texture, then a plain map copy): returns 1 when a frame was
        /// captured, 0 when nothing had changed since the last acquire
        /// (dest then still holds that frame), -1 on error (the caller
        /// should fall back to GDI and dispose this duplicator). The
        /// acquire uses a zero timeout, so it never waits for a new frame.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public unsafe int Grab(byte* dest, int stride)
        {
            IntPtr resource = IntPtr.Zero, frame = IntPtr.Zero;
            try
            {
                Step = 1;
                // Dispose zeroes this pointer, so Grab after Dispose returns -1.
                if (_duplication == IntPtr.Zero) return -1;   // already disposed
                int hr = _acquire(_duplication, 0, _frameInfo, out resource);
                if (hr == WaitTimeout) return 0;
                if (hr < 0) { Log.Info("fast capture: AcquireNextFrame returned 0x" + hr.ToString("X8")); return -1; }
                Step = 2;
                // DXGI_OUTDUPL_FRAME_INFO: LastPresentTime (int64) at offset 0 is 0 when only the pointer moved
                if (Marshal.ReadInt64(_frameInfo, 0) == 0) { Release(ref resource); _releaseFrame(_duplication); return 0; }
                Step = 3;
                if (Fn<QueryInterfaceFn>(resource, 0)(resource, ref IID_Texture2D, out frame) < 0)
                { Release(ref resource); _releaseFrame(_duplication); return -1; }
                Step = 4;
                // The copy must come before ReleaseFrame, because the desktop image is only valid
                // while the frame is held.
                _copy(_context, _staging, frame);
                Step = 5;
                Release(ref frame); Release(ref resource);
                // Releasing the frame before mapping lets duplication continue while the CPU reads
                // the staging texture.
                _releaseFrame(_duplication);
                Step = 6;
                if (_map(_context, _staging, 0, 1 /*D3D11_MAP_READ*/, 0, out var m) < 0) return -1;
                Step = 7;
                try
                {
                    byte* src = (byte*)m.Data;
                    // The caller's dest must hold at least stride * _h bytes, with stride >= _w *
                    // 4.
                    int row = _w * 4;
                    // Contiguous source and destination go as one bulk
                    // copy instead of one copy per row.
                    if (m.RowPitch == stride) Native.memcpy(dest, src, (UIntPtr)((ulong)stride * (ulong)_h));
                    else for (int y = 0; y < _h; y++)
                        Native.memcpy(dest + (long)y * stride, src + (long)y * m.RowPitch, (UIntPtr)(uint)row);
                    Step = 8;
                }
                finally { _unmap(_context, _staging, 0); }
                Step = 9;
                return 1;
            }
            catch (Exception e) { Log.Error("fast capture failed at step " + Step + ": " + e.GetType().Name); return -1; }
            finally
            {
                // Exceptions are swallowed here so a failing Release cannot replace the return
                // value. On normal paths both pointers are already zero.
                try { Release(ref frame); Release(ref resource); } catch { }
            }
        }

        public void Dispose()
        {
            // The guard keeps _frameInfo from being freed twice.
            if (_disposed) return;
            _disposed = true;
            // Child objects are released before the device that created them.
            Release(ref _staging);
            Release(ref _duplication);
            Release(ref _context);
            Release(ref _device);
            Marshal.FreeHGlobal(_frameInfo);
        }
    }
}
