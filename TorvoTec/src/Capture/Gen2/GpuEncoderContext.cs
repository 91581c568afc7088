/*
 * Sets up a D3D11 device on the adapter that drives a given screen, finds a hardware H.264 encoder
 * transform on that same adapter, and keeps a fixed pool of NV12 textures, each wrapped as a Media
 * Foundation sample. TryCreate builds every piece and hands ownership to the constructor. Callers
 * then take a slot with AcquireSlot, fill its texture from a shader-resource view with
 * ConvertToSlot, and pass it to a sink writer through WriteSampleToWriter; the writer is
 * configured from CreateSinkWriterAttributes. A slot comes back either through
 * ReturnUnsubmittedSlot before hand-off or through the tracked-sample release callback afterwards,
 * and a per-slot flag decides which path owns the return. A user count lets several callers share
 * the context, and only the last Dispose drains the pool and frees the resources.
 */
using ClientTelemetry;
using SharpGen.Runtime;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using Format = Vortice.DXGI.Format;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11Multithread = Vortice.Direct3D11.ID3D11Multithread;
using Screen = System.Windows.Forms.Screen;

namespace TorvoTec.Capture.Gen2;

/// <summary>
/// Shared D3D11 + hardware H.264 encoder state for one screen chain. NV12 targets are
/// bound for unordered access and shader reading, and encoder input samples come from
/// a fixed pool of slots.
/// </summary>
sealed class GpuEncoderContext : IDisposable
{
    /// <summary>
    /// Caps the number of samples in flight; the semaphore's count, the free queue and every
    /// per-slot array are sized by it.
    /// </summary>
    public const int PoolSize = 8;

    /// <summary>
    /// Attribute key under which FindHardwareH264Mft passes the adapter LUID bytes to MFTEnum2, so
    /// enumeration is limited to that adapter.
    /// </summary>
    private static readonly Guid MftEnumAdapterLuid = new("1d39518c-e220-4da8-a07f-ba172552d6b1");
    /// <summary>
    /// These three flags are OR'd into the MFTEnum2 call: hardware transforms, asynchronous ones
    /// included, sorted and filtered.
    /// </summary>
    private const uint MftEnumFlagHardware = 4;
    private const uint MftEnumFlagAsync = 2;
    private const uint MftEnumFlagSortAndFilter = 64;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11Multithread _multithread;
    private readonly IMFDXGIDeviceManager _deviceManager;
    private readonly ID3D11ComputeShader _convertShader;
    private readonly ID3D11ComputeShader _cursorShader;
    private readonly ID3D11SamplerState _linearSampler;
    private readonly ID3D11Texture2D[] _nv12Textures = new ID3D11Texture2D[PoolSize];
    private readonly ID3D11UnorderedAccessView[] _yViews = new ID3D11UnorderedAccessView[PoolSize];
    private readonly ID3D11UnorderedAccessView[] _uvViews = new ID3D11UnorderedAccessView[PoolSize];
    private readonly IMFSample[] _samples = new IMFSample[PoolSize];
    /// <summary>
    /// Lets the release callback map a native sample pointer back to its slot; it is written only
    /// in CreatePool and only read after that.
    /// </summary>
    private readonly Dictionary<nint, int> _slotBySamplePointer = new(PoolSize);
    private readonly ConcurrentQueue<int> _freeSlots = new();
    /// <summary>
    /// Counts free slots and must stay in step with _freeSlots: each Release pairs with an enqueue,
    /// and each successful Wait pairs with a dequeue.
    /// </summary>
    private readonly SemaphoreSlim _poolGate = new(PoolSize, PoolSize);
    /// <summary>
    /// Holds 1 while the caller that acquired a slot may still return it itself; it is cleared at
    /// hand-off to the writer.
    /// </summary>
    private readonly int[] _slotReturnableByCaller = new int[PoolSize];
    /// <summary>
    /// A single callback instance serves as the tracked-sample allocator for every sample in the
    /// pool.
    /// </summary>
    private readonly SampleReleaseCallback _releaseCallback;

