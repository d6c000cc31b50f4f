/*
 * Extracts the text of legacy binary Excel workbooks through NPOI's HSSF model, including sheet
 * names, cell comments, and headers and footers.
 */
using System;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Extractor;

namespace TormeRa.Readers
{
    public class LegacyExcelReader : IFileReader
    {
        private readonly Action<string, string> _logError;

        public LegacyExcelReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return fileExtension.Equals("xls", StringComparison.OrdinalIgnoreCase);
        }

        public string ReadText(string filePath)
        {
            try
            {
                using (var fs = File.OpenRead(filePath))
                {
                    var workbook = new HSSFWorkbook(fs);
                    try
                    {
                        // FormulasNotResults = false makes formula cells contribute their cached
                        // results rather than the formula text.
                        var extractor = new ExcelExtractor(workbook)
                        {
                            IncludeSheetNames = true,
                            IncludeCellComments = true,
                            IncludeHeaderFooter = true,
                            FormulasNotResults = false
                        };
                        var text = extractor.Text;
                        // A workbook whose extracted text is blank returns null, the same result
                        // as a logged failure.
                        return string.IsNullOrWhiteSpace(text) ? null : text;
                    }
                    finally
                    {
                        // Close runs in the finally block so the workbook is released even if
                        // extraction throws; the file stream is closed by the outer using.
                        workbook.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }
    }
}
