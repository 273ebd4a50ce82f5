using System.Runtime.InteropServices;

namespace ObriVan.App.Gpu;

/// <summary>
/// The encoder's ICodecAPI (strmif.h), through which HardwareTransform sets the CODECAPI_*
/// values. The methods before SetValue are declared only to keep the interface's slot order.
/// </summary>
[ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecApi
{
    void IsSupported(ref Guid api);
    void IsModifiable(ref Guid api);
    void GetParameterRange(ref Guid api, nint valueMin, nint valueMax, nint steppingDelta);
    void GetParameterValues(ref Guid api, nint values, nint valuesCount);
    void GetDefaultValue(ref Guid api, nint value);
    void GetValue(ref Guid api, nint value);
    void SetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] ref object value);
}
