/*
 * Summarizes a Revit document's elements by category and derives what an export needs for each
 * category. GetPopulatedCategories counts non-type elements per model or annotation category,
 * optionally only those in the active view, and sorts the result by name. BuildCollector rebuilds
 * an element query over the same scope from raw category ids. ToSheetName makes an Excel-valid,
 * unique sheet name, checked against a set of names the caller keeps between calls.
 */
using Autodesk.Revit.DB;

namespace ParameterExchange.Core;

// One entry per category that has at least one model or annotation element.
public sealed class CategoryInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int ElementCount { get; set; }
    /// <summary>
    /// Holds the raw category id cast to the enum, so it equals a named BuiltInCategory member only
    /// when the id is one of them.
    /// </summary>
    public BuiltInCategory BuiltIn { get; set; }
}

public static class CategoryService
{
    public static List<CategoryInfo> GetPopulatedCategories(Document doc, bool activeViewOnly)
    {
        var counts = new Dictionary<long, int>();

        // Passing the active view's id limits the collector to elements visible in that view; type
        // elements are excluded in both branches.
        var collector = activeViewOnly
            ? new FilteredElementCollector(doc, doc.ActiveView.Id).WhereElementIsNotElementType()
            : new FilteredElementCollector(doc).WhereElementIsNotElementType();

        foreach (var e in collector)
        {
            var cat = e.Category;
            if (cat == null) continue;
            var t = cat.CategoryType;
            if (t != CategoryType.Model && t != CategoryType.Annotation) continue;

            var id = RevitCompat.IdValue(cat.Id);
            counts[id] = counts.TryGetValue(id, out var c) ? c + 1 : 1;
        }

        var result = new List<CategoryInfo>(counts.Count);
        foreach (var kv in counts)
        {
            var cat = Category.GetCategory(doc, RevitCompat.MakeId(kv.Key));
            if (cat == null) continue;
            result.Add(new CategoryInfo
            {
                Id = kv.Key,
                Name = cat.Name,
                ElementCount = kv.Value,
                BuiltIn = (BuiltInCategory)kv.Key,
            });
        }

        return result.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // Element collector for the given categories. Element types are excluded.
    public static FilteredElementCollector BuildCollector(Document doc, System.Collections.Generic.IEnumerable<long> categoryIds, bool activeViewOnly)
    {
        var ids = categoryIds.Select(RevitCompat.MakeId).ToList();
        var collector = activeViewOnly
            ? new FilteredElementCollector(doc, doc.ActiveView.Id)
            : new FilteredElementCollector(doc);

        collector = collector.WhereElementIsNotElementType();
        // One id uses the single-category filter. With no ids no category filter is applied at
        // all, so every non-type element in scope is collected.
        if (ids.Count == 1)
            collector = collector.OfCategoryId(ids[0]);
        else if (ids.Count > 1)
            collector = collector.WherePasses(new ElementMulticategoryFilter(ids));

        return collector;
    }

    // Excel sheet name rules: max 31 chars, none of: : \ / ? * [ ]
    // Deduplicated because two categories can produce the same truncated name.
    public static string ToSheetName(string categoryName, ICollection<string> used)
    {
        const string invalid = ":\\/?*[]";
        var chars = categoryName.Select(c => invalid.Contains(c) ? '-' : c).ToArray();
        var baseName = new string(chars);
        if (baseName.Length > 31) baseName = baseName.Substring(0, 31);

        var name = baseName;
        var n = 2;
        while (used.Contains(name))
        {
            var suffix = $"~{n++}";
            // Shortens the base so that name plus suffix still fits in 31 characters: a
            // 31-character base keeps its first 29 characters with "~2" and 28 with "~10". The
            // counter rises until the name is not in used, by that collection's own comparison.
            name = baseName.Substring(0, Math.Min(baseName.Length, 31 - suffix.Length)) + suffix;
        }
        used.Add(name);
        return name;
    }
}
