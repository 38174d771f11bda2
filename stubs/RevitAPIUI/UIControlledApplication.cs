// Stand-in of the host's API (RevitAPIUI): the application an add-in gets at startup.
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        /// <summary>The host makes one per loaded add-in; its id comes from the add-in's manifest.</summary>
        public UIControlledApplication(Application application, Guid addInId)
        {
            ControlledApplication = new ControlledApplication(application);
            ActiveAddInId = new AddInId(addInId);
        }

        public ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; }
    }
}
