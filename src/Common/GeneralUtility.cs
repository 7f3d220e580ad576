using System.Runtime.InteropServices;

namespace DRAROTEC.Common.General
{
    public static class GeneralUtility
    {
        /// <summary>
        /// CLIPBRD_E_CANT_OPEN, the error the clipboard gives while another program holds it.
        /// </summary>
        private const uint CLIPBRD_E_CANT_OPEN = 0x800401D0;

        public static bool IsOpenClipboardFailed(COMException exc)
        {
            return (uint)exc.ErrorCode == CLIPBRD_E_CANT_OPEN;
        }
    }
}
