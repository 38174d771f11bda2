/*
 * Holds the opening-creation choices: which MEP source models and system kinds supply elements,
 * which host models and wall/floor categories receive openings, which wall types count, and the
 * clearance added to each opening. Defaults builds a starting selection from the available model
 * choices. The Includes methods answer per-element filter questions, and the sizing methods turn a
 * source size in feet into an opening size. Validate returns the first problem message, or null,
 * and Describe expects a selection that has passed it, because it indexes the per-model
 * dictionaries directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JALNOTIA
{
    internal sealed class OpeningCreationOptions
    {
        /// <summary>
        /// A wall pipe is treated as vertical once the absolute Z component of its unit axis
        /// reaches this value.
        /// </summary>
        internal const double MinimumVerticalComponent = 0.984807753;
        public readonly HashSet<string> SourceModels = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> HostModels = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<OpeningSourceKind> SourceKinds = new HashSet<OpeningSourceKind>();
        /// <summary>
        /// IncludesHost needs a model both in HostModels and here with the kind in its set.
        /// Validate rejects a host model with no entry or an empty set.
        /// </summary>
        public readonly Dictionary<string, HashSet<OpeningTargetKind>> HostCategories =
            new Dictionary<string, HashSet<OpeningTargetKind>>(StringComparer.Ordinal);
        public readonly Dictionary<string, HashSet<string>> SelectedWallTypes =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Duct and tray values are clearance per side, so ExtraMm doubles them. Pipe and conduit
        /// values are added once to the whole diameter.
        /// </summary>
        public double DuctSideMm = 50.0;
        public double PipeDiameterExtraMm = 50.8;
        public double TraySideMm = 50.0;
        public double ConduitDiameterExtraMm = 50.8;

        public static OpeningCreationOptions Defaults(IEnumerable<OpeningCreationModelChoice> models)
        {
            var options = new OpeningCreationOptions();
            // Every source kind starts selected.
            foreach (OpeningSourceKind kind in Enum.GetValues(typeof(OpeningSourceKind))) options.SourceKinds.Add(kind);
            foreach (var model in models.Where(x => x.Available))
            {
                // The "ACTIVE" key is skipped here and also refused by IncludesSource and
                // Validate, so it cannot act as an MEP source.
                if (model.HasSystems && model.Key != "ACTIVE")
                    options.SourceModels.Add(model.Key);
                if (model.HasHosts)
                {
                    options.HostModels.Add(model.Key);
                    // Each host model starts with walls and structural floors and with every wall
                    // type it offers.
                    options.HostCategories.Add(model.Key,
                        new HashSet<OpeningTargetKind>() { OpeningTargetKind.Wall, OpeningTargetKind.StructuralFloor });
                    options.SelectedWallTypes.Add(model.Key,
                        new HashSet<string>(model.WallTypes.Select(type => type.Key), StringComparer.Ordinal));
                }
            }
            return options;
        }

        public bool IncludesSource(string model, OpeningSourceKind kind)
        {
            return model != "ACTIVE" && SourceModels.Contains(model) && SourceKinds.Contains(kind);
        }

        public bool IncludesHost(string model, OpeningTargetKind kind)
        {
            HashSet<OpeningTargetKind> kinds;
            return HostModels.Contains(model) && HostCategories.TryGetValue(model, out kinds) && kinds.Contains(kind);
        }

        public bool IncludesWallType(string model, string typeKey)
        {
            HashSet<string> keys;
            return IncludesHost(model, OpeningTargetKind.Wall) &&
                SelectedWallTypes.TryGetValue(model, out keys) && keys.Contains(typeKey);
        }

        public double ExtraMm(OpeningSourceKind kind)
        {
            switch (kind)
            {
                // With the default 50 mm per side, a duct gets 100 mm in total.
                case OpeningSourceKind.Duct: return 2.0 * DuctSideMm;
                case OpeningSourceKind.CableTray: return 2.0 * TraySideMm;
                case OpeningSourceKind.Conduit: return ConduitDiameterExtraMm;
                default: return PipeDiameterExtraMm;
            }
        }

        public double OpeningDimensionFeet(double sourceFeet, OpeningSourceKind kind)
        {
            // Dividing by 304.8 converts millimetres to feet, so a 1 ft duct becomes 1 + 100/304.8
            // ≈ 1.328 ft.
            return sourceFeet + ExtraMm(kind) / 304.8;
        }

        public double PipeOpeningDiameterFeet(double sourceDiameterFeet, double insulationThicknessFeet)
        {
            if (double.IsNaN(sourceDiameterFeet) || double.IsInfinity(sourceDiameterFeet) ||
                sourceDiameterFeet <= 0 || double.IsNaN(insulationThicknessFeet) ||
                double.IsInfinity(insulationThicknessFeet) || insulationThicknessFeet < 0)
                throw new ArgumentOutOfRangeException("insulationThicknessFeet",
                    "Pipe diameter and insulation thickness must be valid model lengths.");
            // Insulation counts on both sides before the pipe clearance is added. For example, a
            // 0.5 ft pipe with 0.1 ft insulation gives 0.7 + 50.8/304.8 = 0.7 + 1/6 ≈ 0.867 ft.
            double diameter = OpeningDimensionFeet(sourceDiameterFeet + 2.0 * insulationThicknessFeet,
                OpeningSourceKind.Pipe);
            // The result is checked again because a changed PipeDiameterExtraMm could make the sum
            // non-finite or non-positive.
            if (double.IsNaN(diameter) || double.IsInfinity(diameter) || diameter <= 0)
                throw new ArgumentOutOfRangeException("sourceDiameterFeet",
                    "The insulated opening diameter is not finite and positive.");
            return diameter;
        }

        public static bool SkipVerticalWallPipe(OpeningSourceKind kind, bool isWall, double unitAxisZ)
        {
            // Only pipes hosted in walls can be skipped. Ducts, trays, conduits and floor hosts
            // always pass.
            if (kind != OpeningSourceKind.Pipe || !isWall) return false;
            // The small tolerance above 1 allows for rounding in a normalized axis, while larger
            // values show that the caller did not normalize.
            if (double.IsNaN(unitAxisZ) || double.IsInfinity(unitAxisZ) || Math.Abs(unitAxisZ) > 1.000000001)
                throw new ArgumentOutOfRangeException("unitAxisZ",
                    "The pipe axis must be normalized in host-model coordinates.");
            return Math.Abs(unitAxisZ) >= MinimumVerticalComponent;
        }

        /// <summary>
        /// The checks run in a fixed order and return on the first failure, so the user sees one
        /// message at a time.
        /// </summary>
        public string Validate(IList<OpeningCreationModelChoice> models)
        {
            if (SourceModels.Count == 0 || SourceKinds.Count == 0) return "Select at least one MEP source model and one system category.";
            if (HostModels.Count == 0) return "Select at least one host model and one wall/floor category.";
            if (HostModels.Any(key => !HostCategories.ContainsKey(key) || HostCategories[key].Count == 0))
                return "Select at least one wall/floor category for each selected host model.";
            if (SourceModels.Any(key => key == "ACTIVE" ||
                    !models.Any(x => x.Key == key && x.Available && x.HasSystems)))
                return "A selected MEP source model is unavailable in the active view.";
            if (HostModels.Any(key => !models.Any(x => x.Key == key && x.Available && x.HasHosts)))
                return "A selected host model is unavailable in the active view.";
            // Only models whose walls are included are checked for wall types.
            foreach (var model in models.Where(x => IncludesHost(x.Key, OpeningTargetKind.Wall)))
            {
                HashSet<string> keys;
                // A model that offers no wall types may keep an empty selection. A model that
                // offers some needs at least one, and a missing dictionary entry always fails.
                if (!SelectedWallTypes.TryGetValue(model.Key, out keys) ||
                    (model.WallTypes.Count > 0 && keys.Count == 0))
                    return "Choose at least one wall type for " + model.Name + ", or uncheck Walls for that model.";
                // This rejects a saved type key that the model no longer lists.
                if (keys.Any(key => !model.WallTypes.Any(type => type.Key == key)))
                    return "A selected wall type is unavailable in " + model.Name + ".";
            }
            // This uses the same 0 to 10000 mm range as TryParseMm, so parsed values always pass
            // this check.
            foreach (double value in new[] { DuctSideMm, PipeDiameterExtraMm, TraySideMm, ConduitDiameterExtraMm })
                if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 10000)
                    return "Enter a clearance between 0 and 10000 mm in every size field.";
            return null;
        }

        public static bool TryParseMm(string text, out double value)
        {
            // A comma becomes a decimal point, so "12,5" parses as 12.5. Thousands separators are
            // not allowed, and a negative number parses but then fails the range test.
            return double.TryParse((text ?? "").Trim().Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) &&
                !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= 10000;
        }

        /// <summary>
        /// Returns true when every saved host key was found in the scan, including when nothing was
        /// saved.
        /// </summary>
        public static bool CoversSavedHosts(IEnumerable<string> savedHosts, IEnumerable<string> scannedHosts)
        {
            var scanned = new HashSet<string>(scannedHosts, StringComparer.Ordinal);
            return savedHosts.All(scanned.Contains);
        }

        public string Describe(IList<OpeningCreationModelChoice> models)
        {
            // Names follow the order of the models list, not the order of the set, and keys with
            // no matching model are left out.
            Func<HashSet<string>, string> names = keys => string.Join("; ",
                models.Where(x => keys.Contains(x.Key)).Select(x => x.Name));
            return "MEP models: " + names(SourceModels) + "\nHost models: " + names(HostModels) +
                "\nSystems: " + string.Join(", ", SourceKinds.OrderBy(x => x)) + "\nHost categories: " +
                string.Join("; ", models.Where(x => HostModels.Contains(x.Key)).Select(x =>
                    x.Name + " [" + string.Join(", ", HostCategories[x.Key].OrderBy(kind => kind)) + "]")) +
                "\nWall types: " + string.Join("; ", models.Where(x => IncludesHost(x.Key, OpeningTargetKind.Wall)).Select(x =>
                    x.Name + " [" + SelectedWallTypes[x.Key].Count + "/" + x.WallTypes.Count + " selected]")) +
                "\nClearances (mm): duct +" + DuctSideMm.ToString("0.###", CultureInfo.InvariantCulture) +
                " per side; pipe +" + PipeDiameterExtraMm.ToString("0.###", CultureInfo.InvariantCulture) +
                " total diameter; tray +" + TraySideMm.ToString("0.###", CultureInfo.InvariantCulture) +
                " per side; conduit +" + ConduitDiameterExtraMm.ToString("0.###", CultureInfo.InvariantCulture) +
                " total diameter.";
        }

        public string DescribeWallTypes(IList<OpeningCreationModelChoice> models)
        {
            // Gives one line per model with walls included, listing each chosen type by name and
            // key.
            return string.Join("\n", models.Where(model => IncludesHost(model.Key, OpeningTargetKind.Wall))
                .Select(model => model.Name + ": " + string.Join("; ", model.WallTypes.Where(type => IncludesWallType(model.Key, type.Key)).Select(type => type.Name + " [" + type.Key + "]"))));
        }
    }
}
