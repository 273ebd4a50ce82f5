namespace Obsidian.Solution
{
    using Obrivan.Data;
#if !NETFX_CORE
#endif
    using System.Xml.Serialization;
    using Obsidian.Utils;
    using Obrivan.Utils;
    using System.ComponentModel;

    public class LedConfig : SolutionObject
    {
        [XmlIgnore]
        public bool IsDeviceConfig { get; set; }
        private short _UID;
        public static PropertyChangedEventArgs UIDEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedConfig, short>(_ => _.UID);
        private short _Overdrive;
        public static PropertyChangedEventArgs OverdriveEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedConfig, short>(_ => _.Overdrive);
        private short _VBat;
        public static PropertyChangedEventArgs VBatEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedConfig, short>(_ => _.VBat);

        public short UID
        {
            get { return _UID; }

            set
            {
                SetProperty(ref _UID, value, LedConfig.UIDEventArgs);
            }
        }

        public short Overdrive
        {
            get { return _Overdrive; }

            set
            {
                SetProperty(ref _Overdrive, value, LedConfig.OverdriveEventArgs);
            }
        }

        const short MinVBat = 30;
        const short MaxVBat = 90;

        public short VBat
        {
            get { return _VBat; }

            set
            {
                SetProperty(ref _VBat, value, LedConfig.VBatEventArgs,
                    b => b.Between(MinVBat, MaxVBat));
            }
        }

        internal void UpdateIsDeviceConfig(LedConfig ledConfig)
        {
            IsDeviceConfig = ledConfig.IsDeviceConfig && ledConfig.Overdrive == Overdrive && ledConfig.UID == UID && ledConfig.VBat == VBat;
        }
    }
}
