/*
 * Computes research requirements for an item from the loaded research.txt and prresearch.txt
 * tables. An item code is first resolved to a research row, and that row's prerequisites are then
 * walked depth-first through prresearch.txt. The walk either feeds a points total, in which a
 * repeated prerequisite counts once, or a flat table whose ID and ParentID columns encode the
 * tree. Both public walks zero the shared recursion counter first, because it persists on the
 * instance between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace WZStats_freecode
{
    public class ClassResearch
    {
        Stats stats;
        /// <summary>
        /// Counts recursive calls in one walk. Past 2000, the walk stops descending, which bounds
        /// loops in the prerequisite data.
        /// </summary>
        int recursion_counter;

        public ClassResearch(Stats s)
        {
            stats = s;
        }


        /// <summary>
        /// Returns each prerequisite followed by its own prerequisites. It returns null when the
        /// row has none or when the call cap is hit. A research reached by two paths is listed
        /// twice.
        /// </summary>
        List<DataRow> ResearchPrerequisites(DataRow ResearchRow)
        {
            if (recursion_counter > 2000) { return null; }
            recursion_counter++;

            DataTable research_tab =  stats.FileList["research.txt"].data;
            DataTable prerequest_tab = stats.FileList["prresearch.txt"].data;

            // Doubling the quotes keeps the code a valid string literal in the DataTable filter.
            DataRow[] rows = prerequest_tab.Select(string.Format("ResearchCode = '{0}'", ResearchRow["Code"].ToString().Replace("'", "''")));
            if (rows.Length == 0)
            {
                return null;
            }

            List<DataRow> predList = new List<DataRow>();

            foreach (DataRow row in rows)
	        {
                
                // Only the first research.txt row with the prerequisite code is used. A code
                // missing from research.txt is skipped, along with its own prerequisites.
                DataRow[] r = research_tab.Select(string.Format("Code = '{0}'", row["PreresearchCode"].ToString().Replace("'", "''")));
                if(r.Length > 0)
                {
                    DataRow pred = r[0];

                    // A row naming itself as a prerequisite is skipped. A longer loop is stopped
                    // only by the counter.
                    if ((string)r[0]["Code"] != (string)ResearchRow["Code"])
                    {
                        predList.Add(pred);

                        List<DataRow> ResPr = ResearchPrerequisites(pred);
                        if (ResPr != null)
                        {
                            predList.AddRange(ResPr);
                        }
                    }
                }
	        }

            return predList;
        }


        /// <summary>
        /// Returns the research row that yields the item, or null when research.txt is not loaded
        /// or nothing matches. Structure results are tried first, then component results, then a
        /// research row with the item's own code; the first hit wins.
        /// </summary>
        public DataRow ResearchRow(string itemCode)
        {
            if (!stats.FileList["research.txt"].Loaded)
            {
                return null;
            }

            DataTable research_tab = stats.FileList["research.txt"].data;
            DataTable data_tab;
            DataRow[] rows;

            if (stats.FileList["resultstructure.txt"].Loaded)
            {
                data_tab = stats.FileList["resultstructure.txt"].data;

                foreach (DataRow row in data_tab.Rows)
                {
                    if (row["StructureCode"].ToString() == itemCode)
                    {
                        rows = research_tab.Select(string.Format("Code = '{0}'", row["ResearchCode"].ToString().Replace("'", "''")));

                        // If the mapped research code is absent from research.txt, the scan goes
                        // on rather than failing.
                        if (rows.Length > 0)
                        {
                            return rows[0];
                        }
                    }
                }
            }


            if (stats.FileList["resultcomponent.txt"].Loaded)
            {
                data_tab = stats.FileList["resultcomponent.txt"].data;
                foreach (DataRow row in data_tab.Rows)
                {
                    if (row["ComponentCode"].ToString() == itemCode)
                    {
                        rows = research_tab.Select(string.Format("Code = '{0}'", row["ResearchCode"].ToString().Replace("'", "''")));

                        if (rows.Length > 0)
                        {
                            return rows[0];
                        }
                    }
                }
            }

            data_tab = stats.FileList["research.txt"].data;
            foreach (DataRow row in data_tab.Rows)
            {
                if (row["Code"].ToString() == itemCode)
                {
                    return  row;
                }
            }
            return null;
        }


        /// <summary>
        /// Returns the item's own points plus those of each distinct prerequisite, or -1 when a
        /// research table is not loaded or the item has no research row. Example: A (100) needs B
        /// (50) and C (30), and both need D (20). The walk yields B, D, C, D, and deduplication by
        /// Code leaves B, D, C, so the result is 100 + 50 + 20 + 30 = 200.
        /// </summary>
        public int ComputeResearchPoints(string ItemCode)
        {
            if (!stats.FileList["research.txt"].Loaded || !stats.FileList["prresearch.txt"].Loaded) { return -1; }
            DataRow node = ResearchRow(ItemCode);
            if (node == null) { return -1; }

            recursion_counter = 0;

            List<DataRow> Pred = ResearchPrerequisites(node);

            Dictionary<string, DataRow> Research = new Dictionary<string, DataRow>(); 
            
            if (Pred != null)
            {
                foreach (DataRow row in Pred)
                {
                    if (!Research.ContainsKey(row["Code"].ToString()))
                    {
                        Research.Add(row["Code"].ToString(), row);
                    }
                }
            }

            int research_points = Convert.ToInt32(node["Research points"]);
            foreach (DataRow r in Research.Values)
            {
                research_points += Convert.ToInt32(r["Research points"]);
            } 


            return research_points;
        }

        /// <summary>
        /// Returns the root row with ID 0 and every prerequisite occurrence with its own ID and its
        /// parent's ID. It returns null when a research table is not loaded, and an empty table
        /// with the schema when the item has no research row.
        /// </summary>
        public DataTable MakeResTreeForItem(string ItemCode)
        {
            if (!stats.FileList["research.txt"].Loaded || !stats.FileList["prresearch.txt"].Loaded) { return null; }
            DataTable res_data = stats.FileList["research.txt"].data; 
            // Copy brings the research.txt columns. The rows are cleared right after, so only the
            // schema is kept.
            DataTable produce_tab = res_data.Copy();
            produce_tab.TableName = "Research Tree for one item";
            
            produce_tab.Rows.Clear();
            // The new columns follow all research.txt columns, so those keep their indexes, which
            // the cell-by-index copy in ResearchPrerequisites_asTree relies on.
            produce_tab.Columns.Add("ID", typeof(Int32));
            produce_tab.Columns.Add("ParentID", typeof(Int32));
            for (int i = 0; i < produce_tab.Columns.Count; i++)
            {
                // A research shared by several branches appears once per branch, so no column may
                // stay unique.
                produce_tab.Columns[i].Unique = false;
            }


            DataRow research_row = ResearchRow(ItemCode);
            if (research_row == null) { return produce_tab; }

            recursion_counter = 0;

            produce_tab.ImportRow(research_row);

            int ParentID = 0;
            produce_tab.Rows[0]["ID"] = ParentID;

            List<DataRow> Pred = ResearchPrerequisites_asTree(research_row, produce_tab, ref ParentID);

            if (Pred != null)
            {
                foreach (DataRow row in Pred)
                {
                    produce_tab.Rows.Add(row);
                }
            }

            return produce_tab;
        }

        /// <summary>
        /// On entry, the current ID becomes this node's own ID and the ParentID of its children,
        /// and the by-reference counter moves on. Trace from ID 0: the root keeps 0 and the counter
        /// becomes 1. Child B gets ID 1, and its call keeps 1 and sets 2. B's child D gets ID 2,
        /// and the counter becomes 3. Back at the root, child C gets ID 3.
        /// </summary>
        List<DataRow> ResearchPrerequisites_asTree(DataRow ResearchRow, DataTable ResTree, ref Int32 ID)
        {
            // Past the cap the ID is still advanced, so the next sibling gets an ID of its own.
            if (recursion_counter > 2000) { ID++; return null; }
            recursion_counter++;

            Int32 ParentID = ID;
            ID++;

            DataTable research_tab = stats.FileList["research.txt"].data;
            DataTable prerequest_tab = stats.FileList["prresearch.txt"].data;

            DataRow[] rows = prerequest_tab.Select(string.Format("ResearchCode = '{0}'", ((string)ResearchRow["Code"]).Replace("'", "''")));
            // A leaf returns here after the increment above, so the ID it was given stays its own.
            if (rows.Length == 0)
            {
                return null;
            }

            List<DataRow> predList = new List<DataRow>();

            foreach (DataRow row in rows)
            {
                DataRow[] r = research_tab.Select(string.Format("Code = '{0}'", row["PreresearchCode"].ToString().Replace("'", "''")));
                if (r.Length > 0)
                {
                    DataRow pred = r[0];

                    if ((string)r[0]["Code"] != (string)ResearchRow["Code"])
                    {
                        // The rows are created by ResTree but not added here. MakeResTreeForItem
                        // adds them after the walk.
                        DataRow pred2 = ResTree.NewRow();
                        for (int col = 0; col < r[0].Table.Columns.Count; col++)
                        {
                            pred2[col] = r[0][col];
                        }
                        pred2["ParentID"] = ParentID;
                        pred2["ID"] = ID;

                        predList.Add(pred2);

                        List<DataRow> ResPr = ResearchPrerequisites_asTree(pred, ResTree, ref ID);
                        if (ResPr != null)
                        {
                            predList.AddRange(ResPr);
                        }
                    }
                }
            }

            return predList;
        }
    }
}
