using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ValriTor.Windows
{
    /// <summary>
    /// Gets the Windows shell's thumbnail of a file (the picture Explorer shows) as a Bitmap of
    /// DesiredSize. It needs the Windows shell: elsewhere GetThumbNail throws, and the caller logs
    /// that.
    /// </summary>
    internal class ThumbTool
    {
        public Size DesiredSize { get; set; } = new Size(96, 96);

        public Bitmap GetThumbNail(string path)
        {
            Guid factoryId = typeof(IShellItemImageFactory).GUID;
            int hr = SHCreateItemFromParsingName(path, IntPtr.Zero, ref factoryId, out IShellItemImageFactory factory);
            Marshal.ThrowExceptionForHR(hr);
            try
            {
                // 0 (SIIGBF_RESIZETOFIT) lets the shell pick a thumbnail, else the file's icon.
                Marshal.ThrowExceptionForHR(factory.GetImage(new NativeSize { Width = DesiredSize.Width, Height = DesiredSize.Height }, 0, out IntPtr hBitmap));
                try
                {
                    return Image.FromHbitmap(hBitmap);
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(factory);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize
        {
            public int Width;
            public int Height;
        }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            [PreserveSig]
            int GetImage(NativeSize size, int flags, out IntPtr phbm);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItemImageFactory factory);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
