using System;
using System.Windows.Media;
using System.Xml.Serialization;
using Obrivan.Data.ScmlParser.Resolvers.Object;
using Obrivan.Utils;
using Obsidian.Resources;
using System.ComponentModel;

namespace Obsidian.Services
{
    /// <summary>
    /// Describes a single LED channel
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// Maximum value of the Dc
        /// </summary>
        public double DcMax { get; set; }

        /// <summary>
        /// Minimum voltage drop over one color channel
        /// </summary>
        public double VMin { get; set; }

        /// <summary>
        /// Maximum voltage drop over one color channel 
        /// </summary>
        public double VMax { get; set; }

        /// <summary>
        /// Spectral curve for controller at the low voltage color channel.
        /// This will be used during derating
        /// </summary>
        [TypeConverter(typeof (SimpleArrayConverter))]
        public double[] L0 { get; set; }

        /// <summary>
        /// Spectral curve for controller at the high color channel.
        /// This will be used during derating
        /// </summary>
        [TypeConverter(typeof (SimpleArrayConverter))]
        public double[] L1 { get; set; }

        private ChannelColor _channelColor;

        /// <summary>
        /// Current channel color
        /// </summary>
        public ChannelColor ChannelColor
        {
            get { return _channelColor; }
            set
            {
                _channelColor = value;
                // Color is kept in step with ChannelColor on every set, including when the value
                // is read back from XML.
                UpdateColor();
            }
        }

        /// <summary>
        /// Real color in form of RGB for displaying
        /// </summary>
        [XmlIgnore]
        public Color Color { get; set; }

        /// <summary>
        /// Updates the visual color of the channel
        /// </summary>
        protected void UpdateColor()
        {
            // A ChannelColor with no case here leaves Color at its previous value, or the default
            // transparent black if none was set.
            switch (ChannelColor)
            {
                case ChannelColor.Red:
                    Color = Colors.Red;
                    break;
                case ChannelColor.Blue:
                    Color = Colors.Blue;
                    break;
                case ChannelColor.Green:
                    Color = Colors.Green;
                    break;
                case ChannelColor.White:
                    Color = Colors.White;
                    break;
                case ChannelColor.Amber:
                    // Amber has no named WPF color, so it is built from RGB: full red, about half
                    // green, no blue.
                    Color = Color.FromRgb(255, 126, 0);
                    break;
            }
        }

        /// <summary>
        /// Channel index in controller channel list
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Display name of this channel, eg: Channel 1
        /// </summary>
        public string Name
        {
            // Computed from Index on each read and never stored, so renaming a channel means
            // changing Index or the resource text.
            get { return UserMessages.ChannelName.FormatStr(Index); }
        }
    }
}
