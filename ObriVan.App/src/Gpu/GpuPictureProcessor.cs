/*
 * Turns camera frames into NV12 output frames on the graphics card. A frame arrives either as a
 * slice of an existing texture or as a decoded JPEG, which UploadPlanes first assembles into an
 * NV12 camera texture. Process crops and scales the slice with the video processor into the shared
 * _scaled texture. It then runs two full-viewport passes over the shader below, luma then chroma,
 * into the next texture of a ring of outputs. The label, remark and stamp pictures are uploaded
 * separately and persist until replaced. Each pass binds its own shaders, views and targets on the
 * immediate context and unbinds its targets afterwards.
 */
using System.Runtime.InteropServices;
using ObriVan.Core.Services;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.D3DCompiler;
using Vortice.Mathematics;

namespace ObriVan.App.Gpu;

/// <summary>
/// The camera picture's processing on the graphics card. The video processor
/// scales the picture and converts its colour; two drawing passes then apply
/// gain, brightness, sharpening and the rotation, and draw the label, the
/// remark and the stamp over it, one pass writing the NV12 luma plane and one
/// the chroma plane at half size (4:2:0).
/// </summary>
internal sealed class GpuPictureProcessor : IDisposable
{
    /// <summary>
    /// VS needs no vertex buffer: vertex ids 0, 1 and 2 give clip positions (-1,1), (3,1) and
    /// (-1,-3), one triangle covering the whole viewport. Source flips both axes when Rotate is
    /// set, a 180° turn: on 1280×720, pixel (0,0) reads (1279,719). PSY adds the overlays with
    /// neutral chroma and keeps only .x. PSUV doubles its position so that overlay tests happen in
    /// luma pixels. ConvertUV samples U and V with coordinates relative to half of PlaneY's size,
    /// so the linear sampler averages neighbouring chroma texels.
    /// </summary>
    private const string Shader = @"
Texture2D<float> SrcY : register(t0);
Texture2D<float2> SrcUV : register(t1);
Texture2D<float4> Label : register(t2);
Texture2D<float4> Remark : register(t3);
Texture2D<float4> Stamp : register(t7);
SamplerState Linear : register(s0);
cbuffer P : register(b0)
{
    float Gain; float Offset; float Neighbour; uint Rotate;
    uint Width; uint Height; uint LabelVisible; uint RemarkVisible;
    int4 LabelRect; int4 RemarkRect;
    float LabelGain; float LabelOffset; float2 Pad;
    int4 StampRect; uint StampVisible; uint3 Pad2;
};
float4 VS(uint id : SV_VertexID) : SV_Position
{
    float2 uv = float2((id << 1) & 2, id & 2);
    return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
}
int2 Source(int2 p, int2 size) { return Rotate != 0 ? size - 1 - p : p; }
// BT.601 limited range, as the camera picture after the video processor.
float3 ToYuv(float3 rgb)
{
    return float3(16.0 / 255 + dot(rgb, float3(65.481, 128.553, 24.966)) / 255,
                  128.0 / 255 + dot(rgb, float3(-37.797, -74.203, 112.0)) / 255,
                  128.0 / 255 + dot(rgb, float3(112.0, -93.786, -18.214)) / 255);
}
// The label picture and the remark at this video pixel (centre of a pixel, in luma pixels), over 'yuv'.
float3 Overlays(float3 yuv, float2 at)
{
    if (LabelVisible != 0)
    {
        float2 q = at - LabelRect.xy;
        if (q.x >= 0 && q.y >= 0 && q.x < LabelRect.z && q.y < LabelRect.w)
        {
            bool frame = q.x < 2 || q.y < 2 || q.x >= LabelRect.z - 2 || q.y >= LabelRect.w - 2;
            float3 label = ToYuv(frame ? float3(1, 1, 1) : Label.SampleLevel(Linear, q / LabelRect.zw, 0).rgb);
            if (!frame) label = float3(label.x * LabelGain + LabelOffset, (label.yz - 128.0 / 255) * LabelGain + 128.0 / 255);
            yuv = saturate(label);
        }
    }
    if (RemarkVisible != 0)
    {
        float2 q = at - RemarkRect.xy;
        if (q.x >= 0 && q.y >= 0 && q.x < RemarkRect.z && q.y < RemarkRect.w)
        {
            float4 remark = Remark.SampleLevel(Linear, q / RemarkRect.zw, 0);
            yuv = lerp(yuv, ToYuv(remark.rgb), remark.a);
        }
    }
    if (StampVisible != 0)
    {
        float2 q = at - StampRect.xy;
        if (q.x >= 0 && q.y >= 0 && q.x < StampRect.z && q.y < StampRect.w)
        {
            float4 stamp = Stamp.SampleLevel(Linear, q / StampRect.zw, 0);
            yuv = lerp(yuv, ToYuv(stamp.rgb), stamp.a);
        }
    }
    return yuv;
}
float PSY(float4 position : SV_Position) : SV_Target
{
    int2 size = int2(Width, Height);
    int2 p = Source(int2(position.xy), size);
    float c = SrcY.Load(int3(p, 0));
    if (Neighbour > 0)
    {
        float n = SrcY.Load(int3(clamp(p + int2(-1, 0), 0, size - 1), 0)) + SrcY.Load(int3(clamp(p + int2(1, 0), 0, size - 1), 0))
                + SrcY.Load(int3(clamp(p + int2(0, -1), 0, size - 1), 0)) + SrcY.Load(int3(clamp(p + int2(0, 1), 0, size - 1), 0));
        c = c * (1 + 4 * Neighbour) - Neighbour * n;
    }
    float y = saturate(c * Gain + Offset);
    return Overlays(float3(y, 0.5, 0.5), position.xy).x;
}
float2 PSUV(float4 position : SV_Position) : SV_Target
{
    int2 size = int2(Width / 2, Height / 2);
    float2 c = SrcUV.Load(int3(Source(int2(position.xy), size), 0));
    float2 uv = saturate((c - 128.0 / 255) * Gain + 128.0 / 255);
    return Overlays(float3(0.5, uv), position.xy * 2).yz;
}
// A JPEG decoded to its own planes, put together as the NV12 camera picture (chroma averaged to 4:2:0).
Texture2D<float> PlaneY : register(t4);
Texture2D<float> PlaneU : register(t5);
Texture2D<float> PlaneV : register(t6);
float ConvertY(float4 position : SV_Position) : SV_Target { return PlaneY.Load(int3(int2(position.xy), 0)); }
float2 ConvertUV(float4 position : SV_Position) : SV_Target
{
    uint width, height;
    PlaneY.GetDimensions(width, height);
    float2 at = position.xy / float2(width / 2, height / 2);
    return float2(PlaneU.SampleLevel(Linear, at, 0), PlaneV.SampleLevel(Linear, at, 0));
}";

