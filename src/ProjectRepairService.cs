using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JALNOTIA
{
    internal class JalnotiaRepairItem
    {
        public string? Name { get; set; }
        public bool Success { get; set; }
        public bool Changed { get; set; }
        public string? Message { get; set; }
    }

    internal class JalnotiaProjectRepairReport
    {
        public List<JalnotiaRepairItem> Items { get; } = new List<JalnotiaRepairItem>();

        public int ChangedCount => Items.Count(x => x.Success && x.Changed);
        public int AlreadyReadyCount => Items.Count(x => x.Success && !x.Changed);
        public int FailedCount => Items.Count(x => !x.Success);

        public bool Success => FailedCount == 0;
    }
    
    internal sealed class JalnotiaFamilyRequirement
    {
        public string? DisplayName { get; set; }
        public string? ExpectedFamilyName { get; set; }
        public string? PackageFileName { get; set; }
    }

    internal static class ProjectRepairService
    {
        private const string OpeningNumberParameter = "JALNOTIA_OPENING_NUMBER";
        private const string SharedParameterGroupName = "JALNOTIA";

        // Keep this GUID stable across versions.
        private static readonly Guid OpeningNumberParameterGuid =
            new Guid("6E1D3D67-736D-4C5B-A08D-6A9A4F2A9101");

        private static readonly JalnotiaFamilyRequirement[] RequiredFamilies =
        {
            new JalnotiaFamilyRequirement
            {
                DisplayName = "Pipe Opening Tag",
                ExpectedFamilyName = "JALNOTIA_PIPE_TAG",
                PackageFileName = "JALNOTIA_PIPE_TAG.rfa"
            },
            new JalnotiaFamilyRequirement
            {
                DisplayName = "Duct Opening Tag",
                ExpectedFamilyName = "JALNOTIA_DUCT_TAG",
                PackageFileName = "JALNOTIA_DUCT_TAG.rfa"
            },
            new JalnotiaFamilyRequirement
            {
                DisplayName = "Generic Opening Tag",
                ExpectedFamilyName = "JALNOTIA_OPENING_TAG",
                PackageFileName = "JALNOTIA_OPENING_TAG.rfa"
            }
        };

        public static JalnotiaProjectRepairReport RepairProject(Document doc)
        {
            var report = new JalnotiaProjectRepairReport();

            if (doc == null)
            {
                report.Items.Add(new JalnotiaRepairItem
                {
                    Name = "Revit Document",
                    Success = false,
                    Changed = false,
                    Message = "No active Revit document."
                });

                return report;
            }

            report.Items.Add(EnsureOpeningNumberParameter(doc));

            foreach (JalnotiaFamilyRequirement requirement in RequiredFamilies)
            {
                report.Items.Add(EnsureFamilyLoaded(doc, requirement));
            }

            return report;
        }

        /// <summary>With inOpenTransaction the binding joins the caller's transaction instead of its own.</summary>
        internal static JalnotiaRepairItem EnsureOpeningNumberParameter(Document doc, bool inOpenTransaction = false)
        {
            var item = new JalnotiaRepairItem
            {
                Name = OpeningNumberParameter
            };

            if (HasProjectParameter(doc, OpeningNumberParameter))
            {
                item.Success = true;
                item.Changed = false;
                item.Message = "Parameter already exists.";
                return item;
            }

            Application app = doc.Application;

            if (app == null)
            {
                item.Success = false;
                item.Changed = false;
                item.Message = "Revit application is unavailable.";
                return item;
            }

            string oldSharedParameterFile = null;
            string tempSharedParameterFile = null;

            try
            {
                oldSharedParameterFile = app.SharedParametersFilename;

                tempSharedParameterFile =
                    CreateTemporarySharedParameterFile();

                app.SharedParametersFilename =
                    tempSharedParameterFile;

                DefinitionFile sharedDefinitionFile =
                    app.OpenSharedParameterFile();

                if (sharedDefinitionFile == null)
                {
                    item.Success = false;
                    item.Changed = false;
                    item.Message = "Revit could not open the temporary JALNOTIA shared parameter file.";
                    return item;
                }

                DefinitionGroup jalnotiaGroup =
                    sharedDefinitionFile.Groups[SharedParameterGroupName];

                if (jalnotiaGroup == null)
                {
                    jalnotiaGroup =
                        sharedDefinitionFile.Groups.Create(
                            SharedParameterGroupName);
                }

                if (jalnotiaGroup == null)
                {
                    item.Success = false;
                    item.Changed = false;
                    item.Message = "JALNOTIA shared parameter group could not be created.";
                    return item;
                }

                Definition definition =
                    jalnotiaGroup.Definitions[OpeningNumberParameter];

                if (definition == null)
                {
                    ExternalDefinitionCreationOptions options =
                        new ExternalDefinitionCreationOptions(
                            OpeningNumberParameter,
                            SpecTypeId.String.Text);

                    options.GUID =
                        OpeningNumberParameterGuid;

                    definition =
                        jalnotiaGroup.Definitions.Create(options);
                }

                if (definition == null)
                {
                    item.Success = false;
                    item.Changed = false;
                    item.Message = "JALNOTIA_OPENING_NUMBER definition could not be created.";
                    return item;
                }

                CategorySet categories =
                    app.Create.NewCategorySet();

                AddCategory(
                    doc,
                    categories,
                    BuiltInCategory.OST_GenericModel);

                AddCategory(
                    doc,
                    categories,
                    BuiltInCategory.OST_PipeCurves);

                AddCategory(
                    doc,
                    categories,
                    BuiltInCategory.OST_DuctCurves);

                InstanceBinding instanceBinding =
                    app.Create.NewInstanceBinding(
                        categories);

                using (Transaction transaction =
                    new Transaction(
                        doc,
                        "JALNOTIA Install Opening Number Parameter"))
                {
                    if (!inOpenTransaction) transaction.Start();

                    bool inserted =
                        doc.ParameterBindings.Insert(
                            definition,
                            instanceBinding,
                            GroupTypeId.IdentityData);

                    if (!inserted)
                    {
                        doc.ParameterBindings.ReInsert(
                            definition,
                            instanceBinding,
                            GroupTypeId.IdentityData);
                    }

                    if (!inOpenTransaction) transaction.Commit();
                }

                if (!HasProjectParameter(
                    doc,
                    OpeningNumberParameter))
                {
                    item.Success = false;
                    item.Changed = false;
                    item.Message = "Revit did not create JALNOTIA_OPENING_NUMBER.";
                    return item;
                }

                item.Success = true;
                item.Changed = true;
                item.Message = "JALNOTIA_OPENING_NUMBER installed successfully.";

                return item;
            }
            catch (Exception ex)
            {
                item.Success = false;
                item.Changed = false;
                item.Message = ex.Message;
                return item;
            }
            finally
            {
                try
                {
                    if (oldSharedParameterFile != null)
                    {
                        app.SharedParametersFilename =
                            oldSharedParameterFile;
                    }
                }
                catch
                {
                }

                TryDeleteFile(tempSharedParameterFile);
            }
        }
        
        private static JalnotiaRepairItem EnsureFamilyLoaded(Document doc, JalnotiaFamilyRequirement requirement)
        {
            var item = new JalnotiaRepairItem
            {
                Name = requirement != null ? requirement.DisplayName : "JALNOTIA Family"
            };

            if (doc == null || requirement == null)
            {
                item.Success = false;
                item.Changed = false;
                item.Message = "Invalid JALNOTIA family requirement.";
                return item;
            }

            try
            {
                Family existingFamily = FindLoadedFamily(doc, requirement);

                if (existingFamily != null)
                {
                    item.Success = true;
                    item.Changed = false;
                    item.Message = "Family is already loaded: " + existingFamily.Name;
                    return item;
                }

                string packagePath = FindPackageFile(requirement.PackageFileName);

                if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                {
                    item.Success = false;
                    item.Changed = false;
                    item.Message =
                        "RFA file was not found.\n\n" +
                        "Expected file:\n" + requirement.PackageFileName + "\n\n" +
                        "JALNOTIA folder:\n" + GetJalnotiaBaseFolder();

                    return item;
                }

                Family loadedFamily = null;

                using (Transaction tx = new Transaction(doc, "JALNOTIA Load Family - " + requirement.DisplayName))
                {
                    tx.Start();
                    doc.LoadFamily(packagePath, out loadedFamily);
                    tx.Commit();
                }

                Family afterLoadFamily = FindLoadedFamily(doc, requirement);

                if (afterLoadFamily == null)
                {
                    item.Success = false;
                    item.Changed = false;
                    item.Message =
                        "Revit could not load the family.\n\n" +
                        "File:\n" + packagePath;

                    return item;
                }

                item.Success = true;
                item.Changed = true;
                item.Message =
                    "Family loaded successfully.\n\n" +
                    "File:\n" + requirement.PackageFileName + "\n\n" +
                    "Revit Family:\n" + afterLoadFamily.Name;

                return item;
            }
            catch (Exception ex)
            {
                item.Success = false;
                item.Changed = false;
                item.Message = ex.Message;
                return item;
            }
        }

        private static Family FindLoadedFamily(Document doc, JalnotiaFamilyRequirement requirement)
        {
            if (doc == null || requirement == null)
            {
                return null;
            }

            string expected = NormalizeName(requirement.ExpectedFamilyName);
            string fileName = NormalizeName(Path.GetFileNameWithoutExtension(requirement.PackageFileName));

            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                IEnumerable<Family> families = collector.OfClass(typeof(Family)).Cast<Family>();

                foreach (Family family in families)
                {
                    if (family == null)
                    {
                        continue;
                    }

                    string familyName = NormalizeName(family.Name);

                    if (string.Equals(familyName, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return family;
                    }

                    if (string.Equals(familyName, fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return family;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static string FindPackageFile(string packageFileName)
        {
            if (string.IsNullOrWhiteSpace(packageFileName))
            {
                return null;
            }

            string baseFolder = GetJalnotiaBaseFolder();

            if (string.IsNullOrWhiteSpace(baseFolder) || !Directory.Exists(baseFolder))
            {
                return null;
            }

            string directPath = Path.Combine(baseFolder, packageFileName);

            if (File.Exists(directPath))
            {
                return directPath;
            }

            string familiesDirectPath = Path.Combine(baseFolder, "Families", packageFileName);

            if (File.Exists(familiesDirectPath))
            {
                return familiesDirectPath;
            }

            try
            {
                string[] files = Directory.GetFiles(baseFolder, "*.rfa", SearchOption.AllDirectories);

                foreach (string file in files)
                {
                    if (string.Equals(Path.GetFileName(file), packageFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return file;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static string GetJalnotiaBaseFolder()
        {
            try
            {
                string assemblyPath = Assembly.GetExecutingAssembly().Location;

                if (string.IsNullOrWhiteSpace(assemblyPath))
                {
                    return string.Empty;
                }

                return Path.GetDirectoryName(assemblyPath) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string result = value.Trim();

            if (result.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(0, result.Length - 4);
            }

            return result.Trim();
        }

        private static bool HasProjectParameter(Document doc, string parameterName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return false;
            }

            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                iterator.Reset();

                while (iterator.MoveNext())
                {
                    Definition definition = iterator.Key;

                    if (definition == null)
                    {
                        continue;
                    }

                    if (string.Equals(
                        definition.Name,
                        parameterName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static void AddCategory(
            Document doc,
            CategorySet categorySet,
            BuiltInCategory builtInCategory)
        {
            if (doc == null || categorySet == null)
            {
                return;
            }

            try
            {
                Category category =
                    Category.GetCategory(doc, builtInCategory);

                if (category != null)
                {
                    categorySet.Insert(category);
                }
            }
            catch
            {
            }
        }

        private static string CreateTemporarySharedParameterFile()
        {
            string tempFolder = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                SharedParameterGroupName,
                "Temp");

            Directory.CreateDirectory(tempFolder);

            string fileName =
                "JALNOTIA_SharedParameters_" +
                Guid.NewGuid().ToString("N") +
                ".txt";

            string filePath =
                Path.Combine(
                    tempFolder,
                    fileName);

            string content =
                "# This is a Revit shared parameter file.\r\n" +
                "# Do not edit manually.\r\n" +
                "*META\tVERSION\tMINVERSION\r\n" +
                "META\t2\t1\r\n" +
                "*GROUP\tID\tNAME\r\n" +
                "GROUP\t1\tJALNOTIA\r\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n";

            File.WriteAllText(
                filePath,
                content,
                System.Text.Encoding.ASCII);

            return filePath;
        }

        private static void TryDeleteFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }
    }
}
