using System;
using System.Runtime.InteropServices;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed partial class ManagedWindowsCameraSource
    {
        [ComImport, Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IMFMediaType : IMFAttributes
        {
            [PreserveSig] int GetMajorType(out Guid major);
            [PreserveSig] int IsCompressedFormat(out bool compressed);
            [PreserveSig] int IsEqual(IMFMediaType other, out int flags);
            [PreserveSig] int GetRepresentation(Guid representation, out IntPtr value);
            [PreserveSig] int FreeRepresentation(Guid representation, IntPtr value);
        }
    }
}