    /// <summary>
    /// Starts at 1 for the creator returned by TryCreate; AddUser raises it and each Dispose lowers
    /// it.
    /// </summary>
    private int _userCount = 1;
    private bool _disposed;

    public int Width { get; }
    public int Height { get; }
    public string HardwareMftName { get; }
    public string AdapterName { get; }
    public long AdapterLuid { get; }
    public ID3D11Device Device => _device;
    public ID3D11DeviceContext ImmediateContext => _context;
    public ID3D11ComputeShader CursorBlendShader => _cursorShader;

    private GpuEncoderContext(
        ID3D11Device device,
        ID3D11DeviceContext context,
        ID3D11Multithread multithread,
        IMFDXGIDeviceManager deviceManager,
        ID3D11ComputeShader convertShader,
        ID3D11ComputeShader cursorShader,
        ID3D11SamplerState linearSampler,
        int width,
        int height,
        string hardwareMftName,
        string adapterName,
        long adapterLuid)
    {
        _device = device;
        _context = context;
        _multithread = multithread;
        _deviceManager = deviceManager;
        _convertShader = convertShader;
        _cursorShader = cursorShader;
        _linearSampler = linearSampler;
        Width = width;
        Height = height;
        HardwareMftName = hardwareMftName;
        AdapterName = adapterName;
        AdapterLuid = adapterLuid;
        // The callback exists before the pool is built, so the catch below must dispose it as
        // well.
        _releaseCallback = new SampleReleaseCallback(OnSampleReleased);
        try
        {
            CreatePool(device, width, height);
        }
        catch
        {
            // On a partial failure only the slots that were already created are non-null and get
            // disposed; the device objects passed in are not disposed here, because TryCreate's
            // catch disposes them from its own list.
            for (var i = 0; i < PoolSize; i++)
            {
                _samples[i]?.Dispose();
                _yViews[i]?.Dispose();
                _uvViews[i]?.Dispose();
                _nv12Textures[i]?.Dispose();
            }

            _releaseCallback.Dispose();
            throw;
        }
    }

    private void CreatePool(ID3D11Device device, int width, int height)
    {
        for (var slot = 0; slot < PoolSize; slot++)
        {
            // The texture is bound for unordered access so the compute shader can write it, and as
            // a shader resource.
            _nv12Textures[slot] = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
            });
            // On an NV12 texture an R8 UAV addresses the luma plane and an R8G8 UAV addresses the
            // half-resolution interleaved chroma plane.
            _yViews[slot] = device.CreateUnorderedAccessView(_nv12Textures[slot], new UnorderedAccessViewDescription
            {
                Format = Format.R8_UNorm,
                ViewDimension = UnorderedAccessViewDimension.Texture2D,
            });
            _uvViews[slot] = device.CreateUnorderedAccessView(_nv12Textures[slot], new UnorderedAccessViewDescription
            {
                Format = Format.R8G8_UNorm,
                ViewDimension = UnorderedAccessViewDimension.Texture2D,
            });
            // The sample starts with no surface; the DXGI surface buffer added below is what ties
            // it to this slot's texture.
            MediaFactory.MFCreateVideoSampleFromSurface(null, out var sample).CheckError();
            using (var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(
                       typeof(ID3D11Texture2D).GUID,
                       _nv12Textures[slot],
                       0,
                       false))
            {
                // Marks the whole buffer as valid data so the encoder reads the full surface.
                buffer.CurrentLength = buffer.MaxLength;
                sample.AddBuffer(buffer);
            }

