using System.Drawing;
using CyteRix.Properties;

namespace CyteRix.DragDropV2
{
    /// <summary>The drag-and-drop dialog's images: blank placeholders, as in Resources.</summary>
    public static class DragDropResources
    {
        public static Icon uploadArrow { get { return Resources.fileIcon32; } }
        public static Bitmap tick { get { return Resources.blank(16); } }
    }
}
