namespace Obsidian.Solution
{
#if !NETFX_CORE
#endif
    using System.Xml.Serialization;
    using Obrivan.Utils;
    using Obrivan.Data;
    using System.ComponentModel;

    public class LedIntensity : SolutionObject
    {
        private byte _Low;

        public static PropertyChangedEventArgs LowEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedIntensity, byte>(_ => _.Low);
        private byte _High;

        public static PropertyChangedEventArgs HighEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedIntensity, byte>(_ => _.High);

        public byte Low
        {
            get { return _Low; }

            set
            {
                SetProperty(ref _Low, value, LedIntensity.LowEventArgs);
            }
        }

        public byte High
        {
            get { return _High; }

            set
            {
                SetProperty(ref _High, value, LedIntensity.HighEventArgs);
            }
        }

        public LedIntensity Clone()
        {
            LedIntensity li = (LedIntensity)MemberwiseClone();

            li.ResetNotificator();

            return li;
        }

        public override string ToString()
        {
            return "(Low={0}, High={1})".FormatStr(Low, High);
        }
    }
}
