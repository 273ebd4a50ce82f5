/*
 * Plain mutable bag of picture adjustments: crop, rotation, gain, brightness and sharpness, a
 * label region with its own gain and brightness, and overlay visibility flags.
 */
using System.Windows;
using System.Windows.Interop;
using System.Collections.Concurrent;
using Vortice;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ObriVan.App.Gpu;

internal sealed class GpuPictureSettings
{
    public RawRect Crop;
    public bool Rotated;
    /// <summary>
    /// Both gains default to 1 while the other numbers start at zero.
    /// </summary>
    public float Gain = 1;
    public float Brightness;
    public float Sharpness;
    public bool LabelVisible;
    public RawRect LabelRect;
    public float LabelGain = 1;
    public float LabelBrightness;
    public bool RemarkVisible;
    public bool StampVisible;

    /// <summary>
    /// MemberwiseClone copies every field, so a snapshot can be handed off while this instance
    /// keeps changing.
    /// </summary>
    public GpuPictureSettings Clone() => (GpuPictureSettings)MemberwiseClone();
}
