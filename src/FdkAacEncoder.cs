/*
 * Wraps the native fdk-aac encoder through P/Invoke to turn interleaved 16-bit PCM into an ADTS
 * stream of HE-AAC or HE-AACv2. The constructor opens a handle and sets the profile, rate,
 * channels, bitrate, transport and afterburner. It then runs the init call with null buffers and
 * reads the frame info to size one unmanaged input block and one output block. Every unmanaged
 * block, including the small blocks that hold the ints and pointers the buffer descriptors point
 * to, is recorded in one list so Dispose frees them together. Encode reuses both descriptors on
 * each call and rewrites only the input byte count.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace EvvaDor;

/// <summary>HE-AAC / HE-AACv2 con libfdk-aac-2.dll, cuando ffmpeg no trae libfdk_aac.</summary>
public sealed class FdkAacEncoder : IDisposable
{
    /// <summary>
    /// IsAvailable and every DllImport use this one name, so the availability check probes the same
    /// library the calls bind to.
    /// </summary>
    private const string Dll = "libfdk-aac-2.dll";

    // Parámetros de aacenc_lib.h
    private const int AacencAot = 0x0100, AacencBitrate = 0x0101, AacencSamplerate = 0x0103,
                      AacencChannelmode = 0x0106, AacencChannelorder = 0x0107, AacencAfterburner = 0x0200,
                      AacencTransmux = 0x0300;
    private const uint AotHeAac = 5, AotHeAacV2 = 29, TransmuxAdts = 2;
    /// <summary>
    /// Buffer identifiers carried by the descriptors so the library can tell the PCM input buffer
    /// from the bitstream output buffer.
    /// </summary>
    private const int InAudioData = 0, OutBitstreamData = 3;

    /// <summary>
    /// Mirrors the library's buffer descriptor: each pointer field refers to an array with numBufs
    /// entries, and here every such array has one element in its own allocated block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BufDesc
    {
        public int numBufs;
        public IntPtr bufs;
        public IntPtr bufferIdentifiers;
        public IntPtr bufSizes;
        public IntPtr bufElSizes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InArgs { public int numInSamples; public int numAncBytes; }

    /// <summary>Layout of fdk-aac 2.x; older versions write fewer fields, which still fit.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OutArgs { public int numOutBytes; public int numInSamples; public int numAncBytes; public int bitResState; }

    /// <summary>
    /// The ByValArray keeps the 64-byte confBuf inline so the struct has the native size; the
    /// constructor reads only frameLength and maxOutBufBytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InfoStruct
    {
        public uint maxOutBufBytes, maxAncBytes, inBufFillLevel, inputChannels, frameLength, nDelay, nDelayCore;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] confBuf;
        public uint confSize;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aacEncOpen(out IntPtr handle, uint encModules, uint maxChannels);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aacEncClose(ref IntPtr handle);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aacEncoder_SetParam(IntPtr handle, int param, uint value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aacEncInfo(IntPtr handle, out InfoStruct info);
    /// <summary>
    /// Binds the same native entry point a second time with IntPtr parameters, so null can be
    /// passed for every buffer, which fdk-aac treats as the initialization call after the
    /// parameters are set.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "aacEncEncode")]
    private static extern int aacEncInit(IntPtr handle, IntPtr inBuf, IntPtr outBuf, IntPtr inArgs, IntPtr outArgs);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aacEncEncode(IntPtr handle, ref BufDesc inBuf, ref BufDesc outBuf, ref InArgs inArgs, out OutArgs outArgs);

    /// <summary>Si libfdk-aac-2.dll se puede cargar (junto al programa o donde Windows busca las DLL).</summary>
    public static bool IsAvailable()
    {
        // Passing the assembly lets the search include the program's own folder; the handle is
        // freed at once because the DllImport calls load the library themselves.
        if (!NativeLibrary.TryLoad(Dll, typeof(FdkAacEncoder).Assembly, null, out var h)) return false;
        NativeLibrary.Free(h);
        return true;
    }

    private IntPtr _h;
    /// <summary>
    /// Every block from Reservar, Entero and Puntero lands here, so Dispose frees them all.
    /// </summary>
    private readonly List<IntPtr> _memoria = new();
    private readonly IntPtr _entrada, _salida, _tamEntrada;
    /// <summary>
    /// Counted in samples across all channels, not bytes: one frame per channel times the channel
    /// count.
    /// </summary>
    private readonly int _capEntrada;
    private readonly byte[] _bytes;
    private BufDesc _descEntrada, _descSalida;

    /// <summary>Abre el codificador: PCM de 16 bits intercalado (1 o 2 canales) → ADTS.</summary>
    public FdkAacEncoder(int sampleRate, int channels, int bitrate, bool v2)
    {
        Revisar(aacEncOpen(out _h, 0, (uint)channels), "abrir");
        try
        {
            Revisar(aacEncoder_SetParam(_h, AacencAot, v2 ? AotHeAacV2 : AotHeAac), "perfil");
            Revisar(aacEncoder_SetParam(_h, AacencSamplerate, (uint)sampleRate), "frecuencia");
            Revisar(aacEncoder_SetParam(_h, AacencChannelmode, (uint)channels), "canales");
            Revisar(aacEncoder_SetParam(_h, AacencChannelorder, 1), "orden de canales");
            Revisar(aacEncoder_SetParam(_h, AacencBitrate, (uint)bitrate), "bitrate");
            Revisar(aacEncoder_SetParam(_h, AacencTransmux, TransmuxAdts), "ADTS");
            Revisar(aacEncoder_SetParam(_h, AacencAfterburner, 1), "afterburner");
            // Must come after every SetParam and before aacEncInfo, since frame length and maximum
            // output size are only reported once the encoder is initialized.
            Revisar(aacEncInit(_h, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero), "iniciar");
            Revisar(aacEncInfo(_h, out var info), "info");

            // For example, stereo with a reported frameLength of 2048 gives 4096 samples and an
            // 8192-byte input block; the 1024 floor applies when the library reports less.
            _capEntrada = (int)Math.Max(1024, info.frameLength) * channels;
            // The managed copy buffer has the same size as the native output block, so any
            // numOutBytes the library reports fits in it.
            int capSalida = (int)Math.Max(8192, info.maxOutBufBytes);
            _bytes = new byte[capSalida];
            _entrada = Reservar(_capEntrada * 2);
            _salida = Reservar(capSalida);
            // The input size has its own block because Encode rewrites it before each call with
            // the bytes actually copied.
            _tamEntrada = Entero(_capEntrada * 2);
            _descEntrada = new BufDesc
            {
                numBufs = 1, bufs = Puntero(_entrada), bufferIdentifiers = Entero(InAudioData),
                bufSizes = _tamEntrada, bufElSizes = Entero(2)
            };
            _descSalida = new BufDesc
            {
                numBufs = 1, bufs = Puntero(_salida), bufferIdentifiers = Entero(OutBitstreamData),
                bufSizes = Entero(capSalida), bufElSizes = Entero(1)
            };
        }
        catch
        {
            // Frees whatever was allocated so far and closes the handle, then rethrows the
            // original error.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Encodes <paramref name="count"/> interleaved samples and writes the ADTS frames that come out
    /// to <paramref name="destino"/>. The library keeps what doesn't fill a frame and reports how much
    /// it took, so the loop hands it the rest until it takes nothing more.
    /// </summary>
    public void Encode(short[] pcm, int count, Stream destino)
    {
        int hecho = 0;
        while (hecho < count)
        {
            // For example, 10000 samples with a capacity of 4096 go in as 4096, 4096 and 1808 if
            // the library takes everything each time.
            int n = Math.Min(count - hecho, _capEntrada);
            // Marshal.Copy counts short elements, so n is in samples while the size written next
            // is in bytes.
            Marshal.Copy(pcm, hecho, _entrada, n);
            Marshal.WriteInt32(_tamEntrada, n * 2);
            var args = new InArgs { numInSamples = n };
            // The library may take fewer than n samples; the rest is copied again from hecho on
            // the next pass.
            Revisar(aacEncEncode(_h, ref _descEntrada, ref _descSalida, ref args, out var res), "codificar");
            if (res.numOutBytes > 0)
            {
                Marshal.Copy(_salida, _bytes, 0, res.numOutBytes);
                destino.Write(_bytes, 0, res.numOutBytes);
            }
            // Stops when the library takes nothing and emits nothing, so the loop cannot spin;
            // samples not taken are not offered again in this call.
            if (res.numInSamples <= 0 && res.numOutBytes <= 0) break;
            hecho += res.numInSamples;
        }
    }

    public void Dispose()
    {
        if (_h != IntPtr.Zero) aacEncClose(ref _h);
        foreach (var p in _memoria) Marshal.FreeHGlobal(p);
        _memoria.Clear();
    }

    private IntPtr Reservar(int bytes)
    {
        var p = Marshal.AllocHGlobal(bytes);
        _memoria.Add(p);
        return p;
    }

    /// <summary>
    /// Boxes an int in a tracked 4-byte block for the descriptor fields that expect a pointer to an
    /// int array.
    /// </summary>
    private IntPtr Entero(int valor)
    {
        var p = Reservar(4);
        Marshal.WriteInt32(p, valor);
        return p;
    }

    private IntPtr Puntero(IntPtr valor)
    {
        var p = Reservar(IntPtr.Size);
        Marshal.WriteIntPtr(p, valor);
        return p;
    }

    private static void Revisar(int error, string paso)
    {
        // Any non-zero return code is treated as failure; the message names the step and shows the
        // code in hex.
        if (error != 0) throw new InvalidOperationException($"libfdk-aac falló en \"{paso}\" (error 0x{error:X2}).");
    }
}
