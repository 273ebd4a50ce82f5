/*
 * Each time the DataContext changes, the view picks a starting location and passes it to a
 * FileExplorerViewModel context through SelectPath. The location is the saved LastSelectedPath
 * setting, or the entry assembly's file path when that setting is null or empty.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Obrivan.Utils;
using Obsidian.Properties;

namespace Obsidian.UI.FileExplorer
{
    /// <summary>
    /// Interaction logic for FileExplorerView.xaml
    /// </summary>
    public partial class FileExplorerView : System.Windows.Controls.UserControl , IFileExplorerView
    {
        public FileExplorerView()
        {
            InitializeComponent();
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(FileExplorerView_DataContextChanged);
        }
        private void FileExplorerView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The fallback is the executable's full file path, not its folder.
            var path = (Settings.Default.LastSelectedPath.IsNullOrEmpty()) 
                ? Assembly.GetEntryAssembly().Location 
                : Settings.Default.LastSelectedPath;

            this.DataContext.IfIs((FileExplorerViewModel _) => { _.SelectPath(path); });
        }
    }
}
