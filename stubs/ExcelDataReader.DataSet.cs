// Stand-in for the NuGet package ExcelDataReader.DataSet, which the registry does not serve. It holds
// only what ReadExcel calls: the AsDataSet extension on IExcelDataReader, with
// ExcelDataSetConfiguration.ConfigureDataTable and ExcelDataTableConfiguration.UseHeaderRow. Every
// sheet, in order, becomes one DataTable: a row per sheet row, a column per sheet column.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// When true, the first row of a sheet names the columns instead of becoming a data row.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            DataSet result = new DataSet();
            do
            {
                ExcelDataTableConfiguration tableConfiguration = null;
                if (configuration != null && configuration.ConfigureDataTable != null)
                {
                    tableConfiguration = configuration.ConfigureDataTable(reader);
                }
                bool headerRow = tableConfiguration != null && tableConfiguration.UseHeaderRow;

                DataTable table = new DataTable(reader.Name);
                for (int col = 0; col < reader.FieldCount; col++)
                {
                    table.Columns.Add("Column" + col, typeof(object));
                }
                while (reader.Read())
                {
                    if (headerRow)
                    {
                        for (int col = 0; col < reader.FieldCount; col++)
                        {
                            if (reader.GetValue(col) != null) table.Columns[col].ColumnName = reader.GetValue(col).ToString();
                        }
                        headerRow = false;
                        continue;
                    }
                    DataRow row = table.NewRow();
                    for (int col = 0; col < reader.FieldCount; col++)
                    {
                        row[col] = reader.GetValue(col) ?? DBNull.Value;
                    }
                    table.Rows.Add(row);
                }
                result.Tables.Add(table);
            } while (reader.NextResult());
            return result;
        }
    }
}