    // The drawing passes' constant buffer, laid out as the shader's 'P'.
    private struct Constants
    {
        /// <summary>
        /// Scales luma, and chroma's distance from 128/255: with gain 1.2, chroma 0.6 becomes (0.6
        /// - 0.502) × 1.2 + 0.502 ≈ 0.62. Offset is added to luma only.
        /// </summary>
        public float Gain;
        public float Offset;
        public float Neighbour;     // Sharpness / 16, in steps of a sixteenth.
        /// <summary>
        /// Nonzero turns the picture by 180° in both passes.
        /// </summary>
        public uint Rotate;
        /// <summary>
        /// The output size in luma pixels; PSUV halves it to index the chroma plane.
        /// </summary>
        public uint Width;
        public uint Height;
        public uint LabelVisible;
        public uint RemarkVisible;
        /// <summary>
        /// The label rectangle, in luma pixels. The label texture is stretched to fill it, since it
        /// is sampled at the offset divided by the rectangle's size. The label replaces the picture
        /// rather than blending, and a 2-pixel white frame is drawn around it.
        /// </summary>
        public int LabelX;
        public int LabelY;
        public int LabelWidth;
        public int LabelHeight;
        public int RemarkX;         // The remark, in luma pixels.
        public int RemarkY;
        /// <summary>
        /// Process sets the remark's size to its texture's size, so the remark is drawn at 1:1 and
        /// blended by its alpha.
        /// </summary>
        public int RemarkWidth;
        public int RemarkHeight;
        /// <summary>
        /// Applied inside the label's frame only. Luma gets gain then offset, and chroma is scaled
        /// about 128/255, as in the picture.
        /// </summary>
        public float LabelGain;
        public float LabelOffset;
        /// <summary>
        /// The pads keep each int4 of 'P' at a 16-byte register boundary and bring the struct to
        /// 112 bytes, a multiple of 16. Adding, removing or reordering a field moves every field
        /// after it out of step with the shader.
        /// </summary>
        public float Pad0;
        public float Pad1;
        public int StampX;
        public int StampY;
        public int StampWidth;
        public int StampHeight;
        /// <summary>
        /// The overlays apply in the order label, remark, stamp, so the stamp ends on top where
        /// they overlap.
        /// </summary>
        public uint StampVisible;
        public uint Pad2;
        public uint Pad3;
        public uint Pad4;
    }

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private readonly ID3D11VideoProcessorEnumerator _enumerator;
    private readonly ID3D11VideoProcessor _processor;
    private readonly ID3D11Texture2D _scaled;               // In front of the drawing passes.
    private readonly ID3D11VideoProcessorOutputView _scaledView;
    /// <summary>
    /// Two views of one NV12 texture: the R8_UNorm view reads the luma plane, and the R8G8_UNorm
    /// view reads the half-size interleaved chroma plane.
    /// </summary>
    private readonly ID3D11ShaderResourceView _scaledY;
    private readonly ID3D11ShaderResourceView _scaledUV;
    private readonly ID3D11VertexShader _vertexShader;
    private readonly ID3D11PixelShader _lumaShader;
    private readonly ID3D11PixelShader _chromaShader;

