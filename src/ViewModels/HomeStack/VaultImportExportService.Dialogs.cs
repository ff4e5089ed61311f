using Microsoft.Win32;

namespace Obdavex.ViewModels.HomeStack
{
    public static partial class VaultImportExportService
    {
        /// <summary>Asks for a file to import; null when cancelled.</summary>
        public static string ChooseImportFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import items",
                CheckFileExists = true,
                Filter = "Import files|*.csv;*.json;*.txt;*.zip|All files|*.*"
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>Asks where to save an export in the given format ("CSV", "JSON", "TXT" or "ZIP"); null when cancelled.</summary>
        public static string ChooseExportFile(string format)
        {
            string extension = (format ?? "json").ToLowerInvariant();
            var dialog = new SaveFileDialog
            {
                Title = "Export items",
                FileName = "obdavex-export." + extension,
                DefaultExt = "." + extension,
                Filter = format + " files|*." + extension,
                OverwritePrompt = true
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
