/*
 * Converts between per-channel LED intensity bytes and an RGB color for one LED type whose
 * channels are an ordered list. Intensities and setters pair with Channels by position through
 * Zip, so order matters and surplus items on either side are dropped. Normal mode copies R, G and
 * B bytes to the first channel of the matching color. Fidelity mode uses per-channel polynomials
 * L0 and L1, evaluated at the battery voltage divided by 10, to convert between duty cycle and
 * luminance, capped by the weakest channel.
 */
namespace Obsidian.Services {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Obrivan.Metadata.ScmlParser;
    using Obrivan.Data;
    using Obrivan.Utils;

    public class LedType {
        public LedType() {
            // Any change to the channel list renumbers channels from 1 and recomputes MaxOverdrive
            // as 10000 over the smallest DcMax, truncated to int; DcMax values of 40 and 80 give
            // 250.
            Channels = new ObservableCollection<Channel>().Apply(
                _ => _.CollectionChanged += (s, e) => {
                    Channels.ForEachIndexed((i, c) => c.Index = i + 1);
                    MinOverdrive = 10;
                    MaxOverdrive = (int)(10000 / Channels.Min(b => b.DcMax));
                });
        }

        public string Name { get; set; }

        public short UID { get; set; }

        public short Period { get; set; }

        [ScmlPropertyInfo(
            SerializePrivate = true,
            ConcreteType = typeof(ObservableCollection<Channel>))]
        public IEnumerable<Channel> Channels { get; private set; }

        public System.Windows.Media.Color GetColor(IEnumerable<byte> intensities, double vbat, bool colorFidelity) {
            if (colorFidelity) {
                return GetColorFidelity(intensities, vbat / 10.0);
            } else {
                return GetColorNormal(intensities);
            }
        }

        private System.Windows.Media.Color GetColorNormal(IEnumerable<byte> intensities) {
            // A color with no matching channel passes 0 as the fallback, and only the first
            // channel of each color is read.
            var channelIntensities = intensities.Zip(Channels, (i, c) => new { i, c });
            Func<System.Windows.Media.Color, byte> byColor =
                (color) => channelIntensities
                    .FirstOrDefault(b => b.c.Color == color)
                    .IfNotNull(b => b.i, (byte)0);

            return System.Windows.Media.Color.FromRgb(
                byColor(System.Windows.Media.Colors.Red),
                byColor(System.Windows.Media.Colors.Green),
                byColor(System.Windows.Media.Colors.Blue));
        }

        /// <summary>
        /// vbat is divided by 10 only for fidelity mode; normal mode ignores it.
        /// </summary>
        public void SetColor(System.Windows.Media.Color newColor, IEnumerable<Action<byte>> intensities, double vbat, bool colorFidelity) {
            if (colorFidelity) {
                SetColorFidelity(newColor, intensities, vbat / 10.0);
            } else {
                SetColorNormal(newColor, intensities);
            }
        }

        public void SetColorNormal(System.Windows.Media.Color newColor, IEnumerable<Action<byte>> intensities) {
            var channelIntensities = intensities.Zip(Channels, (i, c) => new { i, c });
            Action<System.Windows.Media.Color, byte> setByColor =
                (color, value) => channelIntensities
                    .FirstOrDefault(b => b.c.Color == color)
                    .IfNotNull(b => b.i(value));

            setByColor(System.Windows.Media.Colors.Red, newColor.R);
            setByColor(System.Windows.Media.Colors.Green, newColor.G);
            setByColor(System.Windows.Media.Colors.Blue, newColor.B);
        }

        /// <summary>
        /// Coefficients run from highest degree to constant, so reversing puts the constant at
        /// power 0; coefs (2, 3, 5) at 2 give 5 + 6 + 8 = 19.
        /// </summary>
        private double PolyCompute(double value, params double[] coefs) {
            return coefs.Reverse().Select((c, i) => Math.Pow(value, i) * c).Sum();
        }

        /// <summary>
        /// Below VMin the result is 0; above VMax the polynomial is evaluated at VMax.
        /// </summary>
        private double ComputeParam(Channel ch, double vbat, params double[] coefs) {
            if (vbat < ch.VMin)
                return 0;
            else if (vbat > ch.VMax)
                return PolyCompute(ch.VMax, coefs);
            else
                return PolyCompute(vbat, coefs);
        }

