/*
 * Builds a tree of the selected solution's sounds: four fixed single-record rows (boot, power on,
 * power off, idle), then three expanded sections (motion, lockup, impact) that list their records
 * or a placeholder. Files enter the tree in two ways: by dropping file entries onto a sound row,
 * or by double-clicking while a file is selected in the embedded file explorer. Both ways call
 * AddFile on the target item, which either replaces a fixed record's file name through a setter or
 * appends a new record to a collection. Volume and size properties read through the current
 * solution and fall back to defaults when none is selected. They are raised again when the
 * selection or the solution content changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Obrivan.CAL.Services;
using Obrivan.Controls.AttachedProperties;
using FrameworkElement = System.Windows.FrameworkElement;
using Obrivan.Core;
using Obrivan.Core.DragDropUtil;
using Obrivan.UIComposition;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Paneling;
using Obrivan.Utils;
using Unity;
using Obsidian.Events;
using Obsidian.Modules;
using Obsidian.Resources;
using Obsidian.Services;
using Obsidian.Solution;
using Obsidian.UI.FileExplorer;

namespace Obsidian.UI.LightSaber
{
    /// <summary>
    /// Root of the sound tree, with multiple selection enabled. Its items keep a reference back to
    /// it so they can reach the sound player.
    /// </summary>
    public class LightSaberViewModel : TreeViewModel<object>, ILightSaberViewModel
    {
        [Service]
        public IUnityContainer Container { get; set; }

        [Service]
        public SoundPlayerService SoundPlayerService { get; set; }

        [Service]
        public LightSaberSolutionManager SolutionManager { get; set; }

        [Selection]
        public SelectedSolution SelectedSolution { get; set; }

        public LightSaberSolution Solution => SelectedSolution.Value;

        public LightSaberViewModel(IObjectInitializationService initSvc)
        {
            AllowMultipleSelection = true;
            // Initialize must run before Container is read on the next line, because Container is
            // a [Service] property and nothing in the constructor assigns it.
            initSvc.Initialize(this);

            var ui = new FreeUIElementManager(Container.Resolve<UIDefinitionManager>(), typeof (IUIParts));
            FileManager = ui.CreateUIElement<IFileExplorerViewModel>();
            // FileManagerVM is the created element's DataContext when that element is a
            // FrameworkElement, otherwise null. DoubleClick reads its SelectedValue.
            FileManagerVM = (IFileExplorerViewModel) FileManager.IfIs((FrameworkElement b) => b.DataContext, null);
            Config = ui.CreateUIElement<Obsidian.UI.LightSaberConfiguration.ILightSaberConfigurationViewModel>();
        }

        /// <summary>
        /// Every derived property reads through Solution, so a new selection rebuilds the children
        /// and raises all five of them.
        /// </summary>
        [Handles(typeof(SelectedSolution))]
        public void OnSelectedSolution()
        {
            InvalidateChildren();
            RaisePropertyChanged(EnableMasterVolumneEventArgs);
            RaisePropertyChanged(MasterVolumeEventArgs);
            RaisePropertyChanged(MaxSizeEventArgs);
            RaisePropertyChanged(OccupiedSizeEventArgs);
            RaisePropertyChanged(UsedAmountTooltipEventArgs);
        }

        /// <summary>
        /// A content change can alter only the occupied size, so volume and max size are not raised
        /// here. InvalidateByValue refreshes the tree item that holds the changed object.
        /// </summary>
        [Handles(typeof(SolutionChangedEvent))]
        public void OnSolutionChangedEvent(SolutionChangedEventArgs args)
        {
            InvalidateByValue(args.Object);

            RaisePropertyChanged(OccupiedSizeEventArgs);
            RaisePropertyChanged(UsedAmountTooltipEventArgs);
        }
        public object FileManager { get; set; }

        protected override bool CanRetrieveChildren()
        {
            // CreateContentItems dereferences Solution without checks, so children are built only
            // while a solution is selected.
            return Solution != null;
        }

        protected override IEnumerable<ViewModelItem> CreateContentItems()
        {
            // The yield order sets the display order. Each setter lambda reads Solution when it is
            // invoked, so it writes into whichever solution is selected at that moment.
            yield return new RecordViewModelItem(UserMessages.BootLabel, this, Solution.Boot, b => Solution.Boot.FileName = b);
            yield return new RecordViewModelItem(UserMessages.PowerOnLabel, this, Solution.PowerOn, b => Solution.PowerOn.FileName = b);
            yield return new RecordViewModelItem(UserMessages.PowerOffLabel, this, Solution.PowerOff, b => Solution.PowerOff.FileName = b);
            yield return new RecordViewModelItem(UserMessages.IdleLabel, this, Solution.Idle, b => Solution.Idle.FileName = b);
            // DefaultIfEmpty turns an empty collection into one EmptyViewModelItem, so an empty
            // section still shows a row that accepts files. That item gets the collection as both
            // owner and value.
            Func<string, SoundRecordCollection, ViewModelItem> section = (sectionName, collection) =>
                                                                         new SectionViewModelItem(sectionName, collection)
                                                                         {IsExpanded = true,Children = _ => _.Select(r => new SectionRecordViewModelItem(this, _, r) as ViewModelItem).DefaultIfEmpty(new EmptyViewModelItem(_, _))};

            yield return section.Invoke(UserMessages.MotionLabel, Solution.Motion);
            yield return section.Invoke(UserMessages.LockupLabel, Solution.Lockup);
            yield return section.Invoke(UserMessages.ImpactLabel, Solution.Impact);
        }

        /// <summary>
        /// A new command is built on each read. It is enabled only when the explorer selection is a
        /// file and a tree item is selected; if the selected item is not a sound item, executing
        /// does nothing.
        /// </summary>
        public ICommand DoubleClick => new ManagedCommand
                                           {
                                               CanExecuteHandler = _ =>
                                                                       FileManagerVM.SelectedValue is FileInfo &&
                                                                       SelectedItem != null,
                                               ExecuteHandler = _ => SelectedItem.IfIs((ISoundViewModelItem i) =>
                                                                i.AddFile((FileInfo) FileManagerVM.SelectedValue))
                                           };

        public IFileExplorerViewModel FileManagerVM { get; set; }

        public override bool CanExecuteAcceptItem(DragDropInfo obj)
        {
            // One directory among the dropped entries rejects the whole drop. An empty list passes
            // the All check, because All is true for no elements.
            return obj.Data.IfIs((IEnumerable<FileSystemInfo> b) => b.All(f => f is FileInfo), false) &&
                   obj.Target is ISoundViewModelItem;
        }

        public override void ExecuteAcceptItem(DragDropInfo obj)
        {
            Obrivan.Controls.AttachedProperties.DragDrop.SetExpandAndSelectAfterDrop(obj, false);

            var files = ((IEnumerable<FileSystemInfo>) obj.Data).OfType<FileInfo>();

            // Files are added in order. On a fixed record each AddFile overwrites the file name,
            // so dropping a.wav, b.wav and c.wav leaves only c.wav.
            obj.Target.IfIs((ISoundViewModelItem b) => files.ForEach(b.AddFile));
        }

        public override bool CanExecuteTakeItem(DragDropInfo obj)
        {
            return false;
        }

        public override void ExecuteTakeItem(DragDropInfo obj)
        {
            // The item is captured at drag start, so the removal after acceptance hits the dragged
            // item even if the selection changes meanwhile.
            var selectedItem = SelectedItem;

            // The drag carries a FileInfo for the record's file, or null when the selected value
            // is not a SoundRecord.
            obj.Data = SelectedValue.IfIs((SoundRecord b) => new FileInfo(b.FileName), null);
            obj.DragCompleted += (s, e) =>
                                     {
                                         if (e.IsDragAccepted)
                                         {
                                             ((ISoundViewModelItem) selectedItem).Remove();
                                         }
                                     };
        }

        public static PropertyChangedEventArgs MasterVolumeEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs<LightSaberViewModel, int>(_ => _.MasterVolume);

        public int MasterVolume
        {
            // Reports 0 while no solution is selected.
            get { return Solution.IfNotNull(b => b.MasterVolume, 0); }
            set
            {
                // With no solution the write is skipped, but the change is still raised.
                Solution.IfNotNull(b => b.MasterVolume = value, 0);
                RaisePropertyChanged(MasterVolumeEventArgs);
            }
        }

        public static PropertyChangedEventArgs EnableMasterVolumneEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs<LightSaberViewModel, bool>(_ => _.EnableMasterVolumne);

        public bool EnableMasterVolumne
        {
            // The nullable cast lets the missing-solution case yield null, which ?? maps to true,
            // so the default is enabled.
            get { return Solution.IfNotNull(b => b.EnableMasterVolumne, null) ?? true; }
            set
            {
                Solution.IfNotNull(b => (bool?) (b.EnableMasterVolumne = value), null);
                RaisePropertyChanged(EnableMasterVolumneEventArgs);
            }
        }

        public static PropertyChangedEventArgs OccupiedSizeEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs<LightSaberViewModel, int>(_ => _.OccupiedSize);

        public int OccupiedSize
        {
            get { return Solution.IfNotNull(b => b.SolutionSize, 0); }
        }

        public static PropertyChangedEventArgs MaxSizeEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs<LightSaberViewModel, int>(_ => _.MaxSize);

        public int MaxSize
        {
            // The limit comes from the solution manager, not the solution, yet it reads as 0 while
            // no solution is selected.
            get { return Solution.IfNotNull(_ => SolutionManager.MemSize, 0); }
        }

        public static PropertyChangedEventArgs UsedAmountTooltipEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs<LightSaberViewModel, string>(_ => _.UsedAmountTooltip);

        public string UsedAmountTooltip
        {
            // For an occupied size of 1200 and a max of 4096 this gives "1200/4096". Since it
            // depends on both, the handlers raise it alongside them.
            get { return "{0}/{1}".FormatStr(OccupiedSize, MaxSize); }
        }

        public override bool CanExecuteDelete(object obj)
        {
            return true;
        }

        public override void ExecuteDelete(object obj)
        {
            // Fixed records clear their file name, section records leave their collection, and
            // sections and placeholders ignore Remove.
            SelectedItems.OfType<ISoundViewModelItem>().ForEach(b => b.Remove());
        }

        public object Config { get; set; }
    }

    /// <summary>
    /// Section header whose drops append new records to its collection; removing the section itself
    /// has no effect.
    /// </summary>
    public class SectionViewModelItem : TreeViewModelItem<SoundRecordCollection> , ISoundViewModelItem
    {
        private readonly string _header;

        public SectionViewModelItem(string header, SoundRecordCollection value) : base(value)
        {
            _header = header;
        }

        public override string Header
        {
            get { return _header; }
        }

        public void AddFile(FileInfo fileInfo)
        {
            Value.Add(new SoundRecord { FileName = fileInfo.FullName });
        }

        public void Remove()
        {
        }
    }

    /// <summary>
    /// Record inside a section. Adding a file appends a sibling record to the same collection
    /// instead of replacing this one.
    /// </summary>
    public class SectionRecordViewModelItem : TreeViewModelItem<SoundRecord>, ISoundViewModelItem
    {

        private readonly SoundRecordCollection _parentCollection;
        private readonly LightSaberViewModel _rootVm;

        public SectionRecordViewModelItem(LightSaberViewModel rootVm, SoundRecordCollection parentCollection, SoundRecord record) : base(record)
        {
            _rootVm = rootVm;
            _parentCollection = parentCollection;
        }

        public void AddFile(FileInfo fileInfo)
        {
            _parentCollection.Add(new SoundRecord { FileName = fileInfo.FullName });
        }

        public override string Header
        {
            // Only the file name part is shown, so records in different folders with the same name
            // look alike.
            get { return System.IO.Path.GetFileName(Value.FileName);}
        }

        /// <summary>
        /// Rebuilt on each read. It is disabled while the record is flagged invalid.
        /// </summary>
        public IManagedCommand PlaySound => new ManagedCommand
                                                {
                                                    CanExecuteHandler = _ => !Value.IsInvalid,
                                                    ExecuteHandler =
                                                        _ =>_rootVm.SoundPlayerService.Play(Value.FileName)
                                                };

        public void Remove()
        {
            // Removes this record from the collection that owns it.
            _parentCollection.Remove(Value);
        }
    }

    /// <summary>
    /// One of the four fixed slots. Edits go through the setter supplied by the root, which writes
    /// into the solution's record.
    /// </summary>
    public class RecordViewModelItem : TreeViewModelItem<SoundRecord>, ISoundViewModelItem
    {
        private readonly string _header;
        private readonly Action<string> _setter;
        private readonly LightSaberViewModel _rootVm;

        public RecordViewModelItem(string header, LightSaberViewModel rootVm, SoundRecord record, Action<string> setter)
            : base(record)
        {
            _rootVm = rootVm;
            _setter = setter;
            _header = header;
        }

        public override string Header
        {
            get { return _header; }
        }

        public string FileName
        {
            get { return Path.GetFileName(Value.FileName); }
        }

        public virtual void AddFile(FileInfo fileInfo)
        {
            _setter(fileInfo.FullName);
        }

        public IManagedCommand PlaySound => new ManagedCommand
                                                {
                                                    CanExecuteHandler = _ => !Value.IsInvalid,
                                                    ExecuteHandler =
                                                        _ => _rootVm.SoundPlayerService.Play(Value.FileName)
                                                };

        public void Remove()
        {
            // Passing null clears the slot's file name; the record object itself stays in the
            // solution.
            _setter(null);
        }
    }

    /// <summary>
    /// Placeholder shown in an empty section. It is marked not selectable but still accepts dropped
    /// files for its owning collection.
    /// </summary>
    public class EmptyViewModelItem : TreeViewModelItem, ISoundViewModelItem
    {
        private readonly SoundRecordCollection _parentCollection;

        public EmptyViewModelItem(SoundRecordCollection ownerCollection, object value) : base(value)
        {
            _parentCollection = ownerCollection;
            IsSelectable = false;
        }

        public override string Header
        {
            get { return UserMessages.EmptyCollectionLabel; }
        }

        public void AddFile(FileInfo fileInfo)
        {
            // Adding the first record makes the section non-empty, so once the children are
            // rebuilt the placeholder is replaced by a record item.
            _parentCollection.Add(new SoundRecord{FileName = fileInfo.FullName});
        }

        public void Remove()
        {
            
        }
    }
}
