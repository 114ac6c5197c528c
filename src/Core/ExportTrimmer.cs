using System.Linq;
using DalviRo.Licensing;

namespace ParameterExchange.Core
{
    /// <summary>Cuts an export down to the rows an <see cref="ExportAllowance"/> lets it write.</summary>
    public static class ExportTrimmer
    {
        /// <summary>
        /// A copy holding only the first allowance.Allowed rows over all sheets, in order; sheets,
        /// columns and metadata are kept. The payload passed in stays whole.
        /// </summary>
        public static ExportPayload Trim(ExportPayload payload, ExportAllowance allowance)
        {
            var trimmed = new ExportPayload
            {
                Definition = payload.Definition,
                DocumentTitle = payload.DocumentTitle,
                DocumentPath = payload.DocumentPath,
                ExportedUtc = payload.ExportedUtc,
            };

            int left = allowance.Allowed;
            foreach (SheetData sheet in payload.Sheets)
            {
                var rows = sheet.Rows.Take(left).ToList();
                left -= rows.Count;
                trimmed.Sheets.Add(new SheetData
                {
                    CategoryId = sheet.CategoryId,
                    SheetName = sheet.SheetName,
                    Columns = sheet.Columns,
                    Rows = rows,
                });
            }
            return trimmed;
        }
    }
}
