/*
 * Code-behind for a dialog window implementing IDeviceInformationView; it only loads its
 * XAML-defined layout when constructed.
 */
using Obrivan.Core;

namespace Obsidian.UI.DeviceInformation
{
    /// <summary>
    /// Interaction logic for DeviceInformationView.xaml
    /// </summary>
    public partial class DeviceInformationView : DialogWindow, IDeviceInformationView
    {
        public DeviceInformationView()
        {
            InitializeComponent();
        }
    }
}
