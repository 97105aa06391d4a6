/*
 * Loads stat-file column metadata and answers research queries over loaded stats. StatMetadata
 * reads a comma-separated file into a DataTable with eleven stored columns and four derived ones.
 * It keeps the enum columns in step with their text columns through a change handler and writes
 * back only the stored columns. StatAnalys checks which stat files are loaded and hands research
 * questions to a new ClassResearch for each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Ionic.Zip;


namespace WZStats_freecode
{
    public enum IniMode { ReadFile, ReadString };
    class StatEditor
    {

        #region LOAD

        public StatEditor()
        {
            
        }


        #endregion LOAD
    }

    public class StatMetadata
    {
        public DataTable data;
        /// <summary>
        /// This is the number of columns read from and written to the file. Columns added after it
        /// is set are derived and never saved.
        /// </summary>
        int col_count;

        public enum ExType
        {
            Unspecified, List, Expression, CodeFunction, LinkTable, ListFromFile, DefaultValue
        }

        public enum FuncType
        {
            Unspecified, ResearchPoints, ResearchPriceSum
        }

        /// <summary>
        /// Replaces data with a new table filled one row per line. Each line must split on commas
        /// into exactly eleven fields, in the column order below. Fields are not quoted, so a comma
        /// inside a caption or description, or an empty line, makes the load throw.
        /// </summary>
        public void Load(string filename)
        {
            this.data = new DataTable();
            DataColumn newColumn;

            // file, name_column, data_type, expression_type, expression, caption,    desc,   colattr_width, category_name, column_index, category_index
            // body,status_column, int      , list          , other_col  , "Status",  "bla",      50      , "General"     , 0          , 0

            newColumn = new DataColumn("filename", typeof(string));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("Hardcoded Name", typeof(string));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("DataType", typeof(string));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("ExpressionType", typeof(string));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("Expression", typeof(string));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("Caption", typeof(string));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("Description", typeof(string));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("ColumnWidth", typeof(int));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("CategoryName", typeof(string));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("ColumnVisibleIndex", typeof(int));
            data.Columns.Add(newColumn);
            newColumn = new DataColumn("CategoryVisibleIndex", typeof(int));
            data.Columns.Add(newColumn);

            col_count = data.Columns.Count;

           
            // different pre-definition of npw defined columns

            newColumn = new DataColumn("ExType", typeof(ExType));
            // ExType and CodeFunctionType are not in the file. Column_Changed fills them when
            // ExpressionType and Expression are set.
            data.Columns.Add(newColumn);

            newColumn = new DataColumn("IsInteger", typeof(bool));
            // The table computes this from DataType, so it is true only for the exact text 'int'.
            newColumn.Expression = "DataType = 'int'";
            data.Columns.Add(newColumn);

            newColumn = new DataColumn("IsBoolean", typeof(bool));
            newColumn.Expression = "DataType = 'bool'";
            data.Columns.Add(newColumn);

            newColumn = new DataColumn("CodeFunctionType", typeof(FuncType));
            data.Columns.Add(newColumn);

            // The handler is registered before any row is filled, so the derived enums are set
            // from the first loaded row on.
            data.ColumnChanged += new DataColumnChangeEventHandler(this.Column_Changed);

            // Load to data from file
            string[] raw_data;
            raw_data = File.ReadAllLines(filename);

            foreach (string row in raw_data)
            {
                string[] cols = row.Split(',');
                if (cols.Length != col_count)
                {
                    Exception ex = new Exception("Error loading stat files metadata. Filename: " + filename + "\r\n" +  
                               "Error: invalid number of columns in csv file. Expected number: " + col_count);
                    throw ex;
                }

                var dr = data.NewRow();

                for (int i = 0; i < col_count; i++)
                {
                    // Only ColumnWidth, ColumnVisibleIndex and CategoryVisibleIndex are int
                    // columns. A non-numeric value there throws and names the line, while text
                    // fields are stored unchanged.
                    if (data.Columns[i].DataType == typeof(Int32))
                    {
                        Int32 value = 0;
                        if (Int32.TryParse(cols[i], out value))
                        {
                            dr[i] = value;
                        }
                        else
                        {
                            Exception ex = new Exception("Error loading stat files metadata. Filename: " + filename + "\r\n" +
                               "Error: cannot convert value to Int32. Column: " + i + " Row = " + row);
                            throw ex;
                        }
                    }
                    else            
                    {
                        dr[i] = cols[i];
                    }
                }
                data.Rows.Add(dr);
            }
        }

        /// <summary>
        /// Writes one comma-joined line per row from the first col_count columns, the layout Load
        /// reads. Load must have run first.
        /// </summary>
        public void Save(string filename)
        {
            string[] raw_data = new string[data.Rows.Count];

            for(int row_index = 0; row_index < data.Rows.Count; row_index++)
            {
                string[] cols = new string[col_count];
                for (int col_index = 0; col_index < col_count; col_index++)
                {
                    cols[col_index] = data.Rows[row_index][col_index].ToString();
                }
                raw_data[row_index] = String.Join(",", cols);
            }

            File.WriteAllLines(filename, raw_data);
        }

        /// <summary>
        /// A ".ini" name is looked up as its ".txt" counterpart, so "body.ini" matches rows filed
        /// under "body.txt". The filename is quote-escaped, but additional_where_str goes in as raw
        /// filter syntax and must be a valid DataTable expression.
        /// </summary>
        public DataRow[] SelectFields(string filename, string additional_where_str = "", string sort = "" )
        {
            filename = filename.Replace(".ini", ".txt");
            string escaped_filename = filename.Replace("'", "''");

            if (additional_where_str == "")
            {
                return data.Select("filename = '" + escaped_filename + "'", sort);
            }
            
            return data.Select("filename = '" + escaped_filename + "' AND (" + additional_where_str + ")", sort);
        }

        #region METADATA DATA COLUMNS

        /// <summary>
        /// Maps an ExType to its ExpressionType text. GetExType(string) is the inverse.
        /// </summary>
        public static string GetExType(ExType extype)
        {
            switch(extype)
            {
                case ExType.Unspecified: return "";
                case ExType.List: return "list";
                case ExType.ListFromFile: return "list from file";
                case ExType.LinkTable: return "link table";
                case ExType.Expression: return "expression";
                case ExType.CodeFunction: return "code function";
                case ExType.DefaultValue: return "default";
            }
            return "";
        }

        /// <summary>
        /// Matching is case-sensitive, and unmatched text such as "List" gives Unspecified.
        /// </summary>
        public ExType GetExType(string extype)
        {
            switch (extype)
            {
                case "" : return ExType.Unspecified;
                case "list": return ExType.List;
                case "list from file": return ExType.ListFromFile;
                case "link table": return ExType.LinkTable;
                case "expression": return ExType.Expression;
                case "code function": return ExType.CodeFunction;
                case "default": return ExType.DefaultValue;
            }
            return ExType.Unspecified;
        }

        /// <summary>
        /// Lower-cases the text and turns spaces into underscores before matching, so
        /// "Function:Research Points" yields ResearchPoints. Anything else gives Unspecified.
        /// </summary>
        public FuncType GetFuncType(string func_type)
        {
            switch (func_type.ToLower().Replace(" ", "_"))
            {
                case "function:research_points": return FuncType.ResearchPoints;
                case "function:research_price_sum": return FuncType.ResearchPriceSum;
            }


            return FuncType.Unspecified;
        }

        // different actions for defined columns, e.g., CodeFunctionType, ExType
        private void Column_Changed(Object sender, DataColumnChangeEventArgs e)
        {
            // This runs for each cell change in data, so a later edit of ExpressionType or
            // Expression keeps ExType and CodeFunctionType current.
            if (e.Column.ColumnName == "ExpressionType")
            {
                e.Row["ExType"] = GetExType((string)e.Row["ExpressionType"]);
            }

            if (e.Column.ColumnName == "Expression")
            {
                e.Row["CodeFunctionType"] = GetFuncType((string)e.Row["Expression"]);
            }
        }



        #endregion METADATA DATA COLUMNS
    }

    public class StatAnalys
    {
        private Stats stats;

        public StatAnalys(Stats openedstats)
        {
            stats =openedstats;
        }

        /// <summary>
        /// Returns ClassResearch.MakeResTreeForItem's table, or an empty DataTable when the stat
        /// file or a research table is missing or not loaded. With no statfile given, it uses the
        /// first loaded file whose Code column holds item_code, in FileList key order.
        /// </summary>
        public DataTable ResearchPrereqTree(string item_code, string statfile = "")
        {
            DataTable result_tree = new DataTable();

            if (statfile == "")
            {
                DataRow[] rows;
                Stats.StatFile sfile;

                foreach (string st_name in stats.FileList.Keys)
                {
                    sfile = stats.FileList[st_name];

                    if (sfile.Loaded && sfile.data.Columns.Contains("Code"))
                    {
                        rows = sfile.data.Select("Code='" + item_code.Replace("'", "''") + "'");
                        if (rows.Length > 0)
                        {
                            statfile = st_name;
                            break;
                        }
                    }
                }
            }


            // statfile stays empty when no file holds the code, so this check fails.
            if (!stats.FileList.ContainsKey(statfile)) { return result_tree; }
            if (!stats.FileList[statfile].Loaded) { return result_tree; }

            if (!stats.FileList.ContainsKey("research.txt")) { return result_tree; }
            if (!stats.FileList["research.txt"].Loaded) { return result_tree; }

            if (!stats.FileList.ContainsKey("prresearch.txt")) { return result_tree; }
            if (!stats.FileList["prresearch.txt"].Loaded) { return result_tree; }

            return new ClassResearch(stats).MakeResTreeForItem(item_code);
        }

        /// <summary>
        /// Returns ClassResearch.ComputeResearchPoints's total, which is -1 when research tables
        /// are not loaded or the item has no research row.
        /// </summary>
        public int SumResearchPoints(string item_code, string statfile = "")
        {
            GetRequiredResearch(item_code, statfile);

            DataTable research_tab = stats.FileList["research.txt"].data;
            return new ClassResearch(stats).ComputeResearchPoints(item_code);
        }

        /// <summary>
        /// Resolves item_code by code alone through ClassResearch.ResearchRow.
        /// </summary>
        public DataRow GetRequiredResearch(string item_code, string statfile)
        {
            return new ClassResearch(stats).ResearchRow(item_code);
        }

    }

    
}
