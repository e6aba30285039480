using System.Runtime.InteropServices;

namespace Eltanex.AppKit
{
    internal static partial class ExplorerFolderPicker
    {
        /// <summary>
        /// The shell's File Open dialog COM class, which Choose creates and uses as IFileOpenDialog.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogCom { }
    }
}
