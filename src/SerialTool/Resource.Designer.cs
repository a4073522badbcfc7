using System.Drawing;
using System.Resources;

namespace SerialTool
{
    /// <summary>
    /// The strongly typed class of Resource.resx: the images that MessageBoxEx draws.
    /// </summary>
    internal class Resource
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("SerialTool.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap close_normal
        {
            get { return (Bitmap)ResourceManager.GetObject("close_normal"); }
        }

        internal static Bitmap close_hover
        {
            get { return (Bitmap)ResourceManager.GetObject("close_hover"); }
        }

        internal static Bitmap close_press
        {
            get { return (Bitmap)ResourceManager.GetObject("close_press"); }
        }

        internal static Bitmap normal
        {
            get { return (Bitmap)ResourceManager.GetObject("normal"); }
        }
    }
}
