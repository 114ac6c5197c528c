using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Il risultato (sezione Body della TableData) di un <see cref="ViewSchedule"/> Revit — esattamente
    /// quello che la Schedule View mostra all'utente, con campi/ordine/filtri/raggruppamenti/formule
    /// già applicati da Revit: nessuna ricostruzione a mano.
    /// </summary>
    public sealed class ScheduleTable
    {
        /// <summary>Element.Id dello schedule.</summary>
        public long ScheduleId { get; set; }

        /// <summary>Element.Name corrente dello schedule.</summary>
        public string ScheduleName { get; set; }

        /// <summary>Titolo letto dalla prima cella della sezione Header (stesso testo che la
        /// Schedule View mostra come intestazione), o il nome dello schedule.</summary>
        public string Title { get; set; }

        /// <summary>Titolo del documento attivo al momento dell'estrazione.</summary>
        public string DocumentTitle { get; set; }

        public DateTime ExtractedUtc { get; set; }

        /// <summary>Intestazioni delle colonne.</summary>
        public List<string> Columns { get; set; }

        /// <summary>Righe dati (sezione Body) — solo il testo delle celle.</summary>
        public List<string[]> Rows { get; set; }

        /// <summary>Righe dati del body prima dell'eventuale limite maxRows, escluse le righe
        /// tutte vuote lette (l'UI mostra "mostrate x di y").</summary>
        public int TotalRowCount { get; set; }

        /// <summary>True se il limite maxRows ha escluso righe del body.</summary>
        public bool Truncated { get; set; }

        public ScheduleTable()
        {
            Columns = new List<string>();
            Rows = new List<string[]>();
            ExtractedUtc = DateTime.UtcNow;
        }

        public int ColumnCount { get { return Columns.Count; } }
    }

    /// <summary>
    /// Estrae una <see cref="ScheduleTable"/> dalla TableData di uno schedule.
    /// </summary>
    public sealed class ScheduleTableExtractor
    {
        private readonly Document _doc;
        /// <summary>
        /// Counted by loop position and reported only when that row is kept. A blank row at a
        /// multiple of 200 therefore skips that report.
        /// </summary>
        private const int ProgressEvery = 200;

        public ScheduleTableExtractor(Document doc)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            _doc = doc;
        }

        /// <summary>
        /// Legge il body della TableData già filtrato/ordinato/formattato da Revit e lo converte in
        /// <see cref="ScheduleTable"/>, senza conversioni manuali dei valori.
        ///
        /// <paramref name="maxRows"/>: se &gt; 0 limita la lettura alle prime N righe dati (il totale
        /// resta in <see cref="ScheduleTable.TotalRowCount"/>/<see cref="ScheduleTable.Truncated"/>);
        /// 0 = tutte. <paramref name="progress"/> riceve l'avanzamento sulle righe effettivamente
        /// lette; <paramref name="isCancelled"/> interrompe la lettura.
        /// </summary>
        public ScheduleTable Extract(ViewSchedule schedule, int maxRows = 0,
                                     Action<int, int, string> progress = null, Func<bool> isCancelled = null)
        {
            if (schedule == null) throw new ArgumentNullException("schedule");

            ScheduleTable table = new ScheduleTable
            {
                ScheduleId = RevitCompat.IdValue(schedule.Id),
                ScheduleName = schedule.Name,
                Title = ReadTitle(schedule),
                DocumentTitle = _doc.Title,
                ExtractedUtc = DateTime.UtcNow,
            };

            TableSectionData body = GetBody(schedule);
            // A missing or empty body returns the table with no columns or rows and TotalRowCount
            // 0.
            if (body == null) return table;

            int rowCount = SafeRowCount(body);
            int colCount = SafeColumnCount(body);
            if (rowCount <= 0 || colCount <= 0) return table;

            // Intestazioni dal Definition (ColumnHeading delle colonne visibili), verificate sul
            // numero reale di colonne del body (vedi ResolveColumns).
            List<string> declared = ScheduleService.GetVisibleFields(schedule).Select(f => f.ColumnHeading).ToList();
            // Declared headings come from the visible fields. ResolveColumns uses them only if
            // their count matches the body's columns, and it moves firstDataRow past any heading
            // rows.
            int firstDataRow;
            table.Columns = ResolveColumns(schedule, declared, rowCount, colCount, out firstDataRow);

            // Rows before firstDataRow are headings, not data. For example, 12 body rows with 2
            // heading rows give 10 data rows.
            int totalDataRows = Math.Max(0, rowCount - firstDataRow);
            table.TotalRowCount = totalDataRows;

            // A maxRows of 0 or less reads everything. For example, maxRows 100 with 250 data rows
            // gives limit 100 and Truncated true.
            int limit = maxRows > 0 ? Math.Min(maxRows, totalDataRows) : totalDataRows;
            table.Truncated = limit < totalDataRows;

            // Blank rows are only found among the rows actually read, so rows past the limit still
            // count toward TotalRowCount.
            for (int r = 0; r < limit; r++)
            {
                if (isCancelled != null && isCancelled()) break;
                int row = firstDataRow + r;
                // Every row has colCount cells, with blank cells as empty strings, so rows always
                // line up with Columns.
                string[] cells = new string[colCount];
                for (int c = 0; c < colCount; c++)
                    cells[c] = CellText(schedule, row, c);
                // Le righe tutte vuote (righe separatrici di Revit) sono escluse sia dalle righe sia
                // dal conteggio.
                if (cells.All(string.IsNullOrWhiteSpace)) table.TotalRowCount--;
                else
                {
                    table.Rows.Add(cells);
                    if (progress != null && (r + 1) % ProgressEvery == 0)
                        progress(r + 1, limit, ScheduleStrings.StatusReadingSchedule(schedule.Name));
                }
            }
            // Reports limit of limit even after a cancel.
            if (progress != null)
                progress(limit, limit, ScheduleStrings.StatusScheduleRead(schedule.Name, table.Rows.Count));
            return table;
        }

        private static TableSectionData GetBody(ViewSchedule schedule)
        {
            try
            {
                TableData data = schedule.GetTableData();
                return data == null ? null : data.GetSectionData(SectionType.Body);
            }
            catch
            {
                return null;
            }
        }

        private static int SafeRowCount(TableSectionData body)
        {
            try { return body.NumberOfRows; } catch { return 0; }
        }

        private static int SafeColumnCount(TableSectionData body)
        {
            try { return body.NumberOfColumns; } catch { return 0; }
        }

        /// <summary>
        /// Titolo dello schedule = testo della prima cella della sezione Header, lo stesso che la
        /// Schedule View disegna come titolo della tabella. Cade su <see cref="Element.Name"/> se la
        /// cella è vuota o illeggibile.
        /// </summary>
        private static string ReadTitle(ViewSchedule schedule)
        {
            try
            {
                // Header cell (0,0) holds the title text. A blank cell or a throw falls back to
                // the schedule name.
                string text = schedule.GetCellText(SectionType.Header, 0, 0);
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }
            catch
            {
                // handled: header section not present (title-less schedule).
            }
            return schedule.Name;
        }

        /// <summary>
        /// Intestazioni delle colonne: quelle dichiarate dal Definition se il loro numero coincide con
        /// le colonne del body; altrimenti il testo della prima riga del body se non è tutta vuota
        /// (e quella riga non conta più come dati), altrimenti "Column 1..N".
        /// </summary>
        private static List<string> ResolveColumns(ViewSchedule schedule, List<string> declared, int bodyRows, int bodyColumns, out int firstDataRow)
        {
            firstDataRow = 0;

            // Declared headings are used only when their count equals the body's columns and is
            // non-zero. Several leading rows that repeat them are all skipped; if every row
            // matches, no data rows remain.
            if (declared.Count == bodyColumns && bodyColumns > 0)
            {
                // Le righe iniziali del body che ripetono le intestazioni dichiarate sono
                // intestazioni, non dati: vengono saltate.
                while (firstDataRow < bodyRows && LooksLikeHeaderRow(schedule, firstDataRow, bodyColumns, declared))
                    firstDataRow++;
                return Normalise(declared);
            }

            // Conteggi diversi fra body e Definition: la prima riga del body fa da intestazione se
            // contiene testo.
            if (bodyRows > 0)
            {
                List<string> fromBody = new List<string>(bodyColumns);
                for (int c = 0; c < bodyColumns; c++)
                    fromBody.Add(CellText(schedule, 0, c));

                // A first row with any text is taken as headings and dropped from the data. An
                // all-blank first row stays as data.
                if (fromBody.Any(t => !string.IsNullOrWhiteSpace(t)))
                {
                    firstDataRow = 1;
                    return Normalise(fromBody);
                }
            }

            // Last fallback when nothing gives headings: Column 1 to Column N.
            return Normalise(Enumerable.Range(1, bodyColumns).Select(i => "Column " + i).ToList());
        }

        /// <summary>
        /// La riga è un'intestazione se c'è almeno un'intestazione dichiarata non vuota e ognuna di
        /// esse coincide (case-insensitive) con il testo della cella nella stessa colonna.
        /// </summary>
        private static bool LooksLikeHeaderRow(ViewSchedule schedule, int row, int columnCount, List<string> headers)
        {
            int nonEmptyCount = 0;
            int matching = 0;
            for (int c = 0; c < columnCount; c++)
            {
                string header = (headers[c] ?? string.Empty).Trim();
                string text = CellText(schedule, row, c).Trim();
                // Columns whose declared heading is blank are ignored. If all are blank, the row
                // never counts as a heading row.
                if (header.Length == 0) continue;
                nonEmptyCount++;
                // Case-insensitive under the current culture, with surrounding spaces trimmed on
                // both sides.
                if (string.Equals(text, header, StringComparison.CurrentCultureIgnoreCase)) matching++;
            }
            return nonEmptyCount > 0 && matching == nonEmptyCount;
        }

        private static List<string> Normalise(List<string> headers)
        {
            List<string> result = new List<string>(headers.Count);
            for (int i = 0; i < headers.Count; i++)
            {
                string h = (headers[i] ?? string.Empty).Trim();
                // A blank heading gets its 1-based position, so ["", "Level"] becomes ["Column 1",
                // "Level"].
                result.Add(h.Length > 0 ? h : ("Column " + (i + 1)));
            }
            return result;
        }

        private static string CellText(ViewSchedule schedule, int row, int column)
        {
            // Null or unreadable cells read as empty, so they count as blank.
            try { return schedule.GetCellText(SectionType.Body, row, column) ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
