/*
 * Interop types for a COM collection of media samples. The header struct uses default sequential
 * layout: a status code, a stream index, flags and a 64-bit timestamp. The IUnknown interface
 * counts the samples, fetches one sample's header pointer and size or its object, and copies bytes
 * into a caller buffer. Because the methods use PreserveSig, their Int32 results come back as raw
 * codes rather than exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using AvsPlayer;
using Interop.Core;

namespace xfw.multimedia.foundation.core
{
    // ReSharper disable InconsistentNaming
    internal struct tMFSampleHeader
    {
        public Int32 hrStatus;
        public UInt32 dwStreamIndex;
        public UInt32 dwStreamFlags;
        public Int64 llTimestamp;
    }
    // ReSharper restore InconsistentNaming

    [SuppressUnmanagedCodeSecurity]
    [ComImport]
    [ComVisible(false)]
    [Guid("8c3fba75-cab3-4f8e-8237-f517a95ed2cd")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSamples
    {
        [PreserveSig] UInt32 SampleCount();
        [PreserveSig] Int32 GetHeader(UInt32 cSample, out UInt32 cbHeader, out IntPtr pHeader);
        [PreserveSig] Int32 GetSample(UInt32 cSample, out BaseInterface sample);
        [PreserveSig] unsafe Int32 Copy(UInt32 cSample, ref UInt32 cbBuffer, Byte* pBuffer);
    }
}
