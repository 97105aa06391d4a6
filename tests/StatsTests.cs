/*
 * Tests of the Stats library on small archives, folders and text files built by TestData: loading
 * and saving in each storage type, merging a mod, versioning a map, checking links, tracking
 * changes, and reading metadata, INI and names files. Most tests build the standard research set
 * and compare written entries with the expected text; TestData.Entry gives null for an entry that
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Ionic.Zip;
using WZStats_freecode;
using Xunit;

namespace WZStats.Tests
{
    public class StatsTests
    {
        /// <summary>
        /// Saved lines end in Environment.NewLine while TestData text uses \r\n, so ResearchEdited
        /// turns the expected text into what Save writes.
        /// </summary>
        static readonly string NL = Environment.NewLine;

        static string ResearchEdited(string from, string to)
        {
            return TestData.Research.Replace(from, to).Replace("\r\n", NL);
        }

        [Fact]
        public void Load_OpensAnArchiveAFolderAndOneTextFile()
        {
            string dir = TestData.NewDir();
            Stats fromArchive = TestData.Open(TestData.StandardArchive(Path.Combine(dir, "set.wz")));
            DataTable research = fromArchive.FileList["research.txt"].data;
            Assert.Equal(Stats.StorageType.WzFile, fromArchive.StatStorageType);
            // The text has three fields per row; Total research points and WZStats_Name are added,
            // the latter filled from messages/names.txt, so row 3, R-D, reads Delta.
            Assert.Equal(new[] { "Code", "Research points", "Prerequisites", "Total research points", "WZStats_Name" }, research.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(typeof(int), research.Columns["Research points"].DataType);
            Assert.Equal(50, research.Rows[1]["Research points"]);
            Assert.Equal("Delta", research.Rows[3]["WZStats_Name"]);

            string folder = Path.Combine(dir, "unpacked");
            Directory.CreateDirectory(Path.Combine(folder, "stats"));
            // The last row has no line break after it.
            File.WriteAllText(Path.Combine(folder, "stats", "research.txt"), TestData.Research.TrimEnd());
            Stats fromFolder = TestData.Open(folder);
            Assert.Equal(Stats.StorageType.DataDirectory, fromFolder.StatStorageType);
            Assert.Equal(4, fromFolder.FileList["research.txt"].data.Rows.Count);

            // Not a research table (its second field is no number), so the next listed format is tried.
            string text = Path.Combine(dir, "prerequisites.txt");
            File.WriteAllText(text, TestData.Prresearch);
            Stats fromText = TestData.Open(text);
            Assert.Equal(Stats.StorageType.TxtFile, fromText.StatStorageType);
            Assert.Equal(4, fromText.FileList["prresearch.txt"].data.Rows.Count);

            // Loaded into a project, the text replaces its own table and leaves the formats tried before it.
            fromArchive.Load(text, Stats.LoadMode.LoadIntoProject);
            // Assert.Same checks that the research table object itself is kept, not only its rows.
            Assert.Same(research, fromArchive.FileList["research.txt"].data);
            Assert.Equal(4, research.Rows.Count);
            Assert.Equal(4, fromArchive.FileList["prresearch.txt"].data.Rows.Count);
        }

        [Fact]
        public void Load_RefusesABrokenArchiveAndTextThatFitsNoFormat()
        {
            string dir = TestData.NewDir();
            string broken = Path.Combine(dir, "broken.wz");
            File.WriteAllText(broken, TestData.Prresearch);
            // Text under a .wz name is refused as an archive instead of being read as text.
            Assert.Contains("Invalid zip-archive", Assert.Throws<Exception>(() => TestData.Open(broken)).Message);

            string odd = Path.Combine(dir, "odd.txt");
            File.WriteAllText(odd, "a,b,c,d,e,f\r\na,b,c,d,e,f\r\n");
            // Six fields per line match no listed stat format, so loading throws.
            Assert.Throws<Exception>(() => TestData.Open(odd));
        }

        [Fact]
        public void Save_RewritesChangedFilesKeepsTheOthersAndRemovesDeletedOnes()
        {
            string crab = TestData.StandardArchive(Path.Combine(TestData.NewDir(), "set.crab"));
            Stats stats = TestData.Open(crab);
            stats.FileList["research.txt"].data.Rows[0]["Research points"] = 120;
            // Naming a file in filesToBeDeleted makes Save drop its entry from the archive.
            stats.filesToBeDeleted.Add("resultcomponent.txt");

            stats.Save(crab);

            // Only R-A's value differs in the rewritten file, and prresearch.txt, which was not
            // edited, must still match the original text exactly.
            Assert.Equal(ResearchEdited("R-A,100", "R-A,120"), TestData.Entry(crab, "stats/research.txt"));
            Assert.Equal(TestData.Prresearch, TestData.Entry(crab, "stats/prresearch.txt"));
            Assert.Null(TestData.Entry(crab, "stats/resultcomponent.txt"));
        }

        [Fact]
        public void Save_IntoAFolderIntoOneTextFileAndUnderANewArchiveName()
        {
            string dir = TestData.NewDir();
            string folder = Path.Combine(dir, "unpacked");
            Directory.CreateDirectory(Path.Combine(folder, "stats"));
            File.WriteAllText(Path.Combine(folder, "stats", "research.txt"), TestData.Research);
            Stats fromFolder = TestData.Open(folder);
            fromFolder.FileList["research.txt"].data.Rows[0]["Research points"] = 120;
            // With DataDirectory the edited table is written back to stats/research.txt under the
            // folder.
            fromFolder.Save(folder, "", Stats.StorageType.DataDirectory);
            Assert.Equal(ResearchEdited("R-A,100", "R-A,120"), File.ReadAllText(Path.Combine(folder, "stats", "research.txt")));

            string text = Path.Combine(dir, "research-only.txt");
            File.WriteAllText(text, TestData.Research);
            Stats fromText = TestData.Open(text);
            fromText.FileList["research.txt"].data.Rows[1]["Research points"] = 55;
            // With TxtFile the table is written back as the single file it came from.
            fromText.Save(text, "", Stats.StorageType.TxtFile);
            Assert.Equal(ResearchEdited("R-B,50", "R-B,55"), File.ReadAllText(text));

            string old = TestData.StandardArchive(Path.Combine(dir, "old.wz"));
            Stats stats = TestData.Open(old);
            stats.FileList["research.txt"].data.Rows[0]["Research points"] = 120;
            // Saving under a new name with the old archive as source: the name gets .crab
            // appended, the edited file is written and unedited entries are copied from the old
            // archive.
            stats.Save(Path.Combine(dir, "copy"), old);
            Assert.False(File.Exists(Path.Combine(dir, "copy")));
            string copy = Path.Combine(dir, "copy.crab");
            Assert.Equal(ResearchEdited("R-A,100", "R-A,120"), TestData.Entry(copy, "stats/research.txt"));
            Assert.Equal(TestData.Prresearch, TestData.Entry(copy, "stats/prresearch.txt"));
            Assert.Equal(TestData.Names, TestData.Entry(copy, "messages/names.txt"));
        }

        [Fact]
        public void LoadMod_ReplacesStatsAndNamesAndCopiesOtherEntriesButNoMaps()
        {
            string dir = TestData.NewDir();
            string project = TestData.StandardArchive(Path.Combine(dir, "project.crab"));
            string mod = TestData.Zip(Path.Combine(dir, "mod.wz"), "stats/research.txt", "R-A,500,0\r\n",
                "messages/names.txt", "R-A _(\"Modded alpha\")\r\n", "texpages/page.txt", "art",
                "multiplay/maps/4c-rush.gam", "map", "4c-Rush.xplayers.lev", "level Sk-Rush-T1\r\n");
            // The binary entry is added through ZipFile directly so it can be compared byte for
            // byte after the merge.
            byte[] picture = { 0x89, 0x50, 0x4E, 0x47, 0xFF, 0x00, 0xD8 };
            using (ZipFile zip = ZipFile.Read(mod))
            {
                zip.AddEntry("texpages/page.png", picture);
                zip.Save();
            }
            Stats stats = TestData.Open(project);

            stats.LoadMod(mod, project);

            // The mod's research.txt replaces the project's whole table, and its names are written
            // back as code, tab and quoted name ending in \n.
            Assert.Equal("R-A,500,0" + NL, TestData.Entry(project, "stats/research.txt"));
            Assert.Equal("R-A\t_(\"Modded alpha\")\n", TestData.Entry(project, "messages/names.txt"));
            // prresearch.txt is not in the mod, so the project's copy stays.
            Assert.Equal(TestData.Prresearch, TestData.Entry(project, "stats/prresearch.txt"));
            Assert.Equal("art", TestData.Entry(project, "texpages/page.txt"));
            using (ZipFile zip = ZipFile.Read(project))
            using (MemoryStream copied = new MemoryStream())
            {
                zip["texpages/page.png"].Extract(copied);
                Assert.Equal(picture, copied.ToArray());
            }
            // Map files, the .gam under multiplay/maps and the .lev at the root, are not copied
            // from the mod.
            Assert.Null(TestData.Entry(project, "multiplay/maps/4c-rush.gam"));
            Assert.Null(TestData.Entry(project, "4c-Rush.xplayers.lev"));
        }

        [Fact]
        public void MapVersion_NameFromTheLevFileNextVersionAndTheCompiledArchive()
        {
            string dir = TestData.NewDir();
            string crab = TestData.Zip(Path.Combine(dir, "map.crab"), "stats/research.txt", TestData.Research,
                "4c-Rush.xplayers.lev", "level   Sk-Rush-T1\r\nplayers 4\r\n");
            Stats stats = TestData.Open(crab);
            // The map name comes from the level line, Sk-Rush-T1 giving Rush, and the prefix 4c-
            // from the .lev file name.
            Assert.Equal("Rush", stats.wzfileinfo.original_mapname);
            Assert.Equal("4c-", stats.wzfileinfo.map_prefix);
            string next = stats.wzfileinfo.GenerateNextVersionName();
            // The first version appends _01 to the original name.
            Assert.Equal("Rush_01", next);

            string wz = Path.Combine(dir, "map.wz");
            // CompileMap writes a new archive in which the .lev file and its level line carry the
            // new name, with the line's spacing kept, and the stat file is copied unchanged.
            stats.CompileMap(next, wz, crab);

            Assert.Null(TestData.Entry(wz, "4c-Rush.xplayers.lev"));
            Assert.Equal("level   Sk-Rush_01-T1\r\nplayers 4\r\n", TestData.Entry(wz, "4c-Rush_01.xplayers.lev"));
            Assert.Equal(TestData.Research, TestData.Entry(wz, "stats/research.txt"));
        }

        [Fact]
        public void MapVersion_CounterCarriesAndWrapsAndNamesGetASuffix()
        {
            Stats.WZFileInfo info = new Stats.WZFileInfo(TestData.NewStats());
            // The counter has two characters from 0-9 then A-Z: 09 goes to 0A, 0Z carries to 10,
            // and ZZ wraps to 01, not 00.
            Assert.Equal("0A", info.GenUniqNum("09"));
            Assert.Equal("10", info.GenUniqNum("0Z"));
            Assert.Equal("01", info.GenUniqNum("ZZ"));

            info.original_mapname = "beta9";
            // The original name gets _01 even though it ends in a digit, a name ending in _01 goes
            // to _02, and rush, which is not the original name, also gets _01.
            Assert.Equal("beta9_01", info.MakeNameAuto("beta9"));
            Assert.Equal("beta9_02", info.MakeNameAuto("beta9_01"));
            Assert.Equal("rush_01", info.MakeNameAuto("rush"));
        }

        [Fact]
        public void CheckStats_ReportsMaxLinesMissingLinkKeysUnlistedValuesAndBrokenLinks()
        {
            string dir = TestData.NewDir();
            string messages;
            Assert.True(TestData.Open(TestData.StandardArchive(Path.Combine(dir, "clean.wz"))).CheckLinks(out messages));
            Assert.Equal("", messages);

            // MaxLines=3 on the research entry makes its four rows one too many.
            string fileList = TestData.FileListEdited(dir, list => list.Replace(",,Research topics", ",MaxLines=3,Research topics"));
            string wz = TestData.Zip(Path.Combine(dir, "faulty.wz"), "stats/research.txt", TestData.Research,
                "stats/prresearch.txt", "R-B,R-A\r\nR-X,R-A\r\nR-C,R-Z\r\n");
            Stats stats = TestData.Open(wz, fileList);

            string[] found = stats.CheckStats().Rows.Cast<DataRow>().Select(r => (string)r["Text"]).ToArray();
            // Exactly three problems come back in the order asserted: the size limit first, then
            // the two link errors.
            Assert.Equal(3, found.Length);
            Assert.Contains("Exceeded maximum size 3", found[0]);
            Assert.StartsWith("Error (linked table invalid right key): file=prresearch.txt, KeyValue=R-X,", found[1]);
            Assert.StartsWith("Error: key not found in linked table. FieldName=PreresearchCode, KeyValue=R-Z,", found[2]);
            Assert.False(stats.CheckLinks(out messages));
            Assert.Contains("KeyValue=R-X", messages);

            // Marking the linked file as not loaded turns the link check itself into an error row,
            // which stays second after the size row.
            stats.FileList["prresearch.txt"].Loaded = false;
            string broken = (string)stats.CheckStats().Rows[1]["Text"];
            Assert.StartsWith("Error in checking link:", broken);
            Assert.Contains("link_file was not loaded, filename=prresearch.txt", broken);
        }

        [Fact]
        public void ChangeTracking_FollowsNameEditsValueEditsAddedAndDeletedRowsAndSaves()
        {
            string crab = TestData.StandardArchive(Path.Combine(TestData.NewDir(), "set.crab"));
            Stats stats = TestData.Open(crab);
            DataTable research = stats.FileList["research.txt"].data;
            // The code-function results are never logged.
            stats.CodeFunctions_PerformForcedCalculations();
            Assert.False(stats.DataWasModified());

            // A name edit alone writes the names file and leaves the stat file as it was.
            research.Rows[0]["WZStats_Name"] = "First";
            Assert.True(stats.DataWasModified());
            stats.Save(crab);
            // Save clears the modified state.
            Assert.False(stats.DataWasModified());
            Assert.Equal(TestData.Research, TestData.Entry(crab, "stats/research.txt"));
            Assert.Contains("R-A\t_(\"First\")\n", TestData.Entry(crab, "messages/names.txt"));

            research.Rows[0]["Research points"] = 120;
            Assert.True(stats.DataWasModified());
            stats.Save(crab);
            Assert.False(stats.DataWasModified());
            Assert.Contains("R-A,120,0", TestData.Entry(crab, "stats/research.txt"));

            // An added row counts as a change, and the new row is written with its given code and
            // points.
            research.Rows.Add("R-E", 5);
            Assert.True(stats.DataWasModified());
            stats.Save(crab);
            Assert.Contains("R-E,5,", TestData.Entry(crab, "stats/research.txt"));

            // Deleting R-B also removes its link row R-B R-A from prresearch.txt, which is checked
            // after the save.
            research.Rows[1].Delete();
            Assert.True(stats.DataWasModified());
            stats.Save(crab);
            Assert.False(stats.DataWasModified());
            Assert.DoesNotContain("R-B,50", TestData.Entry(crab, "stats/research.txt"));
            Assert.DoesNotContain("R-B,R-A", TestData.Entry(crab, "stats/prresearch.txt"));

            // Reopening the project starts with no pending changes.
            stats.Load(crab, Stats.LoadMode.OpenProject);
            Assert.False(stats.DataWasModified());
        }

        [Fact]
        public void Metadata_LoadSaveSelectFieldsAndRefuseAShortLine()
        {
            string dir = TestData.NewDir();
            StatMetadata metadata = new StatMetadata();
            metadata.Load(TestData.Metadata);

            // Fields are selected by file name; research.ini has the same four captions as the
            // first four columns of the research.txt table.
            DataRow[] fields = metadata.SelectFields("research.ini");
            Assert.Equal(new object[] { "Code", "Research points", "Prerequisites", "Total research points" }, fields.Select(f => f["Caption"]));
            Assert.Equal(true, fields[1]["IsInteger"]);
            Assert.Equal(StatMetadata.ExType.LinkTable, (StatMetadata.ExType)fields[2]["ExType"]);
            Assert.Equal(StatMetadata.FuncType.ResearchPoints, (StatMetadata.FuncType)fields[3]["CodeFunctionType"]);
            // A second argument filters the fields; here only PreresearchCode takes its values
            // from a file.
            Assert.Equal("PreresearchCode", metadata.SelectFields("prresearch.txt", "ExpressionType = 'list from file'").Single()["Caption"]);

            string saved = Path.Combine(dir, "saved.csv");
            metadata.Save(saved);
            // Saving writes the same lines that were loaded.
            Assert.Equal(File.ReadAllLines(TestData.Metadata), File.ReadAllLines(saved));

            // The stats library reads the metadata file that it is given.
            string edited = Path.Combine(dir, "edited.csv");
            File.WriteAllText(edited, File.ReadAllText(TestData.Metadata).Replace(",Research points,", ",Points,"));
            Assert.Equal("Points", new Stats(TestData.FileList, edited, new NoLoadingPanel()).statfields.SelectFields("research.txt")[1]["Caption"]);

            string shortLine = Path.Combine(dir, "short.csv");
            File.WriteAllText(shortLine, "research.txt,researchID,string\n");
            // A line with too few comma-separated columns is refused.
            Assert.Contains("invalid number of columns", Assert.Throws<Exception>(() => new StatMetadata().Load(shortLine)).Message);
        }

        [Fact]
        public void Ini_SectionsBecomeRowsAndEveryKeyIsWrittenBack()
        {
            string dir = TestData.NewDir();
            // The file list gets a research.ini entry, so the INI file is loaded as a table.
            string fileList = TestData.FileListEdited(dir, list => list + "research.ini,stats/research.ini,,,0,,Research topics as INI\n");
            string crab = TestData.Zip(Path.Combine(dir, "ini.crab"), "stats/research.ini",
                "[R-A]\r\nresearchPoints = 100\r\niconID = IMAGE_A\r\n\r\n[R-B]\r\nresearchPoints = 50\r\n");
            Stats stats = TestData.Open(crab, fileList);
            DataTable research = stats.FileList["research.ini"].data;
            // Each section becomes a row with the section name as Code; researchPoints is read
            // into Research points as an integer, and iconID keeps its key as the column name.
            Assert.Equal("R-B", research.Rows[1]["Code"]);
            Assert.Equal(50, research.Rows[1]["Research points"]);
            Assert.Equal("IMAGE_A", research.Rows[0]["iconID"]);

            research.Rows[1]["Research points"] = 60;
            stats.Save(crab);

            // Each key line is written back in its read form with the new value and a \r\n ending,
            // R-B gets no iconID line, and each section is followed by one NL line break.
            Assert.Equal("[R-A]\r\nresearchPoints = 100\r\niconID = IMAGE_A\r\n" + NL + "[R-B]\r\nresearchPoints = 60\r\n" + NL,
                TestData.Entry(crab, "stats/research.ini"));
        }

        [Fact]
        public void IniFile_SplitsAtTheFirstEqualsSignAndSkipsLinesOutsideSections()
        {
            // Text before the first section and a line without = are skipped, brackets inside the
            // header are dropped, and a line splits at its first =.
            IniFile ini = new IniFile("loose = 1\r\n[a[b]]\r\nkey=b=c\r\nno pair here\r\n[next]\r\n", IniMode.ReadString);
            IniSection first = ini.GetSection();
            Assert.Equal("ab", first.name);
            Assert.Equal("key", first.values.Single().key);
            Assert.Equal("b=c", first.values.Single().value);
            Assert.Equal("next", ini.GetSection().name);
            Assert.True(ini.ReachedEnd());
            // Empty text is at its end before any section is read.
            Assert.True(new IniFile("", IniMode.ReadString).ReachedEnd());
        }

        [Fact]
        public void Names_DropCommentsKeepTheFirstValueAndMarkCodesWithoutName()
        {
            Dictionary<string, string> names;
            TestData.NewStats().ParseNamesFile(out names,
                "// names\r\nR-A _(\"Alpha\") // first\r\n/* R-X _(\"Hidden\")\r\n*/\r\nR-B\t_(\"Beta\")\r\nR-B _(\"Other\")\r\n");
            Assert.Equal(new[] { "R-A", "R-B" }, names.Keys);
            Assert.Equal("Alpha", names["R-A"]);
            Assert.Equal("Beta", names["R-B"]);

            Stats stats = TestData.Open(TestData.Zip(Path.Combine(TestData.NewDir(), "set.wz"),
                "stats/research.txt", TestData.Research, "messages/names.txt", "R-A _(\"Alpha\")\r\n"));
            Assert.Equal("Alpha", stats.FileList["research.txt"].data.Rows[0]["WZStats_Name"]);
            // A code with no entry in names.txt gets the text name not found.
            Assert.Equal("name not found", stats.FileList["research.txt"].data.Rows[1]["WZStats_Name"]);
        }
    }
}
