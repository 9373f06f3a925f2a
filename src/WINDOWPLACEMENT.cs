using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace CharTracker
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order to match the native structure.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }
}
