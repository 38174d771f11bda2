// Stand-in of the host's API (RevitAPI): dimension styles.
namespace Autodesk.Revit.DB
{
    public partial class DimensionType : ElementType
    {
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
    }
}
