/*
 * Serves two bitmaps from the assembly's embedded resources through one shared ResourceManager;
 * each property looks its image up by name on every read and casts it to Bitmap.
 */
using System.Drawing;
using System.Resources;

namespace Launcher.Properties
{
    // The images that the designer code reads, from Resources.resx beside this file.
    internal static class Resources
    {
        internal static ResourceManager ResourceManager { get; } = new ResourceManager("Launcher.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap tools_sprite
        {
            // If no resource has this name, GetObject returns null, so the property returns null
            // rather than throwing.
            get { return (Bitmap)ResourceManager.GetObject("tools_sprite"); }
        }

        internal static Bitmap UpdateFormProgressBar
        {
            get { return (Bitmap)ResourceManager.GetObject("UpdateFormProgressBar"); }
        }
    }
}
