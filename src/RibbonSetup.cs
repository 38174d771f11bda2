/*
 * Builds the add-in's Revit ribbon: one tab with six panels, each filled with large buttons or
 * with stacks of two or three small buttons bound to command classes in this assembly. Each button
 * gets an availability class by full type name: either the one given or, by default, the
 * license-only check. The setup, account and about commands are the exception and get none. Icons
 * are looked up per size, first as embedded WPF resources and then as files beside the assembly,
 * and are re-created at 96 DPI before use. File lookup and load errors are reported in dialogs
 * rather than thrown.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JALNOTIA
{
    public static class RibbonSetup
    {
        public static void CreateRibbon(UIControlledApplication application)
        {
            try
            {
                // Any exception from creating the tab, such as one raised when a tab of this name
                // already exists, is swallowed so that the panels are still added.
                application.CreateRibbonTab("JALNOTIA");
            }
            catch
            {
            }

            // Every PushButtonData points at this assembly's file, so each command class and
            // availability class is resolved from it by full name.
            var assemblyPath = Assembly.GetExecutingAssembly().Location;

            // Nothing from here on catches errors, so a failure while creating panels or buttons
            // aborts startup through the catch block in App.
            var projectPanel = application.CreateRibbonPanel("JALNOTIA", "Project");
            var createPanel = application.CreateRibbonPanel("JALNOTIA", "Create");
            var tagsViewsPanel = application.CreateRibbonPanel("JALNOTIA", "Tags & Views");
            var reviewPanel = application.CreateRibbonPanel("JALNOTIA", "Review");
            var displayPanel = application.CreateRibbonPanel("JALNOTIA", "Display");
            var qualityPanel = application.CreateRibbonPanel("JALNOTIA", "Quality");

            // ProjectSetup has no availability type and is excluded by RequiresJalnotiaLicense, so
            // its enablement does not depend on the license.
            SetButtonImage(
                AddButton(
                    projectPanel,
                    "ProjectSetup",
                    "Project\nSetup",
                    assemblyPath,
                    typeof(ProjectSetupCommand),
                    "Check and repair the JALNOTIA project configuration."),
                "ProjectSetup.png");

            // CloudSync passes no availability type, so it falls back to the license-only check
            // rather than the coordination check.
            SetButtonImage(
                AddButton(
                    projectPanel,
                    "CloudSync",
                    "Cloud\nSync",
                    assemblyPath,
                    typeof(JalnotiaCloudSyncCommand),
                    "Connect this model to an JALNOTIA Cloud project and manually upload or download opening lifecycle updates."),
                "CloudSync.png");

            // Account and About are secondary commands; stacking them prevents a large blank gap under Project Setup.
            AddStackedButtons(
                projectPanel,
                assemblyPath,
                Spec("Account", "Account", typeof(AccountCommand), "Account.png", "JALNOTIA account, license and permissions."),
                Spec("About", "About", typeof(AboutCommand), "About.png", "JALNOTIA version and diagnostics."));

            // Coordination availability disables this button for family documents, when no
            // document is open, and for documents whose stored metadata marks a structural review.
            SetButtonImage(
                AddButton(
                    createPanel,
                    "CreateOpeningsFromLinks",
                    "Create\nOpenings",
                    assemblyPath,
                    typeof(PlacePenetrationRequestsCommand),
                    "Create Pipe/Duct opening requests from linked MEP crossings in the active view.",
                    typeof(JalnotiaCoordinationCommandAvailability)),
                "CreateOpenings.png");

            AddStackedButtons(
                createPanel,
                assemblyPath,
                Spec("ScanOpenings", "Scan Openings", typeof(ScanOpeningsCommand), "ScanOpenings.png", "Scan JALNOTIA openings visible in the active view.", typeof(JalnotiaCoordinationCommandAvailability)),
                Spec("AutoNumber", "Auto Number", typeof(AutoNumberCommand), "AutoNumber.png", "Automatically number openings from left to right.", typeof(JalnotiaCoordinationCommandAvailability)));

            AddStackedButtons(
                createPanel,
                assemblyPath,
                Spec("ModelDisciplines", "Model Disciplines", typeof(ConfigureModelDisciplinesCommand), "ProjectSetup.png", "Choose Related Discipline for each linked source model. Settings are saved in this project.", typeof(JalnotiaCoordinationCommandAvailability)),
                Spec("FillOpeningDisciplines", "Fill Discipline", typeof(FillOpeningDisciplinesCommand), "ScanOpenings.png", "Fill empty Related Discipline on selected automatic openings, or automatic openings in the active view, from their saved source models.", typeof(JalnotiaCoordinationCommandAvailability)));

            SetButtonImage(
                AddButton(
                    tagsViewsPanel,
                    "PlaceTags",
                    "Place\nTags",
                    assemblyPath,
                    typeof(PlaceTagsCommand),
                    "Create missing opening tags in the active view.",
                    typeof(JalnotiaCoordinationCommandAvailability)),
                "PlaceTags.png");

            // This button and Arrange Dimensions take their icons from
            // JalnotiaDimensionOptionsWindow.CreateIcon instead of an image file; CreateIcon is
            // called separately for each image slot.
            var dimensionButton = AddButton(
                    tagsViewsPanel,
                    "JalnotiaOpeningDimensions",
                    "Automatic\nDimensions",
                    assemblyPath,
                    typeof(JalnotiaOpeningDimensionsCommand),
                    "Create verified opening-center dimensions, then arrange them automatically in the active view. Valid dimensions awaiting arrangement are kept and reported.\nיצירה וסידור אוטומטיים של מידות למרכזי פתחים.",
                    typeof(JalnotiaCoordinationCommandAvailability));
            dimensionButton.LargeImage = JalnotiaDimensionOptionsWindow.CreateIcon();
            dimensionButton.Image = JalnotiaDimensionOptionsWindow.CreateIcon();

            var arrangeButton = AddButton(
                    tagsViewsPanel,
                    "JalnotiaArrangeDimensions",
                    "Arrange\nDimensions",
                    assemblyPath,
                    typeof(JalnotiaArrangeDimensionsCommand),
                    "Combine eligible JALNOTIA dimensions into running chains and arrange them in the active view. Originals remain if conversion fails. Select JALNOTIA dimensions for a smaller batch, or clear the selection for the whole view. Manual-only selection does not arrange the whole view.\nאיחוד מידות JALNOTIA מתאימות לשרשראות וסידורן. המקור נשמר בכשל; מידות ידניות אינן מוזזות.",
                    typeof(JalnotiaCoordinationCommandAvailability));
            arrangeButton.LargeImage = JalnotiaDimensionOptionsWindow.CreateIcon();
            arrangeButton.Image = JalnotiaDimensionOptionsWindow.CreateIcon();

            SetButtonImage(
                AddButton(
                    tagsViewsPanel,
                    "JalnotiaArrangeViewTags",
                    "Arrange\nView",
                    assemblyPath,
                    typeof(ArrangeViewJalnotiaTagsCommand),
                    "Arrange eligible JALNOTIA tags in the active view with measured label envelopes and orthogonal leaders; report crowding and view/scale suggestions.",
                    typeof(JalnotiaCoordinationCommandAvailability)),
                "ArrangeTags.png");

            // Prepare Sheet likewise uses an icon produced in code, by JalnotiaPrintSheetWindow.
            var prepareSheetButton = AddButton(
                    tagsViewsPanel,
                    "JalnotiaPrepareOpeningSheet",
                    "Prepare\nSheet",
                    assemblyPath,
                    typeof(JalnotiaPrepareOpeningSheetCommand),
                    "Find safe empty cuts, preview numbered 1:25 regions, and create a new variable-length sheet from an existing title block. Originals are preserved.",
                    typeof(JalnotiaCoordinationCommandAvailability));
            prepareSheetButton.LargeImage = JalnotiaPrintSheetWindow.CreateIcon();
            prepareSheetButton.Image = JalnotiaPrintSheetWindow.CreateIcon();

            SetButtonImage(
                AddButton(
                    reviewPanel,
                    "Pending",
                    "Submit\nReview",
                    assemblyPath,
                    typeof(PendingOpeningsCommand),
                    "Submit selected openings for review. In this local workflow the stored status is PENDING.",
                    typeof(JalnotiaCoordinationCommandAvailability)),
                "SubmitReview.png");

            // Opening Manager passes no availability type, so unlike Submit Review above it stays
            // enabled under structural review.
            SetButtonImage(
                AddButton(
                    reviewPanel,
                    "OpeningManager",
                    "Opening\nManager",
                    assemblyPath,
                    typeof(OpeningManagerCommand),
                    "Open the central opening list, filter by level and status, review and locate openings."),
                "OpeningManager.png");

            // The three review decisions use the structural-review check, so they are enabled only
            // in documents whose metadata marks a structural review, the opposite of the
            // coordination buttons.
            AddStackedButtons(
                reviewPanel,
                assemblyPath,
                Spec("Approve", "Approve", typeof(ApproveOpeningsCommand), "Approve.png", "Mark selected openings as APPROVED.", typeof(JalnotiaStructuralReviewCommandAvailability)),
                Spec("RequestChanges", "Request Change", typeof(RequestChangesCommand), "RequestChange.png", "Return submitted openings to the coordinator with a required review note.", typeof(JalnotiaStructuralReviewCommandAvailability)),
                Spec("Reject", "Reject", typeof(RejectOpeningsCommand), "Reject.png", "Mark selected openings as REJECTED.", typeof(JalnotiaStructuralReviewCommandAvailability)));

            // Mixed stack: Review View and Lifecycle Info use the license-only default, while
            // Initialize uses the coordination check, so under structural review only the first
            // two stay enabled.
            AddStackedButtons(
                reviewPanel,
                assemblyPath,
                Spec("JalnotiaReviewView", "Review View", typeof(CreateJalnotiaReviewViewCommand), "ReviewView.png", "Create clean/context review views or architectural/structural opening views with explicit host classification and background selection."),
                Spec("LifecycleInfo", "Lifecycle Info", typeof(OpeningLifecycleInfoCommand), "LifecycleInfo.png", "Show JALNOTIA ID, revision, status and audit details for selected openings."),
                Spec("InitializeExisting", "Initialize", typeof(InitializeExistingOpeningsCommand), "Initialize.png", "Initialize existing Pipe/Duct opening markers without changing geometry.", typeof(JalnotiaCoordinationCommandAvailability)));

            // The Display buttons need only the license, so the color and focus commands remain
            // usable during structural review.
            AddStackedButtons(
                displayPanel,
                assemblyPath,
                Spec("ColorOpenings", "Color Status", typeof(ColorOpeningsCommand), "ColorStatus.png", "Color openings by review status."),
                Spec("ClearColors", "Clear Colors", typeof(ClearOpeningColorsCommand), "ClearColors.png", "Remove JALNOTIA color overrides from the active view."));

            AddStackedButtons(
                displayPanel,
                assemblyPath,
                Spec("OpeningsFocus", "Openings Focus", typeof(OpeningsFocusCommand), "OpeningsFocus.png", "Hide service links while keeping structure and architecture visible."),
                Spec("ResetOpeningsFocus", "Reset Focus", typeof(ResetOpeningsFocusCommand), "ResetFocus.png", "Restore only links hidden by JALNOTIA Openings Focus."));

            // Find Duplicates and the Quality stack take no availability type, so they need only
            // the license.
            SetButtonImage(
                AddButton(
                    qualityPanel,
                    "FindDuplicateOpenings",
                    "Find\nDuplicates",
                    assemblyPath,
                    typeof(DuplicateOpeningsCommand),
                    "Find duplicate openings, pipes and ducts visible in the active view."),
                "FindDuplicates.png");

            AddStackedButtons(
                qualityPanel,
                assemblyPath,
                Spec("FilterOpenings", "Filter Status", typeof(FilterOpeningsCommand), "FilterStatus.png", "Filter openings according to review status."),
                Spec("ResetFilter", "Reset Filter", typeof(ResetFilterCommand), "ResetFilter.png", "Reset JALNOTIA temporary filters in the active view."),
                Spec("Statistics", "Statistics", typeof(StatisticsCommand), "Statistics.png", "Show opening statistics for the active view."));
        }

        /// <summary>
        /// An omitted availabilityType stays null, which makes CreateButtonData apply the license
        /// default.
        /// </summary>
        private static RibbonButtonSpec Spec(string internalName, string text, Type commandType, string icon, string toolTip, Type availabilityType = null)
        {
            return new RibbonButtonSpec
            {
                InternalName = internalName,
                Text = text,
                CommandType = commandType,
                Icon = icon,
                ToolTip = toolTip,
                AvailabilityType = availabilityType
            };
        }

        /// <summary>
        /// Mirrors the availability rule in AddButton for stacked items, so a command gets the same
        /// enablement whether it is a large button or part of a stack.
        /// </summary>
        private static PushButtonData CreateButtonData(RibbonButtonSpec spec, string assemblyPath)
        {
            var buttonData = new PushButtonData(spec.InternalName, spec.Text, assemblyPath, spec.CommandType.FullName);

            if (spec.AvailabilityType != null)
            {
                buttonData.AvailabilityClassName = spec.AvailabilityType.FullName;
            }
            else if (RequiresJalnotiaLicense(spec.CommandType))
            {
                buttonData.AvailabilityClassName = typeof(JalnotiaLicensedCommandAvailability).FullName;
            }

            return buttonData;
        }

        /// <summary>
        /// Revit stacks hold two or three items, so other counts are rejected before anything is
        /// added. Tooltips and icons are applied afterwards to the returned buttons, matched to
        /// specs by index.
        /// </summary>
        private static IList<RibbonItem> AddStackedButtons(
            RibbonPanel panel,
            string assemblyPath,
            params RibbonButtonSpec[] specs)
        {
            if (specs == null || (specs.Length != 2 && specs.Length != 3))
                throw new ArgumentException("A Revit stack requires two or three buttons.");

            var stackedItems = specs.Length == 2
                ? panel.AddStackedItems(
                    CreateButtonData(specs[0], assemblyPath),
                    CreateButtonData(specs[1], assemblyPath))
                : panel.AddStackedItems(
                    CreateButtonData(specs[0], assemblyPath),
                    CreateButtonData(specs[1], assemblyPath),
                    CreateButtonData(specs[2], assemblyPath));

            // Bounded by both counts; items that are not PushButton are skipped and get no tooltip
            // or icon.
            for (var i = 0; i < stackedItems.Count && i < specs.Length; i++)
            {
                if (stackedItems[i] is PushButton stackedButton)
                {
                    stackedButton.ToolTip = specs[i].ToolTip;
                    SetButtonImage(stackedButton, specs[i].Icon);
                }
            }

            return stackedItems;
        }

        /// <summary>
        /// Returns null if the added item is not a PushButton, and SetButtonImage accepts that null
        /// and does nothing.
        /// </summary>
        private static PushButton AddButton(
            RibbonPanel panel,
            string internalName,
            string text,
            string assemblyPath,
            Type commandType,
            string toolTip,
            Type availabilityType = null)
        {
            var buttonData = new PushButtonData(
                internalName,
                text,
                assemblyPath,
                commandType.FullName);

            if (availabilityType != null)
            {
                buttonData.AvailabilityClassName = availabilityType.FullName;
            }
            else if (RequiresJalnotiaLicense(commandType))
            {
                buttonData.AvailabilityClassName = typeof(JalnotiaLicensedCommandAvailability).FullName;
            }

            var button = panel.AddItem(buttonData) as PushButton;

            if (button != null)
                button.ToolTip = toolTip;

            return button;
        }

        /// <summary>
        /// Exempt commands get no availability class, so they keep Revit's default availability and
        /// do not depend on the license cache.
        /// </summary>
        private static bool RequiresJalnotiaLicense(Type commandType)
        {
            return commandType != typeof(ProjectSetupCommand)
                && commandType != typeof(AccountCommand)
                && commandType != typeof(AboutCommand);
        }

        /// <summary>
        /// Loads the 32- and 16-pixel variants separately and, when only one exists, uses it for
        /// both slots; for example, with only a 16-pixel image, LargeImage and Image both get it.
        /// When neither loads, the button keeps whatever image it already had.
        /// </summary>
        private static void SetButtonImage(PushButton button, string fileName)
        {
            if (button == null)
                return;

            try
            {
                var largeIcon = LoadIconFromFile(fileName, 32);
                var smallIcon = LoadIconFromFile(fileName, 16);

                if (largeIcon == null && smallIcon == null)
                    return;

                button.LargeImage = largeIcon ?? smallIcon;
                button.Image = smallIcon ?? largeIcon;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(
                    "JALNOTIA - Icon Error",
                    "Icon:\n" + fileName + "\n\nError:\n" + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the size-specific name by inserting 16 or 32 before the extension, so "About.png"
        /// at 16 pixels becomes "About16.png". The lookup order is the embedded resource, then the
        /// Resources and assembly folders under the sized name, then the same two folders under the
        /// plain name. The first existing file wins.
        /// </summary>
        private static ImageSource LoadIconFromFile(string fileName, int pixelSize)
        {
            try
            {
                var extension = Path.GetExtension(fileName);
                var nativeFileName = Path.GetFileNameWithoutExtension(fileName)
                    + (pixelSize <= 16 ? "16" : "32")
                    + extension;

                var embedded = LoadEmbeddedIcon(nativeFileName, pixelSize);
                if (embedded != null)
                    return embedded;

                var assemblyFolder = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);

                if (string.IsNullOrWhiteSpace(assemblyFolder))
                    return null;

                var resourcesNativePath = Path.Combine(
                    assemblyFolder,
                    "Resources",
                    nativeFileName);

                var rootNativePath = Path.Combine(
                    assemblyFolder,
                    nativeFileName);

                var resourcesLegacyPath = Path.Combine(
                    assemblyFolder,
                    "Resources",
                    fileName);

                var rootLegacyPath = Path.Combine(
                    assemblyFolder,
                    fileName);

                string iconPath = null;
                foreach (var candidate in new[]
                {
                    resourcesNativePath,
                    rootNativePath,
                    resourcesLegacyPath,
                    rootLegacyPath
                })
                {
                    if (File.Exists(candidate))
                    {
                        iconPath = candidate;
                        break;
                    }
                }

                // A missing file shows a dialog and returns null, so a button with no image files
                // at all raises two dialogs, one per size.
                if (string.IsNullOrWhiteSpace(iconPath))
                {
                    TaskDialog.Show(
                        "JALNOTIA - Icon Error",
                        "Icon file was not found:\n\nNative resources path:\n"
                        + resourcesNativePath
                        + "\n\nLegacy resources path:\n"
                        + resourcesLegacyPath);

                    return null;
                }

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards; Freeze makes the image immutable and usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(iconPath, UriKind.Absolute);
                // Setting both decode dimensions scales the source to exactly pixelSize by
                // pixelSize, whatever its own size or aspect ratio.
                image.DecodePixelWidth = pixelSize;
                image.DecodePixelHeight = pixelSize;
                image.EndInit();
                image.Freeze();
                return NormalizeIconDpi(image);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("JALNOTIA - Icon Error", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Looks for a WPF resource compiled into this assembly under Resources/ through a pack
        /// URI. A missing resource, whether reported as null or as an exception, yields null, so
        /// LoadIconFromFile falls back to files without showing a dialog.
        /// </summary>
        private static ImageSource LoadEmbeddedIcon(string nativeFileName, int pixelSize)
        {
            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var uri = new Uri(
                    "pack://application:,,,/" + assemblyName + ";component/Resources/" + nativeFileName,
                    UriKind.Absolute);

                var resource = Application.GetResourceStream(uri);
                if (resource == null || resource.Stream == null)
                    return null;

                // OnLoad is needed here because the stream is disposed as soon as this block
                // exits; without it, the bitmap could read from a closed stream.
                using (resource.Stream)
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = resource.Stream;
                    image.DecodePixelWidth = pixelSize;
                    image.DecodePixelHeight = pixelSize;
                    image.EndInit();
                    image.Freeze();
                    return NormalizeIconDpi(image);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the decoded pixels into a new bitmap stamped with 96 DPI, so WPF shows it at its
        /// pixel size. A 32-pixel image saved at 72 DPI would otherwise be drawn about 43 units
        /// wide.
        /// </summary>
        private static ImageSource NormalizeIconDpi(BitmapSource source)
        {
            if (source == null)
                return null;

            // Stride is the number of bytes per row, rounded up to whole bytes: 32 pixels at 32
            // bits per pixel give (1024 + 7) / 8 = 128 bytes, so the buffer for 32 rows is 4096
            // bytes.
            var stride = (source.PixelWidth * source.Format.BitsPerPixel + 7) / 8;
            var pixels = new byte[stride * source.PixelHeight];
            source.CopyPixels(pixels, stride, 0);

            // Format and palette are carried over unchanged, so indexed images keep their colors.
            var normalized = BitmapSource.Create(
                source.PixelWidth,
                source.PixelHeight,
                96,
                96,
                source.Format,
                source.Palette,
                pixels,
                stride);

            normalized.Freeze();
            return normalized;
        }

        /// <summary>
        /// Data holder for one stacked button; a null AvailabilityType selects the license default
        /// unless the command is exempt.
        /// </summary>
        private sealed class RibbonButtonSpec
        {
            public string InternalName;
            public string Text;
            public Type CommandType;
            public string Icon;
            public string ToolTip;
            public Type AvailabilityType;
        }
    }
}
