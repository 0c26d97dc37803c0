/*
 * Probes every DXGI adapter for a hardware video encoder that can really start, and writes the
 * serialized results to a file or to stdout. Sondar starts Media Foundation, enumerates adapters
 * until EnumAdapters1 fails, probes each one and always shuts Media Foundation down. SondarPlaca
 * skips software adapters. It then creates a D3D11 device on the adapter and drives CapturaNativa
 * helpers through encoder choice, activation, device-manager binding, 1280x720 30 fps types and
 * stream start. Etapa is updated before each step, so a failure records where it stopped.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Vortice.MediaFoundation;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.DXGI;
using DalnoRo.Nucleo;

namespace DalnoRo.Video {
    public static class SondaEncoderNativa {
        /// <summary>
        /// Blank or whitespace destino sends the text to stdout.
        /// </summary>
        public static void RodarEscrever(string destino) {
            string j = SondaEncoder.Serializar(Sondar());
            if (!string.IsNullOrWhiteSpace(destino)) File.WriteAllText(destino, j);
            else Console.Out.Write(j);
        }

        public static SondaResultado Sondar() {
            var res = new SondaResultado { App = Atualizacao.AtualTexto,
                Quando = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) };
            // If startup fails, the result returns with Erro set, no adapters and Completa false.
            try { MediaFactory.MFStartup(false).CheckError(); }
            catch (Exception ef) { res.Erro = "MFStartup: " + ef.Message; return res; }
            try {
                using (var f1 = DXGI.CreateDXGIFactory1<IDXGIFactory1>()) {
                    // Indexes run until the first failing call marks the end of the list; Completa
                    // is set only if every adapter was probed without an exception escaping.
                    for (uint i = 0; ; i++) {
                        IDXGIAdapter1 ad;
                        if (!f1.EnumAdapters1(i, out ad).Success) break;
                        using (ad) res.Placas.Add(SondarPlaca(ad));
                    }
                    res.Completa = true;
                }
            } catch (Exception e) { res.Erro = e.GetType().Name + ": " + e.Message; }
            finally { try { MediaFactory.MFShutdown(); } catch { } }
            return res;
        }

        private static SondaPlaca SondarPlaca(IDXGIAdapter1 ad) {
            var desc = ad.Description1;
            // The LUID becomes two 8-digit hex halves, high part first.
            var p = new SondaPlaca { Nome = (desc.Description ?? "?").Trim(),
                Vendor = EncoderDaPlaca.Ven(desc.VendorId),
                Luid = $"{desc.Luid.HighPart:X8}-{desc.Luid.LowPart:X8}" };
            // Software adapters are reported with an error and Ok left false, skipping device
            // creation.
            if ((desc.Flags & AdapterFlags.Software) != 0) {
                p.Etapa = "adaptador de software"; p.Erro = "nao e placa de video (Microsoft Basic Render)";
                return p;
            }
            var sw = Stopwatch.StartNew();
            ID3D11Device dev = null;
            ID3D11DeviceContext ctx = null;
            IMFTransform t = null;
            IMFActivate act = null;
            IntPtr mgrPtr = IntPtr.Zero;
            try {
                p.Etapa = "device d3d11 na placa";
                var niveis = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
                D3D11.D3D11CreateDevice(ad, DriverType.Unknown,
                    DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                    niveis, out dev, out ctx).CheckError();
                // Multithread protection is switched on before the encoder can use the device.
                using (var mt = dev.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
                p.Etapa = "lista de encoders de hardware";
                // Names and vendors are paired by index; a missing or blank vendor leaves the bare
                // name.
                var e = CapturaNativa.EscolherEncoder(dev, _ => { });
                for (int i = 0; i < e.Nomes.Length; i++) {
                    string v = i < e.Vendors.Length ? e.Vendors[i] : null;
                    p.Encoders.Add(string.IsNullOrWhiteSpace(v) ? e.Nomes[i] : e.Nomes[i] + " (" + v.Trim() + ")");
                }
                p.Escolhido = e.Nome;
                act = e.Act;
                p.Etapa = "ativar " + e.Nome;
                act.ActivateObject<IMFTransform>(typeof(IMFTransform).GUID, out t).CheckError();
                CapturaNativa.DestravarEncoder(t);
                p.Etapa = "device manager";
                mgrPtr = CapturaNativa.LigarDeviceManager(t, dev);
                p.Etapa = "tipos 1280x720 a 30 fps";
                CapturaNativa.DefinirTipos(t, 1280, 720, 30, 2500);
                p.Etapa = "comecar";
                // Reaching both messages is the success criterion; the encoder never processes a
                // frame.
                t.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
                t.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
                p.Ok = true; p.Etapa = "ok";
            } catch (Exception ex) { p.Erro = ex.Message; }
            finally {
                // Cleanup mirrors startup: end-of-stream messages, transform, activation,
                // device-manager pointer, context, then device, each step isolated. Ms includes
                // the cleanup time.
                if (t != null) {
                    try { t.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero); } catch { }
                    try { t.ProcessMessage(TMessageType.NotifyEndStreaming, UIntPtr.Zero); } catch { }
                    try { t.Dispose(); } catch { }
                }
                if (act != null) { try { act.ShutdownObject(); } catch { } try { act.Dispose(); } catch { } }
                if (mgrPtr != IntPtr.Zero) { try { System.Runtime.InteropServices.Marshal.Release(mgrPtr); } catch { } }
                try { ctx?.Dispose(); } catch { }
                try { dev?.Dispose(); } catch { }
                p.Ms = sw.ElapsedMilliseconds;
            }
            return p;
        }
    }
}
