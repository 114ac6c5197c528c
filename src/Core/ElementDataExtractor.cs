/*
 * Builds an ExportPayload from the model. Extract takes the definition's categories in order and
 * collects each category's elements through CategoryService. It drops elements that fail the
 * optional text filter and reads each chosen column through ParameterAccessor into an ElementRow.
 * Each category becomes one SheetData, and all sheets share the same columns list. Progress is
 * reported before and after each category.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Reads the chosen parameters of every element of the chosen categories into an
    /// <see cref="ExportPayload"/>, one sheet per category.
    /// </summary>
    public sealed class ElementDataExtractor
    {
        private readonly Document _doc;

        public ElementDataExtractor(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        public ExportPayload Extract(LinkDefinition definition, List<ParameterDescriptor> columns, Action<int, int, string> progress)
        {
            var payload = new ExportPayload
            {
                Definition = definition,
                DocumentTitle = _doc.Title,
                DocumentPath = _doc.PathName,
                ExportedUtc = DateTime.UtcNow,
            };

            // One set of sheet names for the whole workbook, so two categories never share a name.
            var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null or empty key means no filter. Text that Deserialize rejects also gives null,
            // so an unreadable filter key filters nothing.
            ParameterKey filterKey = string.IsNullOrEmpty(definition.FilterParameterKey)
                ? null
                : ParameterKey.Deserialize(definition.FilterParameterKey);

            int done = 0;
            foreach (long categoryId in definition.CategoryIds)
            {
                Category category = Category.GetCategory(_doc, RevitCompat.MakeId(categoryId));
                // A category the document cannot find still gets a sheet, named after its numeric
                // id.
                string categoryName = category != null ? category.Name : categoryId.ToString();
                // progress gets the number of finished categories, the total and a status text;
                // done rises only after a sheet is added.
                progress?.Invoke(done, definition.CategoryIds.Count, Strings.StatusReadingCategory(categoryName));

                var sheet = new SheetData
                {
                    CategoryId = categoryId,
                    SheetName = CategoryService.ToSheetName(categoryName, usedSheetNames),
                    Columns = columns,
                };

                // Each category gets its own collector, narrowed to the active view when
                // ActiveViewOnly is set.
                foreach (Element element in CategoryService.BuildCollector(_doc, new[] { categoryId }, definition.ActiveViewOnly))
                {
                    // Filtering happens before the row is built, so a dropped element reads none
                    // of its columns.
                    if (filterKey != null && !Matches(element, filterKey, definition.FilterContains)) continue;

                    var row = new ElementRow
                    {
                        UniqueId = element.UniqueId,
                        ElementId = RevitCompat.IdValue(element.Id),
                        CategoryName = categoryName,
                        FamilyAndType = DescribeType(_doc.GetElement(element.GetTypeId())),
                    };
                    // Cells are keyed by the serialized key, the same text as the workbook's key
                    // row, so an import can find them again.
                    foreach (ParameterDescriptor column in columns)
                        row.Values[column.Key.Serialize()] = Read(element, column.Key);
                    sheet.Rows.Add(row);
                }

                payload.Sheets.Add(sheet);
                progress?.Invoke(++done, definition.CategoryIds.Count, Strings.StatusCategoryDone(categoryName));
            }

            return payload;
        }

        /// <summary>"Family : Type" for an element type, the name of any other element, "" for null.</summary>
        public static string DescribeType(Element type)
        {
            if (type == null) return string.Empty;
            // For example, a type of family "Single-Flush" named "0915 x 2134mm" gives
            // "Single-Flush : 0915 x 2134mm".
            return type is ElementType elementType ? elementType.FamilyName + " : " + elementType.Name : type.Name;
        }

        private object Read(Element element, ParameterKey key)
        {
            // Host picks the element or its type according to the key's scope, and ReadForExcel
            // turns what Find returns into a cell value.
            return ParameterAccessor.ReadForExcel(ParameterAccessor.Find(ParameterAccessor.Host(_doc, element, key.Scope), key));
        }

        private bool Matches(Element element, ParameterKey filterKey, string contains)
        {
            // This is a case-insensitive substring test on the value's text. A null or empty
            // FilterContains matches every element, because IndexOf of "" is 0.
            return ParameterAccessor.ToText(Read(element, filterKey))
                .IndexOf(contains ?? string.Empty, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
