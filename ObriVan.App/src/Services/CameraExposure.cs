using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// The exposure of the system camera, read and set through the DirectShow
/// <c>IAMCameraControl</c> filter. The property is addressed numerically – 4 is its
/// slot in the property set – so no SDK headers are needed. The setting that was in
/// place before the first change is remembered, so it can be restored.
/// </summary>
internal static class CameraExposure
{
    /// <summary>
    /// The three GUIDs identify the DirectShow system device enumerator, the video input device
    /// category and the base filter interface that a device moniker is bound to.
    /// </summary>
    private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    private static readonly Guid BaseFilter = new("56a86895-0ad4-11ce-b03a-0020af0ba770");
    private const int ExposureProperty = 4;
    /// <summary>
    /// Read treats the auto bit as set whenever it is present among the flags; Set passes exactly
    /// one of these two values.
    /// </summary>
    private const int FlagsAuto = 1, FlagsManual = 2;

    private static readonly string SavedPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObriVan", "camera-exposure.json");

    /// <summary>
    /// One record for one device; a saved entry naming another device is treated as absent, so at
    /// most one camera's original setting is held at a time.
    /// </summary>
    private sealed record Saved(string Device, int Value, bool Automatic);

    /// <summary>
    /// The supported range and the current value, in whatever unit the device reports.
    /// </summary>
    public static CameraExposureState? Read(string deviceName)
        => WithControl<CameraExposureState?>(deviceName, control =>
        {
            // Any non-zero HRESULT means the device does not expose exposure control, and null
            // reaches the caller as "not supported".
            if (control.GetRange(ExposureProperty, out int min, out int max, out _, out _, out _) != 0) return null;
            if (control.Get(ExposureProperty, out int value, out int flags) != 0) return null;
            return new CameraExposureState(value, (flags & FlagsAuto) != 0, min, max);
        });

    /// <summary>
    /// Sets the exposure to the given device value, clamped to the supported range,
    /// switching the camera to manual. The previous setting is remembered once, so it
    /// can be returned to.
    /// </summary>
    public static bool TrySet(string deviceName, int value)
    {
        if (Read(deviceName) is not { } state) return false;

        // The original is noted only on the first change, so repeated calls keep the value from
        // before any change rather than the previous manual one.
        if (LoadSaved(deviceName) is null)
            Save(new Saved(deviceName, state.Value, state.Automatic));

        // For example, a range of -13 to -1 with 5 requested sets -1.
        value = Math.Clamp(value, state.Minimum, state.Maximum);
        return WithControl(deviceName, control => control.Set(ExposureProperty, value, FlagsManual) == 0);
    }

    /// <summary>
    /// Restores the remembered setting and forgets it. A no-op when nothing was changed.
    /// </summary>
    public static void Restore(string deviceName)
    {
        var saved = LoadSaved(deviceName);
        if (saved is null) return;

        // The saved file is deleted only after the device accepted the value, so a failed restore
        // can be retried later.
        if (WithControl(deviceName, control =>
            {
                int flags = saved.Automatic ? FlagsAuto : FlagsManual;
                return control.Set(ExposureProperty, saved.Value, flags) == 0;
            }))
        {
            // A file that cannot be deleted is left in place and the next Restore applies the same
            // value again.
            try { File.Delete(SavedPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            DiagnosticLog.Info("camera", $"Exposure of '{deviceName}' restored to {(saved.Automatic ? "automatic" : saved.Value.ToString())}");
        }
    }

    private static Saved? LoadSaved(string deviceName)
    {
        try
        {
            if (!File.Exists(SavedPath)) return null;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(SavedPath));
            // Friendly names are compared case-insensitively, the same comparison FindFilter uses.
            return saved is not null && string.Equals(saved.Device, deviceName, StringComparison.OrdinalIgnoreCase)
                ? saved : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or malformed state counts as nothing saved, so TrySet will save anew.
            return null;
        }
    }

    private static void Save(Saved saved)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavedPath)!);
            File.WriteAllText(SavedPath, JsonSerializer.Serialize(saved));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save does not stop the change; the camera is still set, but Restore will
            // have nothing to return to.
            DiagnosticLog.Warn("camera", "Could not note the camera's exposure", ex);
        }
    }

    /// <summary>
    /// Finds the capture filter of the named device, hands its
    /// <c>IAMCameraControl</c> interface to <paramref name="use"/> and releases
    /// everything that was created. Returns the default value on any failure.
    /// </summary>
    private static T? WithControl<T>(string deviceName, Func<IAMCameraControl, T?> use)
    {
        object? filter = null;
        try
        {
            filter = FindFilter(deviceName);
            // A filter without IAMCameraControl yields the default, the same result as a missing
            // device.
            return filter is IAMCameraControl control ? use(control) : default;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
        {
            DiagnosticLog.Warn("camera", $"Camera control of '{deviceName}' failed", ex);
            return default;
        }
        finally
        {
            // Released in every case so the device is not kept open between calls.
            if (filter is not null) Marshal.ReleaseComObject(filter);
        }
    }

    /// <summary>
    /// The first video input whose friendly name matches, bound to its filter interface.
    /// </summary>
    private static object? FindFilter(string deviceName)
    {
        var systemEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum)!)!;
        try
        {
            var category = VideoInputDeviceCategory;
            if (systemEnum.CreateClassEnumerator(ref category, out var enumerator, 0) != 0 || enumerator is null) return null;

            var monikers = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            // Next returns S_OK (0) only while it filled the slot; S_FALSE or an error ends the
            // loop.
            while (enumerator.Next(1, monikers, IntPtr.Zero) == 0)
            {
                try
                {
                    var propertyBagGuid = typeof(IPropertyBag).GUID;
                    monikers[0].BindToStorage(null, null, ref propertyBagGuid, out var bag);
                    // Read takes the value by reference, so a boxed slot holds whatever it writes;
                    // a non-string result never matches.
                    var nameBox = new object?[] { "" };
                    var bagInterface = (IPropertyBag)bag!;
                    bagInterface.Read("FriendlyName", ref nameBox[0], IntPtr.Zero);
                    // The bag is released before the name check so skipped devices do not keep it
                    // alive.
                    Marshal.ReleaseComObject(bag!);
                    if (!string.Equals(nameBox[0] as string, deviceName, StringComparison.OrdinalIgnoreCase)) continue;

                    var filterGuid = BaseFilter;
                    monikers[0].BindToObject(null, null, ref filterGuid, out var filter);
                    return filter;
                }
                finally
                {
                    // Each moniker is released, including the matching one; the bound filter is a
                    // separate object that the caller releases.
                    Marshal.ReleaseComObject(monikers[0]);
                }
            }
            return null;
        }
        finally
        {
            Marshal.ReleaseComObject(systemEnum);
        }
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("C6E13370-30AC-11d0-A18C-00A0C9118956")]
    internal interface IAMCameraControl
    {
        [PreserveSig]
        int GetRange(int property, out int minimum, out int maximum, out int step, out int defaultValue, out int flags);

        [PreserveSig]
        int Set(int property, int value, int flags);

        [PreserveSig]
        int Get(int property, out int value, out int flags);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator(ref Guid category, [MarshalAs(UnmanagedType.Interface)] out System.Runtime.InteropServices.ComTypes.IEnumMoniker enumerator, int flags);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string name, ref object value, IntPtr errorLog);

        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string name, ref object value);
    }
}
