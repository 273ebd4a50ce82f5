namespace Obsidian.Solution
{
    using Obrivan.Data;
    using Obrivan.Utils;
    using Obsidian.Utils;
    using System.ComponentModel;
    using System.Linq;
#if !NETFX_CORE
#endif
    using System.Xml.Serialization;

    public class LedPulses : SolutionObject
    {


        const short MinSeconds = 0;
        const short MaxSeconds = 30000;

        private short _Rise;
        public static PropertyChangedEventArgs RiseEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedPulses, short>(_ => _.Rise);
        private short _Repetitions = 1;

        public LedPulses()
        {

            LED = new LedIntensityCollection();
            // One on/off pair for each of the driver's four LEDs, as LedDevice.SetPulses sends them.
            High = new LedOnOffCollection(Enumerable.Range(0, 4).Select(_ => new LedOnOff()));
            Low = new LedOnOffCollection(Enumerable.Range(0, 4).Select(_ => new LedOnOff()));

            EnablePulse = true;

            IsColorFidelity = true;
        }


        public PulseType PulseType { get; set; }


        public short Rise
        {
            get { return _Rise; }

            set
            {
                SetProperty(ref _Rise, value, LedPulses.RiseEventArgs,
                        b => b.Between(MinSeconds, MaxSeconds));
            }
        }
        private short _On;
        public static PropertyChangedEventArgs OnEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedPulses, short>(_ => _.On);
        public short On
        {
            get { return _On; }

            set
            {
                SetProperty(ref _On, value, LedPulses.OnEventArgs,
                        b => b.Between(MinSeconds, MaxSeconds));
            }
        }
        private short _Fall;
        public static PropertyChangedEventArgs FallEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedPulses, short>(_ => _.Fall);
        public short Fall
        {
            get { return _Fall; }

            set
            {
                SetProperty(ref _Fall, value, LedPulses.FallEventArgs,
                        b => b.Between(MinSeconds, MaxSeconds));
            }
        }
        private short _Off;
        public static PropertyChangedEventArgs OffEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedPulses, short>(_ => _.Off);
        public short Off
        {
            get { return _Off; }

            set
            {
                SetProperty(ref _Off, value, LedPulses.OffEventArgs,
                        b => b.Between(MinSeconds, MaxSeconds));
            }
        }

        const short MinRepetitions = 0;
        const short MaxRepetitions = 100;

        public static PropertyChangedEventArgs RepetitionsEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedPulses, short>(_ => _.Repetitions);
        public short Repetitions
        {
            get { return _Repetitions; }

            set
            {
                SetProperty(ref _Repetitions, value, LedPulses.RepetitionsEventArgs,
                    b => b.Between(MinRepetitions, MaxRepetitions));
            }
        }
        private LedIntensityCollection _LED;
        public static PropertyChangedEventArgs LEDEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedPulses, LedIntensityCollection>(_ => _.LED);
        public LedIntensityCollection LED
        {
            get { return _LED; }

            set
            {
                SetProperty(ref _LED, value, LedPulses.LEDEventArgs);
            }
        }

        public LedOnOffCollection High { get; set; }


        public LedOnOffCollection Low { get; set; }

        public LedPulses Clone()
        {
            LedPulses lc = (LedPulses)MemberwiseClone();

            lc.LED = new LedIntensityCollection(LED.Select(b => b.Clone()));
            lc.Parent = null;
            lc.ResetNotificator();

            return lc;
        }
        private bool _IsColorFidelity;
        public static PropertyChangedEventArgs IsColorFidelityEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedPulses, bool>(_ => _.IsColorFidelity);
        public bool IsColorFidelity
        {
            get { return _IsColorFidelity; }

            set
            {
                SetProperty(ref _IsColorFidelity, value, LedPulses.IsColorFidelityEventArgs);
            }
        }
        private bool? _EnablePulse;
        public static PropertyChangedEventArgs EnablePulseEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LedPulses, bool?>(_ => _.EnablePulse);
        public bool? EnablePulse
        {
            get { return _EnablePulse; }

            set
            {
                SetProperty(ref _EnablePulse, value, LedPulses.EnablePulseEventArgs);
            }
        }
    }
}
