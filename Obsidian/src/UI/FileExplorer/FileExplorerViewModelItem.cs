using Obrivan.Core;
using Obrivan.UIComposition.Commanding;
using Obrivan.Utils;
using Microsoft.Win32;
using Obsidian.Services;
using System.IO;
using System.Windows;
using IO = System.IO;

namespace Obsidian.UI.FileExplorer
{
    /// <summary>
    /// A tree node for one file or folder. It shows the entry's Name and a shell-derived icon, and
    /// offers a command that plays the file.
    /// </summary>
    public class FileExplorerViewModelItem : Obrivan.Core.TreeViewModelItem<System.IO.FileSystemInfo>
    {
        private SoundPlayerService m_SoundPlayerService; 
        public FileExplorerViewModelItem(System.IO.FileSystemInfo value, SoundPlayerService soundPlayerService)
            : base(value)
        {
            this.SoundPlayerService = soundPlayerService;
        }

        public override string Header
        {
            get
            {
                return base.Value.Name;
            }
        }

        /// <summary>
        /// IsSoundFile is true for every file, so every file gets the lsu resource icon. Folders
        /// take the other branch.
        /// </summary>
        public System.Windows.Media.ImageSource Icon
        {
            get
            {
                if (IsSoundFile)
                {
                    return IconFileTypeExtractor.ToImageSource(Resources.UserMessages.lsu);

                }
                else
                {
                    // A drive root (Parent == null) uses its own name, for example "C:\", as the
                    // icon key. Any other folder uses ".", which GetIcon maps to the generic
                    // closed-folder icon.
                    var ext = this.Value.IfIs<IO.DirectoryInfo, string>(b => b.Parent == null ? b.Name : ".") ??
                        this.Value.IfIs<IO.FileInfo, string>(b => b.Extension);
                    return IconFileTypeExtractor.GetIcon(ext);
                }
            }
        }

        /// <summary>
        /// A new command is built on each read. It can run only for files and plays the file's full
        /// path.
        /// </summary>
        public IManagedCommand PlaySound
        {
            get
            {
                return new ManagedCommand
                {
                    CanExecuteHandler = _ => IsSoundFile,
                    ExecuteHandler = _ => SoundPlayerService.Play(this.Value.FullName)
                };
            }
        }

        #region Properties

        public SoundPlayerService SoundPlayerService
        {
            get { return m_SoundPlayerService; }
            set { m_SoundPlayerService = value; }
        }

        public bool IsSoundFile
        {
            get
            {
                return Value is IO.FileInfo;
            }
        }

        #endregion
    }
}
