// Stand-in for WinForms' MessageBox (System.Windows.Forms), which has no runtime on Linux.
// Show writes caption and text to standard error and answers OK.
using System;

namespace System.Windows.Forms
{
    public enum MessageBoxButtons { OK }

    public enum MessageBoxIcon { Error }

    public enum DialogResult { OK }

    public static class MessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Console.Error.WriteLine(caption + ": " + text);
            return DialogResult.OK;
        }
    }
}
