namespace System.Windows.Forms
{
    /// <summary>
    /// Declared in System.Windows.Forms so the Program.cs call resolves here, with no generated
    /// configuration.
    /// </summary>
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // SystemAware scaling uses one DPI per session; on other monitors the window is
            // bitmap-stretched.
#if NETCOREAPP
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
