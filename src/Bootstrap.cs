using System;
using System.IO;
using System.Windows.Forms;

namespace Launcher
{
    public static class Bootstrap
    {
        // The launcher's own folder, without a trailing slash: the client lives in Tefor/v.N below it.
        public static readonly string DirectoryRoot = Path.GetDirectoryName(typeof(Bootstrap).Assembly.Location);

        [STAThread]
        public static void Main()
        {
            Application.Run(new UpdaterForm());
        }
    }
}
