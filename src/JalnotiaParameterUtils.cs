/*
 * Reads and writes Revit element parameters by trying candidate names in order and using the first
 * one the element has. The status, opening number and opening type readers build on the string
 * reader, so each read returns a string that is empty when nothing is found. Writes use the same
 * lookup and report success as a bool.
 */
using Autodesk.Revit.DB;

namespace JALNOTIA;

public static class JalnotiaParameterUtils
{
    public static Parameter? FindParameter(Element element, params string[] names)
    {
        if (element is null || names is null)
        {
            return null;
        }

        foreach (var name in names)
        {
            // Blank names are skipped rather than passed to LookupParameter.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var parameter = element.LookupParameter(name);
            if (parameter is not null)
            {
                return parameter;
            }
        }

        return null;
    }

    public static string GetString(Element element, params string[] names)
    {
        var parameter = FindParameter(element, names);
        if (parameter is null)
        {
            return "";
        }

        var raw = parameter.AsString();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        // When AsString gives nothing, as on a numeric parameter, the formatted display value is
        // used, or empty if that is null too.
        return parameter.AsValueString() ?? "";
    }

    public static bool TrySetString(Element element, string? value, params string[] names)
    {
        var parameter = FindParameter(element, names);
        if (parameter is null || parameter.IsReadOnly)
        {
            return false;
        }

        try
        {
            if (parameter.StorageType == StorageType.String)
            {
                parameter.Set(value ?? "");
                return true;
            }

            // Integer parameters take only text that int.TryParse reads, such as "12"; other
            // storage types fall through to false.
            if (parameter.StorageType == StorageType.Integer && int.TryParse(value, out var intValue))
            {
                parameter.Set(intValue);
                return true;
            }
        }
        catch
        {
            // An exception from Set is reported as false instead of being thrown on.
            return false;
        }

        return false;
    }

    public static string GetStatus(Element element)
    {
        var value = GetString(element, "JALNOTIA_STATUS", "JALNOTIA_OPENING_STATUS");
        // A missing or blank status reads as NOT REVIEWED, and " open " becomes "OPEN".
        return string.IsNullOrWhiteSpace(value) ? "NOT REVIEWED" : value.Trim().ToUpperInvariant();
    }

    public static string GetOpeningNumber(Element element)
    {
        return GetString(element, "JALNOTIA_OPENING_NUMBER");
    }

    public static string GetOpeningType(Element element)
    {
        return GetString(element, "JALNOTIA_OPENING_TYPE", "JALNOTIA_FAMILY_TYPE");
    }
}
