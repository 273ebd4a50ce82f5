/*
 * View model for a file explorer that is both a tree and a list of file system entries, filtered
 * by path, file types and a predicate.
 */
using Obrivan.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;

namespace Obsidian.UI.FileExplorer
{
    public interface IFileExplorerViewModel : ITreeViewModel<FileSystemInfo>, IListViewModel<FileSystemInfo>, INotifyPropertyChanged
    {
        String Path { get; set; }

        HashSet<String> FileTypes { get; set; }

        Func<FileInfo, bool> FileFilter { get; set; }

        ICommand DoubleClick { get; set; }
    }
}
