namespace Chat2Client
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// The ids that travel with a WM_COPYDATA string.
    /// </summary>
    public enum MSG_Const
    {
        CopyDataMsg_cmdlineStr = 1
    }

    /// <summary>
    /// Sends a string with an id to another window in a WM_COPYDATA message (74), and reads it
    /// back in the receiving window's WndProc. The string travels as UTF-16 on both sides.
    /// </summary>
    public class CopyDataCls
    {
        public const int WM_COPYDATA = 74;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        public void SendString2(IntPtr from, IntPtr to, int id, string str)
        {
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = (IntPtr)id;
            cds.cbData = str.Length * 2;
            cds.lpData = Marshal.StringToHGlobalUni(str);
            try
            {
                // SendMessage returns once the receiving window has handled the message
                SendMessage(to, WM_COPYDATA, from, ref cds);
            }
            finally
            {
                Marshal.FreeHGlobal(cds.lpData);
            }
        }

        public void GetStringAndId(ref Message m, ref int id, ref string str)
        {
            COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
            id = (int)cds.dwData;
            str = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2);
        }
    }
}
