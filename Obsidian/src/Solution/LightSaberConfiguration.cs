namespace Obsidian.Solution
{
    using System.ComponentModel;
    using System.Linq.Expressions;
    using Obrivan.Data;
#if !NETFX_CORE
#endif
    using System.Xml.Serialization;
    using Obrivan.Utils;

    public class LightSaberConfiguration : SolutionObject
    {
        private byte _MotionThreshold;
        public static PropertyChangedEventArgs MotionThresholdEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LightSaberConfiguration, byte>(_ => _.MotionThreshold);
        private byte _MotionIntegrationTime;
        public static PropertyChangedEventArgs MotionIntegrationTimeEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LightSaberConfiguration, byte>(_ => _.MotionIntegrationTime);
        private byte _ImpactThreshold;
        public static PropertyChangedEventArgs ImpactThresholdEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LightSaberConfiguration, byte>(_ => _.ImpactThreshold);
        private byte _ImpactDebouncingTime;
        public static PropertyChangedEventArgs ImpactDebouncingTimeEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LightSaberConfiguration, byte>(_ => _.ImpactDebouncingTime);
        private byte _MinimumTimeBetweenImpacts;
        public static PropertyChangedEventArgs MinimumTimeBetweenImpactsEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LightSaberConfiguration, byte>(_ => _.MinimumTimeBetweenImpacts);
        private int _LockupFlashTime;
        public static PropertyChangedEventArgs LockupFlashTimeEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LightSaberConfiguration, int>(_ => _.LockupFlashTime);
        private bool _EnableFlashOnCrash;
        public static PropertyChangedEventArgs EnableFlashOnCrashEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LightSaberConfiguration, bool>(_ => _.EnableFlashOnCrash);
        private bool _EnableLockup;
        public static PropertyChangedEventArgs EnableLockupEventArgs = Obrivan.Utils.ReflectionUtils.GetPropertyChangedEventArgs<LightSaberConfiguration, bool>(_ => _.EnableLockup);

        public byte MotionThreshold
        {
            get { return _MotionThreshold; }

            set
            {
                SetProperty(ref _MotionThreshold, value, LightSaberConfiguration.MotionThresholdEventArgs);
            }
        }

        public byte MotionIntegrationTime
        {
            get { return _MotionIntegrationTime; }

            set
            {
                SetProperty(ref _MotionIntegrationTime, value, LightSaberConfiguration.MotionIntegrationTimeEventArgs);
            }
        }

        public byte ImpactThreshold
        {
            get { return _ImpactThreshold; }

            set
            {
                SetProperty(ref _ImpactThreshold, value, LightSaberConfiguration.ImpactThresholdEventArgs);
            }
        }

        public byte ImpactDebouncingTime
        {
            get { return _ImpactDebouncingTime; }

            set
            {
                SetProperty(ref _ImpactDebouncingTime, value, LightSaberConfiguration.ImpactDebouncingTimeEventArgs);
            }
        }

        public byte MinimumTimeBetweenImpacts
        {
            get { return _MinimumTimeBetweenImpacts; }

            set
            {
                SetProperty(ref _MinimumTimeBetweenImpacts, value, LightSaberConfiguration.MinimumTimeBetweenImpactsEventArgs);
            }
        }

        public int LockupFlashTime
        {
            get { return _LockupFlashTime; }

            set
            {
                SetProperty(ref _LockupFlashTime, value, LightSaberConfiguration.LockupFlashTimeEventArgs);
            }
        }

        public bool EnableFlashOnCrash
        {
            get { return _EnableFlashOnCrash; }

            set
            {
                SetProperty(ref _EnableFlashOnCrash, value, LightSaberConfiguration.EnableFlashOnCrashEventArgs);
            }
        }

        public bool EnableLockup
        {
            get { return _EnableLockup; }

            set
            {
                SetProperty(ref _EnableLockup, value, LightSaberConfiguration.EnableLockupEventArgs);
            }
        }
    }
}
