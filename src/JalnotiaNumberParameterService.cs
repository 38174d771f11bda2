using Autodesk.Revit.DB;

namespace JALNOTIA
{
    internal static class JalnotiaNumberParameterService
    {
        /// <summary>
        /// Makes sure JALNOTIA_OPENING_NUMBER is bound, as Project Setup's repair does, but inside
        /// the caller's open transaction. The message tells what was done or why it failed.
        /// </summary>
        internal static bool EnsureParameter(Document doc, Autodesk.Revit.ApplicationServices.Application app, out string status)
        {
            var item = ProjectRepairService.EnsureOpeningNumberParameter(doc, true);
            status = item.Message ?? "";
            return item.Success;
        }
    }
}
