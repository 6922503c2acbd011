/*
 * Reads the ribbon XML and the button image from the assembly's manifest resources again on each
 * property get.
 */
using System.Drawing;
using System.IO;

namespace Velritix.Ixrinor
{
    // The add-in's embedded files: the ribbon that SpaceClaim reads, and the buttons' image.
    static class Resource
    {
        public static string Ribbon
        {
            get
            {
                using (var reader = new StreamReader(typeof(Resource).Assembly.GetManifestResourceStream("Velritix.Ixrinor.Ribbon.xml")))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static Image Export
        {
            get
            {
                // Not disposed: Image.FromStream needs its stream open for as long as the image is
                // used.
                return Image.FromStream(typeof(Resource).Assembly.GetManifestResourceStream("Velritix.Ixrinor.Export.png"));
            }
        }
    }
}
