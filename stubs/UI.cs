// Stand-ins for the vendor's UI components (the folder browser, handed on to Windows Forms'
// FolderBrowserDialog) and its resource strings.
using System.Windows.Forms;

namespace CalroVex.UIComponents
{
    public class TAFolderBrowser
    {
        public string SelectedDirectory { get; private set; }

        public DialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                var result = dialog.ShowDialog();
                SelectedDirectory = dialog.SelectedPath;
                return result;
            }
        }
    }
}

namespace CalroVex.ThermalResources.Properties
{
    public static class Resources
    {
        public static string InstrumentNotIdle => "The instrument is not idle. Wait until the current run ends.";
    }
}
