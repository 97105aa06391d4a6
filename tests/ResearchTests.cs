/*
 * Checks research cost sums, prerequisite trees and linked tables on the standard test set, where
 * R-A, R-B, R-C and R-D cost 100, 50, 30 and 10, R-B and R-C need R-A, and R-D needs R-B and R-C.
 * Each test opens its own copy in a new folder, so edits stay within the test.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using WZStats_freecode;
using Xunit;

namespace WZStats.Tests
{
    public class ResearchTests
    {
        static Stats OpenStandardSet()
        {
            return TestData.Open(TestData.StandardArchive(Path.Combine(TestData.NewDir(), "set.wz")));
        }

        [Fact]
        public void Research_PointsCountEachPrerequisiteOnceAndTheCodeFunctionFieldFollowsEdits()
        {
            Stats stats = OpenStandardSet();
            // Structure S-X comes from R-D: 10 + 50 + 30 + 100, R-A reached twice and counted once.
            Assert.Equal(190, new ClassResearch(stats).ComputeResearchPoints("S-X"));
            // Component C-Y comes from R-C: 30 + 100.
            Assert.Equal(130, new ClassResearch(stats).ComputeResearchPoints("C-Y"));
            // SumResearchPoints starts from a research code instead of an item it enables and
            // gives the same 190.
            Assert.Equal(190, new StatAnalys(stats).SumResearchPoints("R-D"));

            stats.CodeFunctions_PerformForcedCalculations();
            DataTable research = stats.FileList["research.txt"].data;
            // Row 3 is R-D; the forced calculation fills its code-function column with that sum.
            Assert.Equal(190, research.Rows[3]["Total research points"]);

            // The edit schedules a recalculation on a timer that waits for 4 s without edits.
            research.Rows[0]["Research points"] = 200;
            // R-A is counted once in R-D's sum, so raising it by 100 takes 190 to 290; the poll
            // waits up to 20 s.
            for (int i = 0; i < 200 && (int)research.Rows[3]["Total research points"] != 290; i++) Thread.Sleep(100);
            Assert.Equal(290, research.Rows[3]["Total research points"]);
        }

        [Fact]
        public void ResearchTree_GivesEachPrerequisiteItsOwnIdUnderItsParent()
        {
            Stats stats = OpenStandardSet();
            StatAnalys analys = new StatAnalys(stats);

            DataTable tree = analys.ResearchPrereqTree("R-D");

            // IDs are given depth first, so R-A gets 2 under R-B and 4 under R-C, while the point
            // sum counts it once.
            Assert.Equal(new[] { "R-D 0 ", "R-B 1 0", "R-A 2 1", "R-C 3 0", "R-A 4 3" },
                tree.Rows.Cast<DataRow>().Select(r => r["Code"] + " " + r["ID"] + " " + r["ParentID"]));
            Assert.Equal("R-D", analys.GetRequiredResearch("S-X", "")["Code"]);
            // An unknown code gives an empty tree, null and -1.
            Assert.Empty(analys.ResearchPrereqTree("R-Q").Rows);
            Assert.Null(analys.GetRequiredResearch("R-Q", ""));
            Assert.Equal(-1, analys.SumResearchPoints("R-Q"));
        }

        [Fact]
        public void LinkedTables_CascadeDeletesRenameKeysRefuseDuplicatesAndJoin()
        {
            Stats stats = OpenStandardSet();
            DataTable research = stats.FileList["research.txt"].data;
            DataTable prresearch = stats.FileList["prresearch.txt"].data;
            Func<string[]> pairs = () => prresearch.Rows.Cast<DataRow>().Select(r => r["ResearchCode"] + " " + r["PreresearchCode"]).ToArray();

            Stats.Linker linker = new Stats.Linker("link_file=prresearch.txt;lfile=research.txt;rkey=Code;link_rkey=ResearchCode;link_lkey=PreresearchCode;lkey=Code;linkcolumns=Code", "Prerequisites");
            DataTable joined = prresearch.Copy();
            // Join adds the research columns to each link row by its PreresearchCode: both R-A
            // rows get 100, R-D R-B gets 50 and R-D R-C gets 30.
            linker.Join(stats, "prresearch.txt", ref joined, ref research);
            Assert.Equal(new object[] { 100, 100, 50, 30 }, joined.Rows.Cast<DataRow>().Select(r => r["Research points"]));

            research.Rows[1].Delete();
            // Deleting R-B removes the link row R-B R-A, matched by ResearchCode, and keeps R-D
            // R-B, which names R-B only as a prerequisite.
            Assert.Equal(new[] { "R-C R-A", "R-D R-B", "R-D R-C" }, pairs());

            // The deleted row has left Rows, so Rows[1] is now R-C, and renaming it renames its
            // link row too.
            research.Rows[1]["Code"] = "R-E";
            Assert.Equal(new[] { "R-E R-A", "R-D R-B", "R-D R-C" }, pairs());

            Assert.Equal("Error: duplicate key", Assert.Throws<Exception>(() => research.Rows[0]["Code"] = "R-D").Message);
            Assert.Equal("R-A", research.Rows[0]["Code"]);
        }
    }
}
