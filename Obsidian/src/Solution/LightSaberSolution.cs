/*
 * Models a light-saber sound setup as a tree of change-notifying objects. The root holds four
 * single sound records, three size-capped record collections, LED data, a configuration and master
 * volume settings. Every setter goes through SetProperty or SetCollectionProperty with event args
 * cached once per property, so listeners get change notifications. A SoundRecord reaches its
 * owning solution through GetAncestor, both to express its file path relative to the solution's
 * folder and to combine master and per-record volume. GetDeviceSize turns that volume and the
 * file's byte length into the space the sound takes on the device.
 */
namespace Obsidian.Solution
{

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using Obrivan.Utils;

public class LightSaberSolution : SolutionObject
{



    /// <summary>
    /// Limits written to each collection's MaxRecords when that collection is assigned through its
    /// setter.
    /// </summary>
    private const int MaxMotionRecords = 12;
    private const int MaxImpactRecords = 12;
    private const int MaxLockupRecords = 12;



    /// <summary>
    /// Values are assigned through the property setters, so the null checks and the collection
    /// setters' MaxRecords logic run here as well.
    /// </summary>
    public LightSaberSolution()
    {
        Boot = new SoundRecord();
        PowerOff = new SoundRecord();
        PowerOn = new SoundRecord();
        Idle = new SoundRecord();
        Motion = new SoundRecordCollection();
        Lockup = new SoundRecordCollection();
        Impact = new SoundRecordCollection();
        Configuration = new LightSaberConfiguration();
        LedData = new LedDeviceData();
        // With the master enabled at 100, GetActualVolume of a record equals its own SoundVolume
        // divided by 100.
        EnableMasterVolumne = true;
        MasterVolume = 100;
    }

    private LedDeviceData _LedData;
    /// <summary>
    /// Built once per class from the property expression and reused on every set, instead of
    /// creating new event args each time.
    /// </summary>
    public static PropertyChangedEventArgs LedDataEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, LedDeviceData>(_ => _.LedData);
    public LedDeviceData LedData
    {
        get { return _LedData; }
        set { SetProperty(ref _LedData, value, LedDataEventArgs); }
    }

    private LightSaberConfiguration _Configuration;
    public static PropertyChangedEventArgs ConfigurationEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, LightSaberConfiguration>(_ => _.Configuration);
    public LightSaberConfiguration Configuration
    {
        get { return _Configuration; }
        set { SetProperty(ref _Configuration, value, ConfigurationEventArgs); }
    }

    private SoundRecord _Boot;
    public static PropertyChangedEventArgs BootEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, SoundRecord>(_ => _.Boot);
    public SoundRecord Boot
    {
        get { return _Boot; }
        // AssertNotNull is applied to the incoming value, with a resource message, before it is
        // stored.
        set { SetProperty(ref _Boot, value.AssertNotNull(Resources.ExceptionMessages.BootRecordNotNull), BootEventArgs); }
    }

    private SoundRecord _PowerOn;
    public static PropertyChangedEventArgs PowerOnEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, SoundRecord>(_ => _.PowerOn);
    public SoundRecord PowerOn
    {
        get { return _PowerOn; }
        set { SetProperty(ref _PowerOn, value.AssertNotNull(Resources.ExceptionMessages.PowerOnRecordNotNull), PowerOnEventArgs); }
    }

    private SoundRecord _PowerOff;
    public static PropertyChangedEventArgs PowerOffEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, SoundRecord>(_ => _.PowerOff);
    public SoundRecord PowerOff
    {
        get { return _PowerOff; }
        set { SetProperty(ref _PowerOff, value.AssertNotNull(Resources.ExceptionMessages.PowerOffRecordNotNull), PowerOffEventArgs); }
    }

    private SoundRecord _Idle;
    public static PropertyChangedEventArgs IdleEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, SoundRecord>(_ => _.Idle);
    public SoundRecord Idle
    {
        get { return _Idle; }
        set { SetProperty(ref _Idle, value.AssertNotNull(Resources.ExceptionMessages.IdleRecordNotNull), IdleEventArgs); }
    }

    private SoundRecordCollection _Motion;
    public static PropertyChangedEventArgs MotionEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, SoundRecordCollection>(_ => _.Motion);
    public SoundRecordCollection Motion
    {
        get { return _Motion; }
        set 
        {
            // The null check runs before SetCollectionProperty, and MaxRecords is written only
            // when that call returns true.
            value.AssertNotNull(Resources.ExceptionMessages.MotionNotNull);
            if (SetCollectionProperty(ref _Motion, value, MotionEventArgs))
                value.MaxRecords = MaxMotionRecords;
        }
    }

