/*
 * Captures one monitor through Windows Graphics Capture on a hardware Direct3D 11 device and
 * streams raw BGRA frames over a named pipe at a steady 60 fps. Iniciar must run first: it builds
 * the device, the capture item, two CPU-readable staging textures and a free-threaded frame pool
 * whose FrameArrived handler copies each new frame into the staging slot not marked ready, then
 * publishes that slot's index. Bombear runs on its own thread. It waits for one client on
 * CaminhoPipe, then on each tick maps the ready slot into a byte buffer and writes it, resending
 * the previous buffer when no new frame came. Both sides share _prontoIdx, the received counter
 * and a lock around the device context; a size change or a closed item sets _tamanhoMudou and
 * raises Invalidada, which ends the pump loop.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using DirectXPixelFormat = Windows.Graphics.DirectX.DirectXPixelFormat;
using GuidAttribute = System.Runtime.InteropServices.GuidAttribute;
namespace DalnoRo.Video {
    public sealed class CapturaTela : IDisposable {
        /// <summary>
        /// Indexed by _prontoIdx; the capture handler always writes the slot that is not currently
        /// ready, so the reader keeps a stable copy.
        /// </summary>
        private readonly Vortice.Direct3D11.ID3D11Texture2D[] _staging = new Vortice.Direct3D11.ID3D11Texture2D[2];
        /// <summary>
        /// Serializes use of the immediate context between CopyResource on pool threads and
        /// Map/Unmap in Bombear.
        /// </summary>
        private readonly object _travaCtx = new object();

        private Vortice.Direct3D11.ID3D11Device _dev;
        private Vortice.Direct3D11.ID3D11DeviceContext _ctx;
        private IDirect3DDevice _devWinRt;
        private GraphicsCaptureItem _item;
        private Direct3D11CaptureFramePool _pool;
        private GraphicsCaptureSession _sessao;

        /// <summary>
        /// Slot holding the newest complete frame; -1 until the first frame has been copied.
        /// </summary>
        private int _prontoIdx = -1;
        private long _quadrosRecebidos;
        private long _quadrosEscritos;
        private long _duplicados;
        /// <summary>
        /// Set from capture callbacks and polled by the Bombear loop; nothing here resets it, so
        /// capture cannot resume on this instance once it is set.
        /// </summary>
        private volatile bool _tamanhoMudou;
        private Action<string> _log;
        private bool _avisouPreta;

        public int Largura { get; private set; }
        public int Altura { get; private set; }
        /// <summary>
        /// Unique per process and start time; Bombear strips the prefix to get the bare name
        /// NamedPipeServerStream expects.
        /// </summary>
        public string CaminhoPipe { get; } = @"\\.\pipe\stream-video-" + Environment.ProcessId + "-" + Environment.TickCount64;

        public long QuadrosRecebidos => Interlocked.Read(ref _quadrosRecebidos);
        public long QuadrosEscritos => Interlocked.Read(ref _quadrosEscritos);
        public long Duplicados => Interlocked.Read(ref _duplicados);

        public event Action Invalidada;
        public event Action TelaPreta;

        /// <summary>
        /// Build 18362 is checked before any WinRT type is touched, and any exception counts as
        /// unavailable.
        /// </summary>
        public static bool Disponivel() {
            try {
                if (Environment.OSVersion.Version.Build < 18362) return false;
                return ApiInformation.IsTypePresent("Windows.Graphics.Capture.GraphicsCaptureSession") &&
                       GraphicsCaptureSession.IsSupported();
            } catch { return false; }
        }

        /// <summary>
        /// hMonitor must be a real monitor handle; a null log becomes a no-op.
        /// </summary>
        public void Iniciar(IntPtr hMonitor, Action<string> log) {
            _log = log ?? delegate { };
            if (hMonitor == IntPtr.Zero) throw new ArgumentException("monitor sem HMONITOR");

            FeatureLevel[] niveis = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
            // BGRA support matches the B8G8R8A8 format used by the pool and the staging textures.
            D3D11.D3D11CreateDevice(null, DriverType.Hardware,
                DeviceCreationFlags.BgraSupport, niveis, out _dev, out _ctx).CheckError();
            using (IDXGIDevice dxgi = _dev.QueryInterface<IDXGIDevice>()) {
                IntPtr win;
                // The frame pool needs a WinRT IDirect3DDevice, so the DXGI device is wrapped; the
                // local raw reference is released once the wrapper exists.
                HrExt.CheckError(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out win));
                _devWinRt = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(win);
                Marshal.Release(win);
            }

            IntPtr ns;
            // The capture item comes from the interop activation factory, looked up by class name
            // through an HSTRING that the finally block deletes.
            HrExt.CheckError(WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem",
                "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out ns));
            try {
                Guid iid = typeof(IGraphicsCaptureItemInterop).GUID;
                IntPtr fabrica;
                HrExt.CheckError(RoGetActivationFactory(ns, ref iid, out fabrica));
                try {
                    var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(fabrica);
                    Guid iidItem = IidGraphicsCaptureItem;
                    // The item is returned as a raw pointer for the requested IID; the local
                    // reference is released after wrapping.
                    IntPtr item = interop.CreateForMonitor(hMonitor, ref iidItem);
                    _item = GraphicsCaptureItem.FromAbi(item);
                    Marshal.Release(item);
                } finally { Marshal.Release(fabrica); }
            } finally { WindowsDeleteString(ns); }

            // The size is fixed here; later frames of a different size are dropped and raise
            // Invalidada instead of being copied.
            Largura = _item.Size.Width;
            Altura = _item.Size.Height;
            if (Largura <= 0 || Altura <= 0) throw new InvalidOperationException("monitor sem tamanho");

            // dois stagings: a copia nova nunca cai em cima do quadro pronto
            for (int i = 0; i < _staging.Length; i++) {
                // Staging usage with CPU read access lets Bombear Map it. The size and format must
                // match the captured surface exactly, because CopyResource requires identical
                // resources.
                _staging[i] = _dev.CreateTexture2D(new Texture2DDescription {
                    Width = (uint)Largura,
                    Height = (uint)Altura,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    CPUAccessFlags = CpuAccessFlags.Read,
                    BindFlags = BindFlags.None
                });
            }

            // Free-threaded, so FrameArrived fires on a worker thread without needing a
            // dispatcher; the pool holds two buffers of the monitor size.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _devWinRt, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2,
                new SizeInt32 { Width = Largura, Height = Altura });
            _pool.FrameArrived += AoChegarQuadro;
            // A closed item is treated like a size change: the pump stops and listeners are told
            // to rebuild.
            _item.Closed += delegate {
                _tamanhoMudou = true;
                var a = Invalidada;
                if (a != null) a();
            };

            _sessao = _pool.CreateCaptureSession(_item);
            // Cursor capture is best effort; failure is ignored.
            try { _sessao.IsCursorCaptureEnabled = true; } catch { }
            try {
                // sem isso sai a borda amarela do sistema em volta do monitor
                if (ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
                    _sessao.IsBorderRequired = false;
            } catch (Exception e) { _log("wgc: borda amarela fica (" + e.Message + ")"); }
            // From here on, AoChegarQuadro can run on pool threads at any time.
            _sessao.StartCapture();
            _log("wgc: capturando o monitor em " + Largura + "x" + Altura + " (Windows Graphics Capture)");
        }

        /// <summary>
        /// Target slot: if _prontoIdx is -1 or 1 it writes 0, and if it is 0 it writes 1. The copy
        /// finishes under the lock before Volatile.Write publishes the index, and the counter is
        /// bumped last. Bombear reads the counter before the index, so a frame landing between its
        /// two reads is not mistaken for one already copied.
        /// </summary>
        private void AoChegarQuadro(Direct3D11CaptureFramePool pool, object a) {
            Direct3D11CaptureFrame q = null;
            try {
                q = pool.TryGetNextFrame();
                if (q == null) return;
                // Only the first mismatched frame logs and raises Invalidada; every mismatched
                // frame is dropped. Any exception loses just this frame, and the finally block
                // always returns the frame to the pool.
                if (q.ContentSize.Width != Largura || q.ContentSize.Height != Altura) {
                    if (!_tamanhoMudou) {
                        _tamanhoMudou = true;
                        _log("wgc: a resolucao do monitor mudou (" + q.ContentSize.Width + "x" +
                             q.ContentSize.Height + ") — reiniciando a captura");
                        var i = Invalidada;
                        if (i != null) i();
                    }
                    return;
                }
                using (ID3D11Texture2D tex = TexturaDe(q.Surface)) {
                    int alvo = _prontoIdx == 0 ? 1 : 0;
                    lock (_travaCtx) _ctx.CopyResource(_staging[alvo], tex);
                    Volatile.Write(ref _prontoIdx, alvo);
                    Interlocked.Increment(ref _quadrosRecebidos);
                }
            } catch (Exception e) { _log("wgc: quadro perdido (" + e.Message + ")"); }
            finally { if (q != null) q.Dispose(); }
        }

        /// <summary>
        /// Gets the native texture behind a WinRT surface through IDirect3DDxgiInterfaceAccess. The
        /// returned wrapper holds the reference from GetInterface and the caller disposes it; the
        /// access pointer is released here.
        /// </summary>
        private static ID3D11Texture2D TexturaDe(IDirect3DSurface surface) {
            Guid iid = typeof(IDirect3DDxgiInterfaceAccess).GUID;
            IntPtr p;
            HrExt.CheckError(Marshal.QueryInterface(((WinRT.IWinRTObject)surface).NativeObject.ThisPtr, in iid, out p));
            try {
                var acesso = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(p);
                Guid iidTex = IidTexture2D;
                IntPtr tex;
                HrExt.CheckError(acesso.GetInterface(ref iidTex, out tex));
                return new ID3D11Texture2D(tex);
            } finally { Marshal.Release(p); }
        }

        /// Le o quadro mais novo e joga no pipe ate cairem as pontas ou o monitor mudar.
        public void Bombear(CancellationToken ct) {
            // The pipe buffer is at least two frames, or 4 MiB if that is larger. For 1920x1080,
            // tamFrame is 8,294,400 and the buffer is 16,588,800.
            string nome = CaminhoPipe.Substring(@"\\.\pipe\".Length);
            int tamFrame = Largura * Altura * 4;
            using (var pipe = new NamedPipeServerStream(nome, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.None, 0, Math.Max(tamFrame * 2, 1 << 22))) {
                try {
                    // Cancellation disposes the pipe to break the wait; the client gets 15 s to
                    // connect, otherwise the method logs and returns.
                    using (ct.Register(delegate {
                        try { pipe.Dispose(); } catch { }
                    })) {
                        if (!pipe.WaitForConnectionAsync(ct).Wait(15000, ct)) {
                            _log("wgc: o ffmpeg nao abriu o pipe de video");
                            return;
                        }
                    }
                } catch (OperationCanceledException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (Exception e) { _log("wgc: pipe nao abriu (" + e.Message + ")"); return; }

                // Reused on every tick, so a tick with no new frame resends the last content.
                byte[] frame = new byte[tamFrame];
                // A 1 ms timer resolution makes the short Sleep below accurate; timeEndPeriod in
                // the finally undoes it.
                timeBeginPeriod(1);
                try {
                    var sw = Stopwatch.StartNew();
                    // Frame n is due n*ticksPorQuadro after start, an absolute schedule, so late
                    // ticks do not accumulate drift.
                    double ticksPorQuadro = Stopwatch.Frequency / 60.0;
                    long n = 0;
                    int ultimoIdx = -1;
                    long ultimoRecebido = -1;
                    int pretos = 0;
                    while (!ct.IsCancellationRequested && !_tamanhoMudou) {
                        // Checked when n is 119, 239 and so on (about every 2 s), and only after a
                        // real frame has been copied. Five black checks in a row (about 10 s)
                        // raise TelaPreta once; a non-black check resets the run.
                        if (n % 120 == 119 && ultimoIdx >= 0 && !_avisouPreta) {
                            if (QuadroPreto(frame)) {
                                pretos++;
                                if (pretos >= 5) {
                                    _avisouPreta = true;
                                    _log("wgc: 10 s de quadros todos pretos com o compositor entregando — captura quebrada nesta maquina");
                                    try { if (TelaPreta != null) TelaPreta(); } catch { }
                                }
                            } else {
                                pretos = 0;
                            }
                        }
                        long devido = (long)(n * ticksPorQuadro);
                        long agora = sw.ElapsedTicks;
                        if (agora < devido) {
                            // Sleeps coarsely and then spins the rest. For example, 5 ms remaining
                            // gives Sleep(4) and then a spin to the deadline; 2 ms or less is spun
                            // entirely.
                            long ms = (devido - agora) * 1000 / Stopwatch.Frequency;
                            if (ms > 2) Thread.Sleep((int)ms - 1);
                            while (sw.ElapsedTicks < devido) Thread.SpinWait(50);
                        }
                        n++;

                        // o contador antes do indice: quadro que chega entre os dois nao passa por ja copiado
                        long recebido = Interlocked.Read(ref _quadrosRecebidos);
                        int idx = Volatile.Read(ref _prontoIdx);
                        // Before any frame exists the buffer is zeroed, so the client receives
                        // black frames at full rate.
                        if (idx < 0) {
                            if (ultimoIdx < 0) Array.Clear(frame, 0, frame.Length);
                        } else {
                            // An unchanged counter means no new frame since the last copy, so the
                            // old buffer is resent and counted as a duplicate.
                            if (recebido == ultimoRecebido) {
                                Interlocked.Increment(ref _duplicados);
                            } else {
                                ultimoRecebido = recebido;
                                lock (_travaCtx) {
                                    // Taken under the same lock as CopyResource; Unmap runs in the
                                    // finally even if the row copy throws.
                                    MappedSubresource m = _ctx.Map(_staging[idx], 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                                    try {
                                        CopiarLinhas(m.DataPointer, (int)m.RowPitch, frame, Largura * 4, Altura);
                                    } finally { _ctx.Unmap(_staging[idx], 0); }
                                }
                                ultimoIdx = idx;
                            }
                        }
                        // A blocking write; a broken or disposed pipe (client gone or
                        // cancellation) ends the loop.
                        try { pipe.Write(frame, 0, frame.Length); }
                        catch (System.IO.IOException) { break; }
                        catch (ObjectDisposedException) { break; }
                        Interlocked.Increment(ref _quadrosEscritos);
                    }
                    try { pipe.Flush(); } catch { }
                } finally { timeEndPeriod(1); }
            }
        }

        /// <summary>
        /// Samples about 4096 pixels at a stride that is a multiple of 4. A frame is black only if
        /// B, G and R are all 8 or less at every sample; alpha is ignored. For 1920x1080,
        /// 8,294,400/4/4096 = 506, giving a stride of 2024 bytes. Null or fewer than 4 bytes
        /// returns false.
        /// </summary>
        public static bool QuadroPreto(byte[] bgra) {
            if (bgra == null || bgra.Length < 4) return false;
            int passo = Math.Max(4, (bgra.Length / 4 / 4096) * 4);
            for (int i = 0; i + 2 < bgra.Length; i += passo) {
                if (bgra[i] > 8 || bgra[i + 1] > 8 || bgra[i + 2] > 8) return false;
            }
            return true;
        }

        /// <summary>
        /// Mapped rows may be padded, so pitch can exceed largBytes. Equal pitches allow one bulk
        /// copy; otherwise each row is copied alone. destino must hold largBytes*altura bytes.
        /// </summary>
        private static unsafe void CopiarLinhas(IntPtr origem, int pitch, byte[] destino,
                int largBytes, int altura) {
            fixed (byte* d = destino) {
                byte* s = (byte*)origem;
                if (pitch == largBytes) {
                    System.Buffer.MemoryCopy(s, d, (long)destino.Length, (long)largBytes * altura);
                    return;
                }
                for (int y = 0; y < altura; y++) {
                    System.Buffer.MemoryCopy(s + (long)y * pitch, d + (long)y * largBytes, largBytes, largBytes);
                }
            }
        }

        /// <summary>
        /// The session goes first, then the handler is unhooked and the pool disposed, then the
        /// textures and devices. Every step checks for null and swallows errors, so it also runs
        /// after a partial Iniciar.
        /// </summary>
        public void Dispose() {
            try { if (_sessao != null) _sessao.Dispose(); } catch { }
            try {
                if (_pool != null) {
                    _pool.FrameArrived -= AoChegarQuadro;
                    _pool.Dispose();
                }
            } catch { }
            _sessao = null;
            _pool = null;
            _item = null;
            for (int i = 0; i < _staging.Length; i++) {
                try { if (_staging[i] != null) _staging[i].Dispose(); } catch { }
            }
            try { if (_devWinRt != null) _devWinRt.Dispose(); } catch { }
            try { if (_ctx != null) _ctx.Dispose(); } catch { }
            try { if (_dev != null) _dev.Dispose(); } catch { }
        }

        /// <summary>
        /// Native entry points for HSTRING handling, activation factories, the D3D-to-WinRT device
        /// bridge and timer resolution.
        /// </summary>
        [DllImport("combase.dll", CharSet = CharSet.Unicode)]
        private static extern int WindowsCreateString(string s, int len, out IntPtr hstring);
        [DllImport("combase.dll")]
        private static extern int WindowsDeleteString(IntPtr hstring);
        [DllImport("combase.dll")]
        private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
        [DllImport("d3d11.dll")]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint ms);

        /// <summary>
        /// Methods are bound by vtable order, so CreateForWindow must be declared even though only
        /// CreateForMonitor is called.
        /// </summary>
        [ComImport]
        [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop {
            IntPtr CreateForWindow(IntPtr window, ref Guid iid);
            IntPtr CreateForMonitor(IntPtr monitor, ref Guid iid);
        }

        [ComImport]
        [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDirect3DDxgiInterfaceAccess {
            /// <summary>
            /// PreserveSig returns the HRESULT so the caller can pass it to CheckError.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetInterface(ref Guid iid, out IntPtr p);
        }

        /// <summary>
        /// IIDs requested from CreateForMonitor and GetInterface respectively.
        /// </summary>
        private static readonly Guid IidGraphicsCaptureItem = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        private static readonly Guid IidTexture2D = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    }

    /// <summary>
    /// Negative HRESULTs throw the matching exception; zero and positive success codes pass
    /// through.
    /// </summary>
    internal static class HrExt {
        public static void CheckError(this int hr) {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }
    }
}
