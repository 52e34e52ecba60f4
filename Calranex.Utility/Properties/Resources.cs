// The splash screen's images, embedded in the library. The art is missing: both are blank
// placeholders of the right size (x_24 24x24, database_search_128 128x128).
using System.Drawing;

namespace SplashScreenNoCancel.Properties
{
    internal static class Resources
    {
        internal static Bitmap x_24 => Load("x_24.png");

        internal static Bitmap database_search_128 => Load("database_search_128.png");

        private static Bitmap Load(string pName)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("SplashScreenNoCancel.Properties." + pName));
        }
    }
}