    private SoundRecordCollection _Impact;
    public static PropertyChangedEventArgs ImpactEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, SoundRecordCollection>(_ => _.Impact);
    public SoundRecordCollection Impact
    {
        get { return _Impact; }
        set
        {
            value.AssertNotNull(Resources.ExceptionMessages.ImpactNotNull);
            if (SetCollectionProperty(ref _Impact, value, ImpactEventArgs))
                value.MaxRecords = MaxImpactRecords;
        }
    }

    private SoundRecordCollection _Lockup;
    public static PropertyChangedEventArgs LockupEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, SoundRecordCollection>(_ => _.Lockup);
    public SoundRecordCollection Lockup
    {
        get { return _Lockup; }
        set
        {
            value.AssertNotNull(Resources.ExceptionMessages.LockupNotNull);
            if (SetCollectionProperty(ref _Lockup, value, LockupEventArgs))
                value.MaxRecords = MaxLockupRecords;
        }
    }

    /// <summary>
    /// Treated as a percentage by GetActualVolume, which divides it by 100; no range is enforced
    /// here.
    /// </summary>
    private int _MasterVolume;
    public static PropertyChangedEventArgs MasterVolumeEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, int>(_ => _.MasterVolume);
    public int MasterVolume
    {
        get { return _MasterVolume; }
        set { SetProperty(ref _MasterVolume, value, MasterVolumeEventArgs); }
    }

    private bool? _EnableMasterVolumne;
    public static PropertyChangedEventArgs EnableMasterVolumneEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, bool?>(_ => _.EnableMasterVolumne);
    public bool? EnableMasterVolumne
    {
        // A stored null reads as true, so the master volume counts as enabled unless explicitly
        // set to false.
        get { return _EnableMasterVolumne ?? true; }
        set { SetProperty(ref _EnableMasterVolumne, value, EnableMasterVolumneEventArgs); }
    }
	


    /// <summary>
    /// Not serialized; DirectoryName derives from it, and Path.GetDirectoryName returns null when
    /// FileName is null.
    /// </summary>
    [XmlIgnore]
    public string FileName { get; set; }

    [XmlIgnore]
    public string DirectoryName { get { return System.IO.Path.GetDirectoryName(FileName); } }

    private int _SolutionSize;
    public static PropertyChangedEventArgs SolutionSizeEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LightSaberSolution, int>(_ => _.SolutionSize);
    public int SolutionSize
    {
        get { return _SolutionSize; }
        set { SetProperty(ref _SolutionSize, value, SolutionSizeEventArgs); }
    }

    /// <summary>
    /// Lazily yields the four single records first, then motion, lockup and impact entries, reading
    /// the collections at enumeration time.
    /// </summary>
    [XmlIgnore]
    public IEnumerable<SoundRecord> AllSoundrecords
    {
        get
        {
            yield return Boot;
            yield return PowerOff;
            yield return PowerOn;
            yield return Idle;
            foreach (var motion in Motion) yield return motion;
            foreach (var lockup in Lockup) yield return lockup;
            foreach (var impact in Impact) yield return impact;
        }
    }


}

public class SoundRecord : SolutionObject
{
    public SoundRecord()
    {
        SoundVolume = 100;
        IsSoundEnabled = true;
        // A new record starts invalid until FileName is set to a file that exists.
        IsInvalid = true;
    }

    private bool? _IsSoundEnabled;
    public static PropertyChangedEventArgs IsSoundEnabledEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<SoundRecord, bool?>(_ => _.IsSoundEnabled);
    public bool? IsSoundEnabled
    {
        // Unlike EnableMasterVolumne, a stored null reads as false here, so an unset flag disables
        // the sound.
        get { return _IsSoundEnabled ?? false; }
        set { SetProperty(ref _IsSoundEnabled, value, IsSoundEnabledEventArgs); }
    }
    

    private string _FileName;
    public static PropertyChangedEventArgs FileNameEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<SoundRecord, string>(_ => _.FileName);
    [XmlIgnore]
    public string FileName
    {
        get { return _FileName; }
        // IsInvalid is recomputed on every assignment, even an unchanged one; File.Exists returns
        // false for null, so clearing the path marks the record invalid.
        set { SetProperty(ref _FileName, value, FileNameEventArgs); IsInvalid = !File.Exists(value); }
    }

    /// <summary>
    /// FileName is XmlIgnore, so under XML serialization the record's path is carried by this
    /// property, relative to the owning solution's DirectoryName.
    /// </summary>
    public string RelativeFileName
    {
        // Returns null when FileName is null; otherwise the path is made relative to the ancestor
        // solution's folder.
        get { return FileName.IfNotNull(_ => RelativePath(this.GetAncestor<LightSaberSolution>().DirectoryName, this.FileName)); }
        set
        {
            // The value is resolved against the working directory, which LoadSolution sets to the
            // solution's folder, so FileName holds a full path that later saves and plays find.
            FileName = value.IfNotNull(v => System.IO.Path.GetFullPath(v));
        }
    }