    // The passes converting the JPEG's planes to the camera picture (NV12).
    private readonly ID3D11PixelShader _convertLuma;
    private readonly ID3D11PixelShader _convertChroma;
    // The three JPEG planes and the camera picture they are put together into;
    // reallocated when the JPEG's size changes.
    private (ID3D11Texture2D Plane, ID3D11ShaderResourceView View)[]? _planes;
    private (ID3D11Texture2D Texture, ID3D11RenderTargetView Luma, ID3D11RenderTargetView Chroma)? _camera;
    private readonly ID3D11Buffer _constants;
    private readonly ID3D11SamplerState _sampler;
    private readonly (ID3D11Texture2D Texture, ID3D11RenderTargetView Luma, ID3D11RenderTargetView Chroma)[] _outputs;
    /// <summary>
    /// One input view per source texture and array slice, created on first use and kept until
    /// Dispose. The key is the native pointer, so a reallocated texture gets a new entry.
    /// </summary>
    private readonly Dictionary<(nint Source, uint Slice), ID3D11VideoProcessorInputView> _inputViews = new();
    /// <summary>
    /// Null until the first matching Set call. A null overlay makes Process clear its visible flag.
    /// </summary>
    private (ID3D11Texture2D Texture, ID3D11ShaderResourceView View)? _label;
    private (ID3D11Texture2D Texture, ID3D11ShaderResourceView View)? _remark;
    private (ID3D11Texture2D Texture, ID3D11ShaderResourceView View)? _stamp;
    /// <summary>
    /// Index of the output that the next Process writes.
    /// </summary>
    private int _next;