            _samples[slot] = sample;
            // Keyed by native pointer because that is all the release callback receives.
            _slotBySamplePointer[sample.NativePointer] = slot;
            // Each slot starts free, which matches the semaphore's initial count of PoolSize.
            _freeSlots.Enqueue(slot);
        }
    }

    /// <summary>
    /// Builds the chain for a screen: the adapter that drives it, a multithread-protected D3D11
    /// device on it, a hardware H.264 encoder on the same adapter, the DXGI device manager the sink
    /// writer shares, the conversion and cursor shaders and the sample pool. False with the reason
    /// when any step fails; the caller owns one user of the context.
    /// </summary>
    public static bool TryCreate(Screen screen, int width, int height, out GpuEncoderContext gpu, out string reason)
    {
        gpu = null!;
        // Records objects in creation order so the catch can dispose them in reverse.
        var created = new List<IDisposable>();
        // Each failure path below pairs this with a Release; on success the pairing Release
        // happens in Dispose.
        MediaFoundationRuntime.Acquire();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            using var adapter = FindAdapterForScreen(factory, screen);
            if (adapter is null)
            {
                reason = "gpu_no_adapter_for_screen";
                MediaFoundationRuntime.Release();
                return false;
            }
            var description = adapter.Description1;
            // The LUID is packed into a long, and its bytes become the adapter filter for the
            // encoder search.
            var luid = DxgiDisplayResolver.AdapterLuidToInt64(description.Luid.LowPart, description.Luid.HighPart);
            var mft = FindHardwareH264Mft(BitConverter.GetBytes(luid));
            if (mft is null)
            {
                reason = "gpu_no_hardware_h264_mft";
                MediaFoundationRuntime.Release();
                return false;
            }
            var device = CaptureD3DDevice.Create(adapter, Vortice.Direct3D.DriverType.Unknown);
            created.Add(device.Context);
            created.Add(device.Device);
            var multithread = device.Device.QueryInterface<ID3D11Multithread>();
            created.Add(multithread);
            // Protection is needed because the device is shared with the Media Foundation encoder
            // through the device manager as well as with this context's callers.
            multithread.SetMultithreadProtected(true);
            // The reset token returned here is what binds the device to the manager in
            // ResetDevice.
            MediaFactory.MFCreateDXGIDeviceManager(out var resetToken, out var manager).CheckError();
            created.Add(manager);
            manager.ResetDevice(device.Device, resetToken);
            var convert = CompileShader(device.Device, Gen2Shaders.ConvertBgraToNv12, "convert_bgra_nv12");
            created.Add(convert);
            var cursor = CompileShader(device.Device, Gen2Shaders.BlendCursorOntoMailbox, "blend_cursor");
            created.Add(cursor);
            var sampler = device.Device.CreateSamplerState(SamplerDescription.LinearClamp);
            created.Add(sampler);
            // From here the context owns every object in created; if the constructor throws, the
            // catch still disposes them.
            gpu = new GpuEncoderContext(device.Device, device.Context, multithread, manager, convert, cursor, sampler,
                width, height, mft, description.Description, luid);
            reason = "";
            return true;
        }
        catch (Exception ex)
        {
            created.Reverse();
            foreach (var item in created) item.Dispose();
            MediaFoundationRuntime.Release();
            // For example, an InvalidOperationException with HResult -2146233079 gives
            // gpu_context_failed_InvalidOperationException_0x80131509.
            reason = $"gpu_context_failed_{ex.GetType().Name}_0x{ex.HResult:x8}";
            return false;
        }
    }

    /// <summary>
    /// Scores every desktop-attached output of every adapter with DxgiDisplayResolver.Score and
    /// keeps the index of the adapter with the highest score. Only a strictly greater score
    /// replaces the current best, so on a tie the earlier adapter wins. The method returns null
    /// when no output scored above zero.
    /// </summary>
    private static IDXGIAdapter1? FindAdapterForScreen(IDXGIFactory1 factory, Screen screen)
    {
        var topologyLuid = DxgiDisplayResolver.TryGetDisplayConfigAdapterLuid(screen);
        uint bestIndex = 0;
        var best = 0;
        for (uint index = 0; factory.EnumAdapters1(index, out var adapter).Success; index++)
        {
            var description = adapter.Description1;
            var adapterLuid = DxgiDisplayResolver.AdapterLuidToInt64(
                description.Luid.LowPart,
                description.Luid.HighPart);
            for (uint outputIndex = 0;
                 adapter.EnumOutputs(outputIndex, out var output).Success;
                 outputIndex++)
            {
                using (output)
                {
                    var outputDescription = output.Description;
                    if (!outputDescription.AttachedToDesktop)
                    {
                        continue;
                    }

                    var match = DxgiDisplayResolver.Score(screen, outputDescription, adapterLuid, topologyLuid);
                    if (match.Score > best)
                    {
                        bestIndex = index;
                        best = match.Score;
                    }
                }
            }

            adapter.Dispose();
        }

        if (best == 0)
        {
            return null;
        }

        // Each adapter was disposed inside the loop, so the winner is fetched again by its index.
        factory.EnumAdapters1(bestIndex, out var result).CheckError();
        return result;
    }

    /// <summary>
    /// Returns the friendly name of the first enumerated hardware NV12-to-H.264 encoder on the
    /// adapter, or null if there is none; only the name leaves this method, not the activation
    /// object.
    /// </summary>
    private static string? FindHardwareH264Mft(byte[] luidBytes)
    {
        using var attributes = MediaFactory.MFCreateAttributes(1);
        attributes.Set(MftEnumAdapterLuid, luidBytes);
        var input = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.NV12,
        };
        var output = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264,
        };
        MediaFactory.MFTEnum2(
            TransformCategoryGuids.VideoEncoder,
            MftEnumFlagSortAndFilter | MftEnumFlagHardware | MftEnumFlagAsync,
            input,
            output,
            attributes,
            out var activatesPointer,
            out var count);
        // The array pointer is freed even when the count is zero.
        if (count == 0 || activatesPointer == nint.Zero)
        {
            if (activatesPointer != nint.Zero)
            {
                Marshal.FreeCoTaskMem(activatesPointer);
            }

            return null;
        }

        string? first = null;
        for (var index = 0; index < count; index++)
        {
            // The result is an array of IMFActivate pointers laid out at pointer-size stride.
            var pointer = Marshal.ReadIntPtr(activatesPointer, index * nint.Size);
            if (first is null)
            {
                // The first pointer is released through the wrapper's Dispose and the rest by
                // Marshal.Release, so each pointer is released once before the array itself is
                // freed.
                using var activate = new IMFActivate(pointer);
                try
                {
                    first = activate.GetString(TransformAttributeKeys.MftFriendlyNameAttribute);
                }
                catch
                {
                    // Fallback used when reading the friendly-name attribute throws.
                    first = "hardware_h264_mft_unnamed";
                }
            }
            else
            {
                Marshal.Release(pointer);
            }
        }

        Marshal.FreeCoTaskMem(activatesPointer);
        return first;
    }

    private static ID3D11ComputeShader CompileShader(ID3D11Device device, string source, string name)
    {
        // Compiles with entry point main against the cs_5_0 profile.
        var bytes = Compiler.Compile(source, "main", name, "cs_5_0");
        return device.CreateComputeShader(bytes.Span, null);
    }

    /// <summary>
    /// Claims a pool slot (blocks while the pool is exhausted instead of allocating).
    /// Returns -1 after the timeout.
    /// </summary>
    public int AcquireSlot(TimeSpan timeout)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The permit is taken before dequeuing, so a successful Wait should always find an index
        // in the queue; if it does not, the permit is given back before the exception is thrown.
        if (!_poolGate.Wait(timeout))
        {
            return -1;
        }

        if (!_freeSlots.TryDequeue(out var slot))
        {
            _poolGate.Release();
            throw new InvalidOperationException("Gen2 pool gate/queue disagreement.");
        }

        // From this point ReturnUnsubmittedSlot may give the slot back, until WriteSampleToWriter
        // clears the flag.
        Volatile.Write(ref _slotReturnableByCaller[slot], 1);
        return slot;
    }

    /// <summary>
    /// Returns a converted-or-not slot the caller still owns (conversion failed before
    /// WriteSample took the physical reference). No-op after hand-off.
    /// </summary>
    public void ReturnUnsubmittedSlot(int slot)
    {
        // Exchange makes the return happen at most once: a second call, or a call after
        // WriteSampleToWriter cleared the flag, sees 0 and does nothing.
        if (Interlocked.Exchange(ref _slotReturnableByCaller[slot], 0) != 1)
        {
            return; // already submitted to the writer: its callback owns the return now
        }

        _freeSlots.Enqueue(slot);
        _poolGate.Release();
    }

    /// <summary>Converts onto an already-claimed slot (claim it via AcquireSlot first).</summary>
    public void ConvertToSlot(ID3D11ShaderResourceView mailboxView, int slot)
    {
        // Clearing first removes any bindings left by other work on the shared immediate context;
        // clearing after the dispatch unbinds the UAVs before the encoder reads the texture, and
        // Flush submits the work.
        _context.ClearState();
        _context.CSSetShader(_convertShader);
        _context.CSSetShaderResource(0, mailboxView);
        _context.CSSetSampler(0, _linearSampler);
        // uint.MaxValue keeps the UAV's hidden counter unchanged.
        _context.CSSetUnorderedAccessView(0, _yViews[slot], uint.MaxValue);
        _context.CSSetUnorderedAccessView(1, _uvViews[slot], uint.MaxValue);
        // Each dimension is half the frame size rounded up to a multiple of 16; for 1920x1080 that
        // is (960+15)/16 = 60 by (540+15)/16 = 34 groups.
        _context.Dispatch((uint)((Width / 2 + 15) / 16), (uint)((Height / 2 + 15) / 16), 1);
        _context.ClearState();
        _context.Flush();
    }

    public void WriteSampleToWriter(IMFSinkWriter writer, int streamIndex, int slot, long ptsHns, long durationHns)
    {
        // Times are in 100-nanosecond units.
        var sample = _samples[slot];
        sample.SampleTime = ptsHns;
        sample.SampleDuration = durationHns;
        using (var tracked = sample.QueryInterface<IMFTrackedSample>())
        {
            // Once the sample's outstanding references are released, Media Foundation invokes this
            // callback, and the callback returns the slot.
            tracked.SetAllocator(_releaseCallback, null);
        }

        // The writer callback returns the slot after this point; the token stops the
        // caller from double-enqueueing.
        Volatile.Write(ref _slotReturnableByCaller[slot], 0);
        // The flag is already 0, so if WriteSample throws, ReturnUnsubmittedSlot does nothing and
        // the slot can only come back through the callback.
        try
        {
            writer.WriteSample(streamIndex, sample);
        }
        finally
        {
            // Gives up the reference held by this method so the writer's release can complete the
            // tracked-sample cycle.
            sample.Release();
        }
    }

    /// <summary>Sink-writer attributes sharing this context's DXGI manager (caller owns).</summary>
    public IMFAttributes CreateSinkWriterAttributes()
    {
        // Attribute key under which the DXGI device manager is given to the sink writer, so its
        // encoder runs on this context's device.
        var sinkWriterD3DManager = new Guid("ec822da2-e1e9-4b29-a0d8-563c719f5269");
        // 4 is only an initial size hint; three attributes are set.
        var attributes = MediaFactory.MFCreateAttributes(4);
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        attributes.Set(sinkWriterD3DManager, _deviceManager);
        attributes.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
        return attributes;
    }

    private void OnSampleReleased(nint samplePointer)
    {
        // A mapped pointer returns its slot to the queue and one permit to the semaphore.
        if (samplePointer != nint.Zero && _slotBySamplePointer.TryGetValue(samplePointer, out var slot))
        {
            _freeSlots.Enqueue(slot);
            try
            {
                _poolGate.Release();
            }
            catch (SemaphoreFullException)
            {
                IxvetoLog.Capture("gen2 pool release overflow — accounting bug, slot dropped");
            }

            return;
        }

        // Unmapped sample: release the reference the callback handed over.
        IxvetoLog.Capture(
            $"gen2 pool slot lost: sample callback pointer={samplePointer:x} unmapped");
        // The pointer came from QueryInterfaceOrNull, which added a reference, so an unmapped one
        // is released here.
        if (samplePointer != nint.Zero)
        {
            Marshal.Release(samplePointer);
        }
    }

    public void AddUser()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Fails once disposed, so a new user cannot join a context that is being torn down.
        Interlocked.Increment(ref _userCount);
    }

    /// <summary>
    /// Each call drops one user, exactly as Dispose does.
    /// </summary>
    public void ReleaseUser() => Dispose();

    public void Dispose()
    {
        // Only the call that brings the count to zero or below goes on; later extra calls go
        // further below zero and then stop at the _disposed check.
        if (Interlocked.Decrement(ref _userCount) > 0)
        {
            return;
        }

        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Drain the pool first so in-flight sample releases can return their slots.
        var drained = 0;
        // Takes up to PoolSize permits at 500 ms each, so waiting is capped near 4 seconds, which
        // gives in-flight release callbacks time to enqueue their slots.
        for (var i = 0; i < PoolSize; i++)
        {
            if (_poolGate.Wait(TimeSpan.FromMilliseconds(500)))
            {
                drained++;
            }
        }

        // Slots found in the queue are known to be back from both the caller and the writer, and
        // only their samples are disposed.
        var returned = new HashSet<int>();
        while (_freeSlots.TryDequeue(out var slot))
        {
            returned.Add(slot);
        }

        // Samples that were not returned may still be held by the writer, so they are
        // left undisposed.
        if (returned.Count < PoolSize)
        {
            IxvetoLog.Capture(
                $"gen2 chain dispose leaking undrained pool slots drained={drained} " +
                $"free={returned.Count}/{PoolSize}");
        }

        for (var slot = 0; slot < PoolSize; slot++)
        {
            if (returned.Contains(slot))
            {
                _samples[slot]?.Dispose();
            }

            // Views and textures are disposed for every slot, whether or not it was returned.
            _yViews[slot]?.Dispose();
            _uvViews[slot]?.Dispose();
            _nv12Textures[slot]?.Dispose();
        }

        _linearSampler.Dispose();
        _cursorShader.Dispose();
        _convertShader.Dispose();
        _deviceManager.Dispose();
        _multithread.Dispose();
        _context.Dispose();
        _device.Dispose();
        // Pairs with the Acquire in TryCreate.
        MediaFoundationRuntime.Release();
    }

    /// <summary>
    /// Registered as the tracked-sample allocator; Invoke pulls the sample pointer out of the async
    /// result and forwards it to OnSampleReleased.
    /// </summary>
    private sealed class SampleReleaseCallback : CallbackBase, IMFAsyncCallback
    {
        private const int MultithreadedCallbackQueue = 5;

        private readonly Action<nint> released;

        public SampleReleaseCallback(Action<nint> released)
        {
            this.released = released;
        }

        /// <summary>
        /// Runs callbacks on the multithreaded work queue, so releases can arrive on other threads
        /// while callers use the pool; this is why the queue is concurrent and the flags use
        /// Interlocked and Volatile.
        /// </summary>
        public Result GetParameters(out AsyncCallbackFlags flags, out int queue)
        {
            flags = AsyncCallbackFlags.None;
            queue = MultithreadedCallbackQueue;
            return Result.Ok;
        }

        public Result Invoke(IMFAsyncResult asyncResult)
        {
            var pointer = nint.Zero;
            // A null object or a failed query leaves the pointer at zero, which OnSampleReleased
            // only logs.
            if (asyncResult.GetObject() is ComObject item)
            {
                pointer = item.QueryInterfaceOrNull(typeof(IMFSample).GUID);
                item.Dispose();
            }

            released(pointer);
            return Result.Ok;
        }
    }
}
