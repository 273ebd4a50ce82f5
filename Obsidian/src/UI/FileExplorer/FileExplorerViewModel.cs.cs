/*
 * Presents a multi-select tree of the Desktop, My Documents and every logical drive. Folders are
 * listed recursively, hidden entries are skipped and files pass a filter; the default filter
 * admits only ".lsu" files. Selected entries can be dragged out as drag data. The selected path is
 * saved to settings, and SelectPath expands the tree down to a given path.
 */
using Obrivan.Core;
using Obrivan.Core.DragDropUtil;
using Obrivan.UIComposition.Commanding;
using Obrivan.Utils;
using Obsidian.Properties;
using Obsidian.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Obrivan.CAL.Services;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;

namespace Obsidian.UI.FileExplorer
{
    internal class FileExplorerViewModel : Obrivan.Core.TreeViewModel<System.IO.FileSystemInfo>, IFileExplorerViewModel, INotifyPropertyChanged
    {
        private string _Path;
        /// <summary>
        /// Built once from the property expression and reused by the Path setter, so each change
        /// does not build new event arguments.
        /// </summary>
        public static PropertyChangedEventArgs PathEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<FileExplorerViewModel, string>(_ => _.Path);

        private SoundPlayerService m_soundPlayerService;
        [Service]
        public SoundPlayerService SoundPlayerService
        {
            get { return m_soundPlayerService; }
            set { m_soundPlayerService = value; }
        }

        /// <summary>
        /// SoundPlayerService is not assigned here. Items copy this.SoundPlayerService when
        /// CreateContentItems runs, so it must be set by then.
        /// </summary>
        public FileExplorerViewModel(IObjectInitializationService initSvc)
        {
            AllowMultipleSelection = true;
            FileFilter = b => b.Extension == ".lsu";
            initSvc.Initialize(this);
        }

        /// <summary>
        /// A drag can only start while at least one entry is selected.
        /// </summary>
        public override bool CanExecuteTakeItem(DragDropInfo obj)
        {
            return SelectedValues.Any();
        }

        public override void ExecuteTakeItem(DragDropInfo obj)
        {
            obj.Data = SelectedValues;
        }

        /// <summary>
        /// Walks down from the roots, at each level taking the first child whose FullName is a
        /// case-insensitive prefix of fileName. It stops at the first level with no match. Roots
        /// are Desktop, My Documents, then the drives. For "C:\Users\a\Desktop\x.lsu", if the
        /// Desktop root is "C:\Users\a\Desktop", that root matches before "C:\".
        /// </summary>
        public void SelectPath(string fileName)
        {
            var pathTokens = fileName;
            var _node = Children.Cast<FileExplorerViewModelItem>();
            for (; ; )
            {
                var pathItem = _node.FirstOrDefault(_ => pathTokens.StartsWith(_.Value.FullName, StringComparison.InvariantCultureIgnoreCase));
                if (pathItem == null)
                    break;
                // Each matched node along the path is expanded and selected in turn, from outer to
                // inner.
                pathItem.IsExpanded = pathItem.IsSelected = true;
                _node = pathItem.Items.Cast<FileExplorerViewModelItem>();
            }
        }               

        protected override void OnSelectedItemChanged()
        {
            // A null is stored when nothing is selected.
            Settings.Default.LastSelectedPath = this.SelectedValue.IfNotNull(b => b.FullName, null);
            base.OnSelectedItemChanged();
        }

        /// <summary>
        /// Any exception, such as denied access or a drive that is not ready, gives an empty list,
        /// so that folder shows no children instead of throwing.
        /// </summary>
        private IEnumerable<System.IO.FileSystemInfo> GetFileSystemInfos(System.IO.DirectoryInfo dirInfo)
        {
            try
            {
                return dirInfo.GetFileSystemInfos();
            }
            catch
            {
                return Enumerable.Empty<System.IO.FileSystemInfo>();
            }

        }

        protected override IEnumerable<ViewModelItem> CreateContentItems()
        {
            // Declared as null first so the lambda below can refer to itself and list deeper
            // folders with the same function.
            Func<FileSystemInfo, IEnumerable<ViewModelItem>> getChildren = null;
            // The filter is taken once here. Later changes to FileTypes or FileFilter do not reach
            // this tree until the items are created again.
            var filter = this.FilterFileSystemInfo();
            // Sorting on "is DirectoryInfo" in descending order puts folders (true) before files,
            // and each group is sorted by name.
            getChildren = b => GetFileSystemInfos(b.SafeCast<DirectoryInfo>("The expected type was {0}"))
                     .Where(fi => filter(fi) && !fi.Attributes.HasFlag(System.IO.FileAttributes.Hidden))
                     .OrderByDescending(fi => fi is DirectoryInfo)
                     .ThenBy(fi => fi.Name)
                     .Select(fi => new FileExplorerViewModelItem(fi, this.SoundPlayerService) { Children = fi.IfIs<DirectoryInfo, Func<FileSystemInfo, IEnumerable<ViewModelItem>>>(d => getChildren) });
            // Root entries are not filtered or checked for the Hidden flag. Only their contents
            // are.
            return new[] { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) }
            .Concat(Environment.GetLogicalDrives())
            .Select(b => new System.IO.DirectoryInfo(b))
            .Select(dLetter => new FileExplorerViewModelItem(dLetter, this.SoundPlayerService) { Children = getChildren });
        }

        #region Fields - Properties

        public string Path
        {
            get
            {
                return _Path;
            }
            set
            {
                base.SetProperty(ref _Path, value, PathEventArgs);
            }
        }

        private HashSet<string> m_FileTypesFilter = null;
        public HashSet<string> FileTypes
        {
            get { return m_FileTypesFilter; }
            set { m_FileTypesFilter = value; }
        }

        public Func<FileInfo, bool> FileFilter
        {
            get;
            set;
        }

        /// <summary>
        /// FileTypes takes precedence over FileFilter. Folders always pass, because IfIs falls back
        /// to true for anything that is not a FileInfo. The constructor's default FileFilter uses
        /// an ordinal comparison, so ".LSU" does not match.
        /// </summary>
        protected virtual Func<FileSystemInfo, bool> FilterFileSystemInfo()
        {
            if (FileTypes != null)
                return fsi => fsi.IfIs<FileInfo, bool>(b => FileTypes.Contains(b.Extension), true);
            else if (FileFilter != null)
                return fsi => fsi.IfIs<FileInfo, bool>(b => FileFilter(b), true);
            else
                return fsi => true;
        }

        private ICommand m_DoubleClick;
        public ICommand DoubleClick
        {
            get { return m_DoubleClick; }
            set { m_DoubleClick = value; }
        }

        private FileSystemWatcher m_FsWatcher;
        public FileSystemWatcher FsWatcher
        {
            get { return m_FsWatcher; }
            set { m_FsWatcher = value; }
        }

        #endregion

    }
}