    /// <summary>
    /// The video processor is described for inputWidth×inputHeight in and width×height out,
    /// progressive at 30 fps. Process's crop and target rectangles work within these sizes.
    /// </summary>
    public GpuPictureProcessor(
        ID3D11Device device, int inputWidth, int inputHeight, int width, int height, int outputs)
    {
        _device = device;
        _context = device.ImmediateContext;
        _videoDevice = device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = _context.QueryInterface<ID3D11VideoContext>();
        Width = width;
        Height = height;

        _enumerator = _videoDevice.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,            // Never interlaced.
            InputFrameRate = new Rational(30, 1),
            InputWidth = (uint)inputWidth, InputHeight = (uint)inputHeight,
            OutputFrameRate = new Rational(30, 1),
            OutputWidth = (uint)width, OutputHeight = (uint)height,
            Usage = VideoUsage.OptimalQuality,
        });
        // Index 0 selects the enumerator's first rate-conversion capability.
        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);
        // The camera picture is full range; the output is limited.
        _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0,
            new VideoProcessorColorSpace { Nominal_Range = 2 });
        _videoContext.VideoProcessorSetOutputColorSpace(_processor,
            new VideoProcessorColorSpace { Nominal_Range = 1 });
        _videoContext.VideoProcessorSetStreamFrameFormat(_processor, 0, VideoFrameFormat.Progressive);
        // Turns off the driver's automatic processing, so only the scaling and range conversion
        // set here apply.
        _videoContext.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);

        // NV12 textures are created with both render-target and shader-resource binding. They can
        // then be the video processor's target and the drawing passes' input, or the drawing
        // passes' target and the encoder's input.
        _scaled = CreateNv12(width, height);
        _scaledView = _videoDevice.CreateVideoProcessorOutputView(_scaled, _enumerator,
            new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            });
        _scaledY = device.CreateShaderResourceView(_scaled, new ShaderResourceViewDescription(
            ShaderResourceViewDimension.Texture2D, Format.R8_UNorm, 0, 1, 0, uint.MaxValue));
        _scaledUV = device.CreateShaderResourceView(_scaled, new ShaderResourceViewDescription(
            ShaderResourceViewDimension.Texture2D, Format.R8G8_UNorm, 0, 1, 0, uint.MaxValue));

        // Each entry point of the one shader source is compiled separately, with vs_4_0 or ps_4_0
        // as the profile.
        _vertexShader = device.CreateVertexShader(Compiler.Compile(Shader, "VS", "recording", "vs_4_0").Span);
        _lumaShader = device.CreatePixelShader(Compiler.Compile(Shader, "PSY", "recording", "ps_4_0").Span);
        _chromaShader = device.CreatePixelShader(Compiler.Compile(Shader, "PSUV", "recording", "ps_4_0").Span);
        _convertLuma = device.CreatePixelShader(Compiler.Compile(Shader, "ConvertY", "recording", "ps_4_0").Span);
        _convertChroma = device.CreatePixelShader(Compiler.Compile(Shader, "ConvertUV", "recording", "ps_4_0").Span);
        // Sized from the marshalled struct, 112 bytes, which matches the cbuffer 'P'.
        _constants = device.CreateBuffer((uint)Marshal.SizeOf<Constants>(),
            BindFlags.ConstantBuffer, ResourceUsage.Default, CpuAccessFlags.None);
        // Clamp addressing keeps overlay and chroma samples at the edges from wrapping around to
        // the opposite side.
        _sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);

        // outputs must be at least one: Process indexes _outputs[_next] and takes the next index
        // modulo the array's length.
        _outputs = new (ID3D11Texture2D, ID3D11RenderTargetView, ID3D11RenderTargetView)[outputs];
        for (var i = 0; i < outputs; i++)
        {
            var texture = CreateNv12(width, height);
            _outputs[i] = (texture,
                device.CreateRenderTargetView(texture, new RenderTargetViewDescription(
                    RenderTargetViewDimension.Texture2D, Format.R8_UNorm, 0, 0, uint.MaxValue)),
                device.CreateRenderTargetView(texture, new RenderTargetViewDescription(
                    RenderTargetViewDimension.Texture2D, Format.R8G8_UNorm, 0, 0, uint.MaxValue)));
        }
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Sends a decoded JPEG's planes to the card, and puts them
    /// together as the camera picture (NV12, the chroma sampled to 4:2:0);
    /// the result is then <see cref="Process"/>'s input.</summary>
    public ID3D11Texture2D UploadPlanes(JpegPlanes planes)
    {
        // Checks the luma size and the first chroma plane's size. U and V are assumed to share a
        // size, so planes[2] is not compared.
        if (_planes == null || _planes[0].Plane.Description.Width != planes.Width
            || _planes[0].Plane.Description.Height != planes.Height
            || _planes[1].Plane.Description.Width != planes.ChromaWidth
            || _planes[1].Plane.Description.Height != planes.ChromaHeight)
        {
            // The first JPEG, or one of another size.
            if (_planes != null)
                foreach (var plane in _planes) { plane.View.Dispose(); plane.Plane.Dispose(); }
            if (_camera is { } oldCamera) { oldCamera.Luma.Dispose(); oldCamera.Chroma.Dispose(); oldCamera.Texture.Dispose(); }
            // Luma at full size, then U and V at the chroma size, in the order the shader's t4 to
            // t6 expect.
            _planes = new[]
            {
                (planes.Width, planes.Height),
                (planes.ChromaWidth, planes.ChromaHeight),
                (planes.ChromaWidth, planes.ChromaHeight),
            }.Select(CreatePlane).ToArray();
            // NV12 needs even dimensions, so an odd size loses its last column or row: a 1281×721
            // JPEG gives a 1280×720 camera picture.
            var texture = CreateNv12(planes.Width & ~1, planes.Height & ~1);
            _camera = (texture,
                _device.CreateRenderTargetView(texture, new RenderTargetViewDescription(
                    RenderTargetViewDimension.Texture2D, Format.R8_UNorm, 0, 0, uint.MaxValue)),
                _device.CreateRenderTargetView(texture, new RenderTargetViewDescription(
                    RenderTargetViewDimension.Texture2D, Format.R8G8_UNorm, 0, 0, uint.MaxValue)));
        }
        // The row pitch passed is the plane's width. Each plane's rows must therefore be packed
        // tightly at one byte per sample, or later rows shift.
        _context.UpdateSubresource(planes.Y, _planes[0].Plane, 0, (uint)planes.Width);
        _context.UpdateSubresource(planes.U, _planes[1].Plane, 0, (uint)planes.ChromaWidth);
        _context.UpdateSubresource(planes.V, _planes[2].Plane, 0, (uint)planes.ChromaWidth);

        var camera = _camera!.Value;
        var width = (int)camera.Texture.Description.Width;
        var height = (int)camera.Texture.Description.Height;
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vertexShader);
        _context.PSSetSamplers(0, new[] { _sampler });
        // Slots 4 to 6 match PlaneY, PlaneU and PlaneV. Slots 0 to 3 used by Process are left
        // untouched.
        _context.PSSetShaderResources(4, new[]
        {
            _planes[0].View, _planes[1].View, _planes[2].View,
        });
        _context.PSSetShader(_convertLuma);
        _context.OMSetRenderTargets(camera.Luma);
        _context.RSSetViewport(0, 0, width, height);
        _context.Draw(3, 0);
        // Drawn at half size into the chroma view. For 1280×720, chroma pixel centre (0.5, 0.5)
        // samples at (0.5/640, 0.5/360).
        _context.PSSetShader(_convertChroma);
        _context.OMSetRenderTargets(camera.Chroma);
        _context.RSSetViewport(0, 0, width / 2, height / 2);
        _context.Draw(3, 0);
        // Unbinding the target and the plane views keeps the camera texture from staying bound as
        // output when Process reads it next.
        _context.OMSetRenderTargets((ID3D11RenderTargetView)null!, null);
        _context.PSSetShaderResources(4, new ID3D11ShaderResourceView[3]);

        // The texture stays owned by this object: the next call overwrites it, and a JPEG of
        // another size disposes it.
        return camera.Texture;
    }

    /// <summary>The label picture drawn over the next <see cref="Process"/>
    /// (BGRA, its own size).</summary>
    public void SetLabel(ReadOnlySpan<byte> bgra, int width, int height) => Upload(ref _label, bgra, width, height);

    /// <summary>The remark picture drawn over the next <see cref="Process"/>
    /// (BGRA, its own size).</summary>
    public void SetRemark(ReadOnlySpan<byte> bgra, int width, int height) => Upload(ref _remark, bgra, width, height);

    /// <summary>The stamp picture drawn over the next <see cref="Process"/>
    /// (BGRA, its own size).</summary>
    public void SetStamp(ReadOnlySpan<byte> bgra, int width, int height) => Upload(ref _stamp, bgra, width, height);

    /// <summary>The remark picture's size, if one is set.</summary>
    public (int Width, int Height)? RemarkSize => _remark is { } remark
        ? ((int)remark.Texture.Description.Width, (int)remark.Texture.Description.Height) : null;

    /// <summary>Scales the source's (slice's) picture and draws it, with its
    /// overlays, into the next output texture, which is returned.</summary>
    public ID3D11Texture2D Process(ID3D11Texture2D source, uint slice, GpuPictureSettings settings)
    {
        var key = (source.NativePointer, slice);
        if (!_inputViews.TryGetValue(key, out var inputView))
        {
            inputView = _videoDevice.CreateVideoProcessorInputView(source, _enumerator,
                new VideoProcessorInputViewDescription
                {
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = slice },
                });
            _inputViews[key] = inputView;
        }
        // The crop rectangle is stretched over the whole output, so a crop of another aspect ratio
        // is distorted.
        _videoContext.VideoProcessorSetStreamSourceRect(_processor, 0, true, settings.Crop);
        _videoContext.VideoProcessorSetOutputTargetRect(_processor, true, new RawRect(0, 0, Width, Height));
        var blt = _videoContext.VideoProcessorBlt(_processor, _scaledView, 0,
            new[] { new VideoProcessorStream { Enable = true, InputSurface = inputView } });
        // Throws if the blit's result code reports failure, before any drawing pass runs.
        blt.CheckError();

        // A returned texture is overwritten after outputs.Length further calls.
        var output = _outputs[_next];
        _next = (_next + 1) % _outputs.Length;        // For the time the encoder may still read the last one.

        // With no remark, the size is (0,0) and RemarkVisible is already 0, so the rectangle is
        // never tested.
        var remark = RemarkSize ?? default;
        var stamp = _stamp is { } stampTexture
            ? ((int)stampTexture.Texture.Description.Width, (int)stampTexture.Texture.Description.Height) : default;
        // The remark is centred horizontally: with a 1280-pixel width and a 400-pixel remark,
        // RemarkX = 440. Neighbour is clamped sharpness × 8, rounded, over 16: sharpness 1.3 gives
        // round(10.4) = 10, so 0.625. Its range is 0 to 1.
        var constants = new Constants
        {
            Gain = settings.Gain,
            Offset = settings.Brightness / 255f,
            Neighbour = (float)(Math.Round(Math.Clamp(settings.Sharpness, 0, 2) * 8) / 16),
            Rotate = settings.Rotated ? 1u : 0,
            Width = (uint)Width, Height = (uint)Height,
            LabelVisible = settings.LabelVisible && _label != null ? 1u : 0,
            RemarkVisible = settings.RemarkVisible && _remark != null ? 1u : 0,
            LabelX = settings.LabelRect.Left, LabelY = settings.LabelRect.Top,
            LabelWidth = settings.LabelRect.Right - settings.LabelRect.Left,
            LabelHeight = settings.LabelRect.Bottom - settings.LabelRect.Top,
            RemarkX = (Width - remark.Width) / 2, RemarkY = FfmpegCommandBuilder.RemarkTop(Width, Height),
            RemarkWidth = remark.Width, RemarkHeight = remark.Height,
            LabelGain = settings.LabelGain,
            LabelOffset = settings.LabelBrightness / 255f,
            StampVisible = settings.StampVisible && _stamp != null ? 1u : 0,
            StampX = FfmpegCommandBuilder.StampLeft(Width),
            StampY = FfmpegCommandBuilder.StampTop(Height, stamp.Item2),
            StampWidth = stamp.Item1,
            StampHeight = stamp.Item2,
        };
        // Uploaded before the passes bind it, so both passes read this call's settings.
        _context.UpdateSubresource(ref constants, _constants);

        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vertexShader);
        _context.PSSetConstantBuffers(0, new[] { _constants });
        _context.PSSetSamplers(0, new[] { _sampler });
        // Absent overlays bind null views. Their visible flags are 0, so the shader skips sampling
        // them. The stamp goes to slot 7 because slots 4 to 6 belong to the JPEG planes.
        _context.PSSetShaderResources(0, new[]
        {
            _scaledY, _scaledUV, _label?.View!, _remark?.View!,
        });
        _context.PSSetShaderResources(7, new[] { _stamp?.View! });

        _context.PSSetShader(_lumaShader);
        _context.OMSetRenderTargets(output.Luma);
        _context.RSSetViewport(0, 0, Width, Height);
        _context.Draw(3, 0);

        _context.PSSetShader(_chromaShader);
        _context.OMSetRenderTargets(output.Chroma);
        _context.RSSetViewport(0, 0, Width / 2, Height / 2);
        _context.Draw(3, 0);

        _context.OMSetRenderTargets((ID3D11RenderTargetView)null!, null);
        _context.PSSetShaderResources(0, new ID3D11ShaderResourceView[4]);          // Unbound before the next Blt's target.
        return output.Texture;
    }

    /// <summary>Uploads a BGRA picture, allocating its texture — or
    /// reallocating it at a new size.</summary>
    private void Upload(ref (ID3D11Texture2D Texture, ID3D11ShaderResourceView View)? target,
        ReadOnlySpan<byte> bgra, int width, int height)
    {
        // The texture is reallocated only when the size changes. At the same size, the existing
        // texture is overwritten in place.
        if (target != null && ((int)target.Value.Texture.Description.Width != width
            || (int)target.Value.Texture.Description.Height != height))
        {
            target.Value.View.Dispose();
            target.Value.Texture.Dispose();
            target = null;
        }
        target ??= CreateBgra(width, height);
        // The row pitch is width × 4, so bgra must hold rows of exactly that many bytes, height
        // rows in all.
        _context.UpdateSubresource(bgra, target.Value.Texture, 0, (uint)(width * 4));
    }

    /// <summary>
    /// With B8G8R8A8_UNorm, the shader's .rgb reads red, green and blue in that order, despite the
    /// BGRA byte order.
    /// </summary>
    private (ID3D11Texture2D Texture, ID3D11ShaderResourceView View) CreateBgra(int width, int height)
    {
        var texture = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
        });
        return (texture, _device.CreateShaderResourceView(texture));
    }

    /// <summary>One JPEG plane's texture and the view the shader reads it by.</summary>
    private (ID3D11Texture2D Plane, ID3D11ShaderResourceView View) CreatePlane((int Width, int Height) size)
    {
        var texture = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)size.Width, Height = (uint)size.Height,
            MipLevels = 1, ArraySize = 1, Format = Format.R8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
        });
        return (texture, _device.CreateShaderResourceView(texture));
    }

    /// <summary>
    /// Single mip, single slice and no multisampling, as the NV12 views above require.
    /// </summary>
    private ID3D11Texture2D CreateNv12(int width, int height) => _device.CreateTexture2D(new Texture2DDescription
    {
        Width = (uint)width, Height = (uint)height,
        MipLevels = 1, ArraySize = 1,
        Format = Format.NV12,
        SampleDescription = new SampleDescription(1, 0),
        Usage = ResourceUsage.Default,
        BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
    });

    /// <summary>
    /// Each view is released before its texture. The device passed to the constructor is not
    /// released here.
    /// </summary>
    public void Dispose()
    {
        foreach (var inputView in _inputViews.Values)
            inputView.Dispose();
        foreach (var output in _outputs)
        {
            output.Luma.Dispose();
            output.Chroma.Dispose();
            output.Texture.Dispose();
        }
        if (_label is { } label) { label.View.Dispose(); label.Texture.Dispose(); }
        if (_remark is { } remark) { remark.View.Dispose(); remark.Texture.Dispose(); }
        if (_stamp is { } stamp) { stamp.View.Dispose(); stamp.Texture.Dispose(); }
        if (_planes != null)
            foreach (var plane in _planes) { plane.View.Dispose(); plane.Plane.Dispose(); }
        if (_camera is { } camera) { camera.Luma.Dispose(); camera.Chroma.Dispose(); camera.Texture.Dispose(); }
        _sampler.Dispose();
        _constants.Dispose();
        _convertLuma.Dispose();
        _convertChroma.Dispose();
        _lumaShader.Dispose();
        _chromaShader.Dispose();
        _vertexShader.Dispose();
        _scaledY.Dispose();
        _scaledUV.Dispose();
        _scaledView.Dispose();
        _scaled.Dispose();
        _processor.Dispose();
        _enumerator.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
    }
}
