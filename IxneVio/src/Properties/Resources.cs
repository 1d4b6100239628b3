using System.Drawing;
using System.IO;

namespace IxneVio.Properties
{
    /// <summary>
    /// The program's two resources, embedded by the project file under these names.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] GalrorenPlusInstaller
        {
            get
            {
                using (var stream = Open("GalrorenPlusInstaller.exe"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }

        internal static Icon icon => new Icon(Open("icon.ico"));

        static Stream Open(string name) => typeof(Resources).Assembly.GetManifestResourceStream("IxneVio.Properties." + name);
    }
}
