// SUBSTITUTO PEQUENO do Vortice.MediaFoundation, que não é servido aqui: só o que a sonda
// (SondaEncoderNativa) e as assinaturas da CapturaNativa chamam. MFStartup/MFShutdown chamam o
// mfplat.dll de verdade; IMFActivate e IMFTransform chamam as posições da vtable COM de verdade.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    private const int Versao = 0x0002_0070;   // MF_VERSION = MF_SDK_VERSION << 16 | MF_API_VERSION

    /// <summary>lite = MFSTARTUP_LITE (sem sockets); senão MFSTARTUP_FULL.</summary>
    public static Result MFStartup(bool lite) => new(MFStartupNativo(Versao, lite ? 1 : 0));
    public static Result MFShutdown() => new(MFShutdownNativo());

    [DllImport("mfplat.dll", EntryPoint = "MFStartup")] private static extern int MFStartupNativo(int versao, int flags);
    [DllImport("mfplat.dll", EntryPoint = "MFShutdown")] private static extern int MFShutdownNativo();
}

/// <summary>MFT_MESSAGE_TYPE (só as mensagens usadas).</summary>
public enum TMessageType
{
    NotifyBeginStreaming = 0x10000000,
    NotifyEndStreaming = 0x10000001,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public sealed unsafe class IMFActivate : ComObject
{
    public IMFActivate(IntPtr p) : base(p) { }

    private void* Slot(int i) => (*(void***)NativePointer)[i];

    /// <summary>IMFActivate::ActivateObject (vtable 33, depois do IUnknown e dos 30 do IMFAttributes).</summary>
    public Result ActivateObject<T>(Guid riid, out T obj) where T : ComObject
    {
        IntPtr p = IntPtr.Zero;
        var r = new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)Slot(33))(NativePointer, &riid, &p));
        obj = r.Success ? MarshallingHelpers.FromPointer<T>(p)! : null!;
        return r;
    }

    /// <summary>IMFActivate::ShutdownObject (vtable 34).</summary>
    public Result ShutdownObject() => new(((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(34))(NativePointer));
}

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public sealed unsafe class IMFTransform : ComObject
{
    public IMFTransform(IntPtr p) : base(p) { }

    /// <summary>IMFTransform::ProcessMessage (vtable 23); falha vira exceção.</summary>
    public void ProcessMessage(TMessageType mensagem, UIntPtr parametro) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, int, UIntPtr, int>)(*(void***)NativePointer)[23])(NativePointer, (int)mensagem, parametro)).CheckError();
}