        private void SetColorFidelity(System.Windows.Media.Color newColor, IEnumerable<Action<byte>> intensities, double vBat) {
            // Black zeroes every setter, including those of channels without L0 or L1, which the
            // path below leaves untouched.
            if (newColor == System.Windows.Media.Colors.Black) {
                intensities.ForEach(_ => _(0));
                return;
            }
            var channelParams = Channels.Zip(
                intensities,
                (c, s) => new { Channel = c, Setter = s })
                .Where(b => b.Channel.L0 != null && b.Channel.L1 != null).Select(
                b => new { b.Channel, b.Setter, L0 = ComputeParam(b.Channel, vBat, b.Channel.L0), L1 = ComputeParam(b.Channel, vBat, b.Channel.L1) }).ToArray();

            // Duty cycle is lum * L1 + L0, so (100 - L0) / L1 is the luminance a channel reaches
            // at 100 percent; the minimum is the brightest level all channels share. L0 10, L1 0.5
            // gives 180 and L0 20, L1 1 gives 80, so maxLum is 80.
            var maxLum = channelParams.Min(b => (100 - b.L0) / b.L1);

            // Each byte becomes a fraction of maxLum, then a duty-cycle percentage, then 0..255;
            // red 255 on a channel with L0 20, L1 1 and maxLum 80 gives 100 percent and 255. The
            // Join skips channels not exactly red, green or blue and sets every channel of a
            // matching color.
            var definedColors = new[] {
                new { Color = System.Windows.Media.Colors.Red, Value = newColor.R },
                new { Color = System.Windows.Media.Colors.Green, Value = newColor.G },
                new { Color = System.Windows.Media.Colors.Blue, Value = newColor.B }
            };

            // Compute these values
            var channelValues = definedColors
                .Join(channelParams, c => c.Color, p => p.Channel.Color, (c, p) => new { Color = c, Params = p })
                .Select(b => new { b, lTargetLum = b.Color.Value / 255.0 * maxLum })
                .Select(b => new { b, dc = b.lTargetLum * b.b.Params.L1 + b.b.Params.L0 }).Select(
                    b => new { b.b.b.Params.Setter, Value = 255 * b.dc / 100 });
            // Update channels
            channelValues.ForEach(b => b.Setter((byte)Math.Round(b.Value)));
        }

        private System.Windows.Media.Color GetColorFidelity(IEnumerable<byte> intensities, double vBat) {
            // No intensities? Something went wrong.. return black
            if (!intensities.Any()) return System.Windows.Media.Colors.Black;

            var channelParams = Channels.Zip(
                intensities,
                (c, s) => new { Channel = c, Value = s })
                .Where(b => b.Channel.L0 != null && b.Channel.L1 != null).Select(
                b => new { b.Channel, b.Value, L0 = ComputeParam(b.Channel, vBat, b.Channel.L0), L1 = ComputeParam(b.Channel, vBat, b.Channel.L1) })
                .ToArray();

            var maxLum = channelParams.Min(b => (100 - b.L0) / b.L1);

            var definedColors = new[] {
                new { Color = System.Windows.Media.Colors.Red },
                new { Color = System.Windows.Media.Colors.Green },
                new { Color = System.Windows.Media.Colors.Blue }
            };

            // The byte-to-percent step is integer division, so 128 becomes 50, not 50.2; luminance
            // below L0 clamps to 0, then is rescaled so maxLum maps to 255.
            var normalizedValues = definedColors
                .Join(channelParams, c => c.Color, p => p.Channel.Color, (c, p) => new { Color = c, Params = p })
                .Select(b => new { b, dc = b.Params.Value * 100 / 255 })
                .Select(b => new { b, lTargetLum = Math.Max(0, (b.dc - b.b.Params.L0) / b.b.Params.L1) })
                .Select(b => new { Color = b.b.b.Color.Color, Value = b.lTargetLum * 255 / maxLum }).ToList();

            // If any color exceeds 255, all are scaled down by the same factor to keep their
            // ratios; otherwise the factor is 1.
            var scaleFactor = normalizedValues.Max(b => b.Value);
            scaleFactor = scaleFactor > 255.0 ? 255.0 / scaleFactor : 1.0;

            // Only the first channel of each color counts, and a color with no channel reads as 0.
            var final = normalizedValues.GroupBy(b => b.Color).ToDictionary(g => g.Key, g => (byte)Math.Round(g.First().Value * scaleFactor));
            Func<System.Windows.Media.Color, byte> byColor = (color) => final.ContainsKey(color) ? final[color] : (byte)0;

            // Alpha is set to 255 explicitly because a new Color struct starts at 0.
            return new System.Windows.Media.Color {
                A = 255,
                R = byColor(System.Windows.Media.Colors.Red),
                G = byColor(System.Windows.Media.Colors.Green),
                B = byColor(System.Windows.Media.Colors.Blue)
            };
        }

        /// <summary>
        /// Set only by the channel-change handler, so it stays 0 until Channels first changes.
        /// </summary>
        public int MinOverdrive { get; private set; }

        public int MaxOverdrive { get; private set; }

        public override string ToString() { return UID.ToString(); }
    }
}