    /// <summary>
    /// The first argument is the base directory and the second the target file; both are split on
    /// backslash and compared segment by segment with case-sensitive equality. Example: base
    /// C:\Sabers\Blue and file C:\Sabers\Sounds\hum.wav share C: and Sabers (lastCommonRoot 1),
    /// Blue adds one ..\, and the result is ..\Sounds\hum.wav. If even the first segments differ,
    /// as with another drive, the file path comes back unchanged.
    /// </summary>
    string RelativePath(string absolutePath, string relativeTo)
    {
        string[] absoluteDirectories = absolutePath.Split('\\');
        string[] relativeDirectories = relativeTo.Split('\\');

        //Get the shortest of the two paths
        int length = absoluteDirectories.Length < relativeDirectories.Length ?
                                absoluteDirectories.Length : relativeDirectories.Length;

        //Use to determine where in the loop we exited
        int lastCommonRoot = -1;
        // The .. loop skips empty segments, so a base ending in a backslash, whose split ends with
        // an empty string, adds no extra level.
        int index;

        //Find common root
        for (index = 0; index < length; index++)
            if (absoluteDirectories[index] == relativeDirectories[index])
                lastCommonRoot = index;
            else
                break;

        //If we didn't find a common prefix then return the path unchanged
        if (lastCommonRoot == -1) return relativeTo;

        //Build up the relative path
        var relativePath = new System.Text.StringBuilder();

        //Add on the ..
        for (index = lastCommonRoot + 1; index < absoluteDirectories.Length; index++)
            if (absoluteDirectories[index].Length > 0) relativePath.Append("..\\");

        //Add on the folders
        for (index = lastCommonRoot + 1; index < relativeDirectories.Length - 1; index++)
            relativePath.Append(relativeDirectories[index] + "\\");

        // The final segment is added without a trailing separator; a file directly in the base
        // folder, such as C:\Sabers\hum.wav against C:\Sabers, yields just hum.wav.
        relativePath.Append(relativeDirectories[relativeDirectories.Length - 1]);

        return relativePath.ToString();
    }

    private int _SoundVolume;
    public static PropertyChangedEventArgs SoundVolumeEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<SoundRecord, int>(_ => _.SoundVolume);
    public int SoundVolume
    {
        get { return _SoundVolume; }
        set { SetProperty(ref _SoundVolume, value, SoundVolumeEventArgs); }
    }

    private bool _IsInvalid;
    public static PropertyChangedEventArgs IsInvalidEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<SoundRecord, bool>(_=>_.IsInvalid);
    [XmlIgnore]
    public bool IsInvalid
    {
        get { return _IsInvalid; }
        set { SetProperty(ref _IsInvalid, value, IsInvalidEventArgs); }
    }
    
    
    /// <summary>
    /// Gets the Size of this sound record. Actual size in bytes / 2 * 3 (the sound files have double the amount of samples) / 2 (Samples are 12bit but saved in 16bit format) * 3 (Every three bytes contain 2 samples e.g 0xAABBCC: AAB = 0xAAB and BCC = 0xBCC)
    /// </summary>
    public int GetDeviceSize()
    {
        // A record with no file, zero own volume, or an effective volume of zero (disabled record,
        // master disabled or master at zero) takes no device space.
        if (FileName == null || ((SoundVolume == 0) || Math.Abs(GetActualVolume()) < double.Epsilon)) return 0;

        FileInfo fi = new FileInfo(FileName);
        // A file removed after FileName was set is caught here and flips IsInvalid.
        if(!fi.Exists)
        {
            IsInvalid = true;
            return 0;
        }

        long waveLength = fi.Length - 4;

        long wLength = waveLength / 2; //The wavelength is exactly double the size it should be, so we divide the amount of bytes by 2
        // Worked numbers: a 1004-byte file gives waveLength 1000, wLength 500, 250 pairs, 750
        // bytes; a 1003-byte file gives 999, then 499, then 249 + 1 = 250 pairs, also 750, so an
        // odd sample count is rounded up to a full pair.
        return (int)((wLength / 2) + (wLength % 2)) * 3; //Reduce it to 12bit samples saved in 16bit and 
    }

    public double GetActualVolume()
    {
        // A disabled record returns zero before the solution is consulted.
        if (!(IsSoundEnabled ?? false)) return 0.0;
        // The master factor is MasterVolume / 100 when the master is enabled and zero otherwise;
        // dividing by 100.0 keeps the arithmetic in floating point. Example: MasterVolume 80 and
        // SoundVolume 50 give 0.8 × 0.5 = 0.4.
        double masterVolume = SolutionObjectExtensions.GetAncestor<LightSaberSolution>(this).IfNotNull(b=>(b.EnableMasterVolumne ?? true) ? b.MasterVolume : 0,0) / 100.0;
        return masterVolume * (SoundVolume / 100.0);
    }
}



}
