/*
 * Writes every remaining row of a data reader to a delimited text file, optionally preceded by a
 * header line. Values are formatted with the given culture, or en-US when none is given, and the
 * number of rows written is returned through rows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;

namespace SendDataAgent.Utils
{
    /// <summary>
    /// Represents a set of methods extension for data reader
    /// </summary>
    public static class DataReaderExtensions
    {
        /// <summary>
        /// Writes the rows of a data reader to a flat text file
        /// </summary>
        /// <param name="ci">Null for en-us culture</param>
        public static void ToTextFile(this DbDataReader dataReader, string FilePath, out long rows, bool includeHeaderAsFirstRow = false, string separator = ";", CultureInfo ci = null)
        {
            rows = 0;
            if (ci == null)
            {
                // With en-US, 1.5 is written as 1.5 rather than with a comma, whatever the
                // machine's culture.
                ci = new CultureInfo("en-us");
            }

            using (var sw = new StreamWriter(FilePath))
            {
                StringBuilder sb = null;

                //First row is exists the need
                if (includeHeaderAsFirstRow)
                {
                    sb = new StringBuilder();

                    //Write the header of data
                    for (int index = 0; index < dataReader.FieldCount; index++)
                    {
                        // A null column name leaves an empty header cell. The separator goes
                        // between names but not after the last one.
                        if (dataReader.GetName(index) != null)
                            sb.Append(dataReader.GetName(index));

                        if (index < dataReader.FieldCount - 1)
                            sb.Append(separator);
                    }

                    sw.WriteLine(sb.ToString());
                }

                //Write all rows
                while (dataReader.Read())
                {
                    sb = new StringBuilder();

                    // Every column except the last is handled here and is always followed by the
                    // separator, since index < FieldCount - 1 holds throughout this loop. A null
                    // value leaves an empty cell.
                    for (int index = 0; index < dataReader.FieldCount - 1; index++)
                    {
                        if (!dataReader.IsDBNull(index))
                        {
                            string value = Convert.ToString(dataReader.GetValue(index), ci);
                            if (dataReader.GetFieldType(index) == typeof(String))
                            {
                                //If type is string, double all " and quote values that contain the separator
                                if (value.IndexOf("\"") >= 0)
                                    value = value.Replace("\"", "\"\"");

                                // Example with separator ";": the string a"b;c is written as
                                // "a""b;c". Quotes are doubled first, then the value is wrapped
                                // because it contains the separator. Non-string values are never
                                // quoted.
                                if (value.IndexOf(separator) >= 0)
                                    value = "\"" + value + "\"";
                            }

                            sb.Append(value);
                        }
                        if (index < dataReader.FieldCount - 1)
                            sb.Append(separator);
                    }

                    // The last column is never quoted. Any separator inside it is replaced by a
                    // space, so with ";" the value x;y is written as x y.
                    if (!dataReader.IsDBNull(dataReader.FieldCount - 1))
                    {
                        string value = Convert.ToString(dataReader.GetValue(dataReader.FieldCount - 1), ci);

                        value = value.Replace(separator, " ");

                        sb.Append(value);
                    }

                    sw.WriteLine(sb.ToString());

                    rows++;
                }

                // The reader is closed after all rows are written, so the caller cannot read from
                // it again.
                dataReader.Close();
                sb = null;
                sw.Flush();
                sw.Close();
            }
        }
    }
}
