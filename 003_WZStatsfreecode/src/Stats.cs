/*
 * Loads Warzone stat files from a zip archive, an unpacked data directory or one loose text file
 * into DataTables whose columns come from a metadata table, and writes changed tables back. The
 * constructor reads the list of known files and the metadata. Load parses each matching entry,
 * fills WZStats_Name from the names files, registers research-point columns with a CodeFunction,
 * attaches link triggers and then resumes change logging. pv_Save uses those logs and each file's
 * state to choose which entries to rewrite, syncs edited names, renames the .lev entry and marks
 * every log record saved. CodeFunction recalculates derived columns a few seconds after the last
 * edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ionic.Zip;
using System.Threading;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Timers;

namespace WZStats_freecode
{
	/// <summary>
   /// Warzone stats processing class
   /// </summary>
   public class Stats
	{
		/// <summary>
		/// Text log of load and save steps. PR_LOG_SIZE is only the starting capacity passed to the
		/// Queue, so the queue keeps growing as messages are enqueued.
		/// </summary>
		public System.Collections.Generic.Queue<string> PrLog;

		const int PR_LOG_SIZE = 1000;

		/// <summary>
		/// Kind of source the last Load opened. Load's entry loop relies on it to tell zip entries
		/// from directory files, and pv_Save sets it to DataDirectory when saving into a directory.
		/// </summary>
		public StorageType StatStorageType;
		public WZFileInfo wzfileinfo;
		/// <summary>
		/// Set by Load whenever a names file is parsed, and cleared at the end of UpdateNames
		/// whatever subset that call refreshed.
		/// </summary>
		public bool NeedUpdateNames;
		/// <summary>
		/// Keyed by the bare file name from the first column of the file list. Load matches this
		/// key against Path.GetFileName of each entry and then checks the entry's path against
		/// StatFile.path, so both must agree for a file to load.
		/// </summary>
		public Dictionary<string, StatFile> FileList;
		public StatMetadata statfields;
		/// <summary>
		/// Single research-points calculator. Its dependent fields are registered once in the
		/// constructor and its destination columns on every Load.
		/// </summary>
		private CodeFunction CodeFunction_ResearchPoints;
		/// <summary>
		/// Handed to each CodeFunction timer as ISynchronizeInvoke, so timer ticks run on its
		/// thread when it implements that interface.
		/// </summary>
		public object SynchronizingObjectForm;
		/// <summary>
		/// Keys of FileList that pv_Save removes from the target instead of writing.
		/// </summary>
		public List<string> filesToBeDeleted;

		/// <summary>
		/// Each row of the file list must split on commas into exactly seven cells: key name, path,
		/// flags, names-file key, key-column indexes separated by '|', key=value properties
		/// separated by ';', and a description. A blank row also fails the seven-cell test. A wrong
		/// cell count, a repeated key or a repeated path throws, so no cell can contain a comma.
		/// </summary>
		public Stats(string FilesListcsv_filename, string StatsMetadata_filename, object SynchronizingObjectForm)
		{
			PrLog = new Queue<string>(PR_LOG_SIZE);
			filesToBeDeleted = new List<string>();
			this.SynchronizingObjectForm = SynchronizingObjectForm;
			_codeFunctions = new List<CodeFunction>();
			FileList = new Dictionary<string, StatFile>(30);
			string[] lines = File.ReadAllLines(FilesListcsv_filename);
			// Row counter used only in the error messages. It starts at 1 and advances after a row
			// is stored.
			int i = 1;

			foreach (string line in lines)
			{
				string[] cells = line.Split(new char[] { ',' });
				if (cells.Length != 7)
				{
					Exception e = new Exception("Loading list of files error: Invalid format of csv-file " + FilesListcsv_filename + " File should have 4 columns. Row number: " + i.ToString());
					throw e;
				}

				if (FileList.ContainsKey(cells[0]))
				{
					Exception e = new Exception("Loading list of files error: Filename used more than 1 time " + FilesListcsv_filename + " Both columns in file should have unique values. Row number: " + i.ToString());
					throw e;
				}

				StatFile st = new StatFile();
				st.Loaded = false;
				st.path = cells[1];

				// The flags are substring tests on the lowercased cell. "Header" sets HaveHeader,
				// and a cell holding both words, such as "names header", sets both flags.
				st.HaveHeader = cells[2].ToLower().Contains("header");
				st.IsNames = cells[2].ToLower().Contains("names");

				st.NamesFile = cells[3];
				st.NeedSaveInAnyCase = false;
				st.names_data = null;
				st.stored_first_line = "";
				var keyColumnsCells = cells[4].Split(new char[] { '|' });

				string[] sub_properties;

				sub_properties = cells[5].Split(new char[] { ';' });
				// Without a MaxLines property the limit is int.MaxValue, so CheckStats never
				// reports size for that file. "MaxLines=500" sets 500. Unknown keys, pieces
				// without exactly one '=' and numbers that do not parse are ignored.
				st.Checking_MaxLines = int.MaxValue;
				foreach (string prop in sub_properties)
				{
					string[] propPair = prop.Split(new char[] { '=' });
					if (propPair.Length == 2)
					{
						string key = propPair[0].Trim();
						string value = propPair[1].Trim();
						if (key == "MaxLines")
						{
							int v;
							if (int.TryParse(value, out v))
							{
								st.Checking_MaxLines = v;
							}
						}
					}
				}

				st.FileDescription = (string)cells[6];

				// Each '|'-separated piece becomes a column index, and non-numeric pieces become
				// 0, so "0|2" gives {0, 2} and "x" gives {0}. LoadStats adds a uniqueness
				// constraint only when there is exactly one index.
				st.KeyColumns = new int[keyColumnsCells.Length];
				for (int j = 0; j < keyColumnsCells.Length; j++)
				{
					int fieldNum;
					if (!int.TryParse(keyColumnsCells[j], out fieldNum)) fieldNum = 0;
					st.KeyColumns[j] = fieldNum;
				}

				// Compared only with rows already added, so the second row using a path is the one
				// rejected.
				if (FileList.Values.Any(f => f.path == st.path))
				{
					Exception e = new Exception("Loading list of files error: Path of file used more than 1 time " + FilesListcsv_filename + " Both columns in file should have unique values. Row number: " + i.ToString());
					throw e;
				}
				FileList.Add(cells[0], st);
				i++;
			}

			statfields = new StatMetadata();
			statfields.Load(StatsMetadata_filename);
			wzfileinfo = new WZFileInfo(this);

			// fill codefunction_researchpoints routine

			CodeFunction_ResearchPoints = new CodeFunction(this, delegate(DataRow item_row) { return GetResearchPoints(item_row); });

			// Every non-CodeFunction field of these four files becomes a dependent field. Once
			// Load attaches events, an edit to any of those columns schedules a research-point
			// recalculation.
			var LookForCodeFuncFiles = new string[] { "research.txt", "prresearch.txt", "resultstructure.txt", "resultcomponent.txt" };
			foreach (var statfield in LookForCodeFuncFiles)
			{
				DataRow[] fields = this.statfields.SelectFields(statfield);
				foreach (DataRow row in fields)
				{
					StatMetadata.ExType t = (StatMetadata.ExType)row["ExType"];
					if (t != StatMetadata.ExType.CodeFunction)
					{
						CodeFunction_ResearchPoints.AddDependentField(statfield, (string)row["Caption"]);
					}
				}
			}
		}

		/// <summary>
		/// Passing true makes DotNetZip test-extract the entries. Anything that fails becomes a
		/// plain exception, which Load catches so it can try the text-file path instead.
		/// </summary>
		public void CheckZipFile(string WZzip_filepath)
		{
			if (!ZipFile.IsZipFile(WZzip_filepath, true))
			{
				Exception e = new Exception("Error loading data: Invalid zip-archive. Filename = " + WZzip_filepath);
				throw e;
			}
		}

		/// <summary>
		/// Three steps run in a fixed order. The mod's stat files are loaded with LoadIntoProject
		/// so they count as replaced, everything is written into current_file with Save, and only
		/// then are the mod's other entries copied into that freshly saved archive.
		/// </summary>
		public void LoadMod(string mod_filename, string current_file)
		{
			// load stats of mod into project
			Load(mod_filename, LoadMode.LoadIntoProject, "", true);

			// mark all modified files for saving to current file
			foreach (var s in FileList.Keys)
			{
				// In pv_Save this flag matters only for names files, which are then rewritten even
				// when none of their names changed.
				FileList[s].NeedSaveInAnyCase = true;
			}
			// write data of stats and names into current file
			Save(current_file);

			// load graphical data (ignoring .ini-files) into current file

			ZipFile modZip = ZipFile.Read(mod_filename);
			// Both archives are opened after Save, so the copy works on the file as Save left it.
			ZipFile cnTZip = ZipFile.Read(current_file);

			try
			{
				foreach (var entry in modZip)
				{
					if (!entry.IsDirectory)
					{
						string filename = Path.GetFileName(entry.FileName);
						// Three kinds of entry are not copied: stat entries already written by
						// Save, entries under the multiplay maps folder, and .lev files. This
						// keeps the current map definition. In the pattern '.' matches any
						// separator, as in "multiplay/maps/x".
						if (!FileList.ContainsKey(filename) && !Regex.IsMatch(entry.FileName, @"^multiplay.maps.+$") && !Regex.IsMatch(entry.FileName, @".+\.lev$"))
						{
							Ionic.Crc.CrcCalculatorStream stream = entry.OpenReader();
							// Entries are copied as bytes, so graphics and other binary entries stay
							// as they are.
							MemoryStream mod_file_content = new MemoryStream();
							stream.CopyTo(mod_file_content);
							// UpdateEntry adds the entry or replaces an existing one with the same
							// name.
							cnTZip.UpdateEntry(entry.FileName, mod_file_content.ToArray());
						}
					}
				}
				// Save runs only after every entry has been copied. The finally below disposes
				// both archives either way.
				cnTZip.Save();
			}
			finally
			{
				modZip.Dispose();
				cnTZip.Dispose();
			}
		}

		/// <summary>
		/// Matches the text against each non-names format in FileList key order. LoadStats returns
		/// false only when a format has no metadata fields; otherwise it throws or returns true. So
		/// the first format whose field count covers every row's cell count and whose integer and
		/// boolean cells parse is taken, and the parsed copy stays in FileList.
		/// </summary>
		public bool TryLoadTextFile(string txt_filename, out string foundFileName)
		{
			string file_content = File.ReadAllText(txt_filename);
			foundFileName = "";

			// The loop reassigns FileList entries, which would invalidate an enumerator over the
			// live Keys collection, so it walks a copied list.
			foreach (string path in new List<string>(FileList.Keys))
			{
				// Each format is tried on a copy of its entry, so a file that does not fit keeps
				// its table and change log.
				var tried = FileList[path];
				var b = tried.PartialCopy();
				// The copy must be in FileList before LoadStats runs, because LoadStats looks its
				// entry up by key and writes stored_first_line there.
				FileList[path] = b;
				// Any exception inside, such as too many columns or a bad integer, just means this
				// format does not fit.
				try
				{
					if (!FileList[path].IsNames)
					{
						b.data = new DataTable(path);
						if (LoadStats(path, file_content, b.HaveHeader))
						{
							b.Loaded = true;
							foundFileName = path;
							return true;
						}
					}
				}
				catch
				{}
				// Puts the original entry back for every format that did not fit. On success the
				// copy stays and the earlier table is dropped.
				FileList[path] = tried;
			}

			return false;
		}

		/// <summary>
		/// ColumnChanging handler for one LinkTable field. When the rkey column is about to change,
		/// a new value already used in this table is rejected by throwing, which cancels the edit.
		/// Otherwise rows of link_file whose link_rkey held the old value get the new one; for
		/// example, changing Code from "A" to "B" turns every link_file row with link_rkey 'A' into
		/// 'B'.
		/// </summary>
		private void LinkerEngine_StatDataTable_RKeyChanging(object sender, System.Data.DataColumnChangeEventArgs e, string statfile, Linker linker)
		{
			if (e.Column.ColumnName != linker.rkey) return;

			DataTable desination_dt = sender as DataTable;
			// During ColumnChanging e.Row still holds the old value and e.ProposedValue the new
			// one. That is why the old value can still be read for the link-table lookup below.
			DataRow[] rows = desination_dt.Select("[" + linker.rkey + "] = '" + e.ProposedValue + "'");
			if (rows.Length > 0)
			{
				Exception ex = new Exception("Error: duplicate key");
				throw ex;
			}

			// update link-table - change keys in rows which uses old R-key

			DataTable dt = FileList[linker.link_file].data;

			rows = dt.Select("[" + linker.link_rkey + "] = '" + e.Row[linker.rkey].ToString() + "'");
			if (rows.Length > 0)
			{
				foreach (DataRow row in rows) row[linker.link_rkey] = e.ProposedValue;
			}
		}


		/// <summary>
		/// RowDeleting handler. For every LinkTable field of this file with a valid link, it
		/// removes the rows of link_file whose link_rkey text equals the deleted row's rkey text,
		/// so no link row is left pointing at the removed key.
		/// </summary>
		private void StatDataTable_RowDeleting(object sender, System.Data.DataRowChangeEventArgs e, string statfile)
		{
			int fields_CaptionIndex = statfields.data.Columns.IndexOf("Caption");
			int fields_ExTypeIndex = statfields.data.Columns.IndexOf("ExType");

			DataRow[] fields = statfields.SelectFields(statfile);
			foreach (DataRow f in fields)
			{
				StatMetadata.ExType exType = (StatMetadata.ExType)(f[fields_ExTypeIndex]);
				if (exType != StatMetadata.ExType.LinkTable) continue;
				string linkedfieldValue = f["Expression"].ToString();
				if (linkedfieldValue == "") continue;

				Stats.Linker linker = new Stats.Linker(linkedfieldValue, f["Caption"].ToString());
				string dummystr = "";
				// Links that fail CheckLink, for example because link_file is not loaded, are
				// skipped without a message.
				if (!linker.CheckLink(this, statfile, out dummystr)) continue;

				var linkedTable = FileList[linker.link_file].data;
				// Matches are collected first and removed afterwards, because removing rows while
				// enumerating Rows would break the enumeration.
				List<DataRow> deleteThose = new List<DataRow>();

				foreach (DataRow row in linkedTable.Rows)
				{
					if (row[linker.link_rkey].ToString() == e.Row[linker.rkey].ToString())
					{
						deleteThose.Add(row);
					}
				}

				foreach (DataRow row in deleteThose)
				{
					linkedTable.Rows.Remove(row);
				}
			}
		}

		/// <summary>
		/// Gives one table a RowDeleting handler plus one ColumnChanging handler per valid
		/// LinkTable field. Each handler captures the file name and its own Linker, so several
		/// links on one table each update their own link_file.
		/// </summary>
		private void AttachTriggersToDT(DataTable dt_stat, string statfile)
		{
			dt_stat.RowDeleting += new DataRowChangeEventHandler(delegate(object sender,DataRowChangeEventArgs e){ StatDataTable_RowDeleting(sender,e,statfile);});

			int statfield_CaptionIndex = statfields.data.Columns.IndexOf("Caption");
			int statfield_ExTypeIndex = statfields.data.Columns.IndexOf("ExType");

			DataRow[] fields = statfields.SelectFields(statfile);

			foreach (DataRow row in fields)
			{
				StatMetadata.ExType exType = (StatMetadata.ExType)(row[statfield_ExTypeIndex]);
				if (exType != StatMetadata.ExType.LinkTable) continue;
				string linkexpr = row["Expression"].ToString();
				if (linkexpr == "") continue;

				DataColumnChangeEventHandler e_handler = null;

				Linker linker = new Linker(linkexpr, row["Caption"].ToString());
				string errormsg = "";
				if (!linker.CheckLink(this, statfile, out errormsg)) continue;
				// e_handler is declared inside the loop and starts null, so the ?? always builds a
				// new handler for this field.
				dt_stat.ColumnChanging += e_handler ?? (e_handler = new DataColumnChangeEventHandler(delegate(object sender, DataColumnChangeEventArgs e) { LinkerEngine_StatDataTable_RKeyChanging(sender, e, statfile, linker); }));
			}
		}

		/// <summary>
		/// Unknown keys give false here instead of throwing.
		/// </summary>
		public bool IsFileLoaded(string statfile)
		{
			if (FileList.ContainsKey(statfile) && FileList[statfile].Loaded) return true;
			return false;
		}


		/// <summary>
		/// Loads or replace or refreshes data from file or directory.
		/// </summary>
		/// <param name="file_or_dir_name">A _filename_ of zip-archive, or target file for loading. A _directory name of unzipped wz-archive</param>
		public void Load(string file_or_dir_name, LoadMode loadMode,string OnlyOne_filename="",bool IsModLoading = false)
		{
			// A plain file that is not a zip is tried as one loose stat file and returns early.
			// Otherwise each zip entry or directory file whose name is a FileList key and whose
			// path matches that entry's path is parsed into a new table. After the entries come,
			// in this order: map info from .lev files, research-point destination columns, names,
			// calculation start, link triggers and change logging.
			PrLog.Enqueue(String.Format("LOAD START from {0}\t\tload params: {1}, {2}, {3}", file_or_dir_name, loadMode.ToString(), OnlyOne_filename, IsModLoading.ToString() ) );
			FileAttributes attr = File.GetAttributes(file_or_dir_name);
			// File.GetAttributes throws for a path that does not exist, so a missing source fails
			// right after the start line is logged.
			bool opened_as_file = (attr & FileAttributes.Directory) != FileAttributes.Directory;

			ZipFile zip = null;
			string[] filenames = null;
			int i = 0;

			if (opened_as_file)
			{
				try
				{
					PrLog.Enqueue("Checking zip archive...");
					CheckZipFile(file_or_dir_name);
					StatStorageType = StorageType.WzFile;
				}
				catch(Exception e)
				{
					string ext = Path.GetExtension(file_or_dir_name).ToLower();
					// An archive extension on a broken archive is rethrown as it is. Any other
					// extension falls through to the loose text-file attempt.
					if (ext == ".wz" || ext == ".crab")
					{
						// file has zip archive extension -> throw
						PrLog.Enqueue("Error: found currupt archive or wrong file format. Files with extension .wz or .crab should have zip archive format");
						PrLog.Enqueue("LOAD END: loading failed");
						throw e;
					}

					// we have text file opened - not archive
					string foundFileName;
					if (TryLoadTextFile(file_or_dir_name, out foundFileName))
					{
						StatStorageType = StorageType.TxtFile;

						// Only LoadIntoProject marks the file as replaced. With OpenProject the
						// state stays Empty, as on the copy TryLoadTextFile created.
						if (loadMode == LoadMode.LoadIntoProject)
							FileList[foundFileName].state = FileState.LoadedAndReplaced; 

						// Logging has to start here because the early return skips the logging,
						// naming, trigger and calculation steps at the end of Load.
						StartFileLogging(foundFileName);

						PrLog.Enqueue("Found text file which fits to format of: " + foundFileName);
						PrLog.Enqueue("LOAD END: Succesfully loaded text file " + foundFileName);
						return;
					}

					PrLog.Enqueue("Error: wrong file. File does not fit to any format.");
					PrLog.Enqueue("LOAD END: loading failed");
					throw e;
				}

				// open zip file
				zip = ZipFile.Read(file_or_dir_name);
				// i holds the entry count, used as the loop bound for both zip and directory
				// sources.
				i = zip.Entries.Count;
				PrLog.Enqueue("zip-file was opened. File contains " + i.ToString() + " zip-entries");
			}
			else
			{
				filenames = Directory.GetFiles(file_or_dir_name, "*.*", SearchOption.AllDirectories);
				// Sorting fixes the order in which files are visited, which also decides which
				// .lev file is read last.
				Array.Sort(filenames);

				i = filenames.Length;
				StatStorageType = StorageType.DataDirectory;
				PrLog.Enqueue("directory was opened. Directory contains " + i.ToString() + " entries");
			}

			for (int zz = 0; zz < i; zz++)
			{
				string name = "";
				string path = "";
				ZipEntry _e = null;

				if (StatStorageType == StorageType.WzFile)
				{
					_e = zip[zz];
					if (_e.IsDirectory)
						continue;
					name = Path.GetFileName(_e.FileName);
					path = _e.FileName;
				}
				else if (StatStorageType == StorageType.DataDirectory)
				{
					name = Path.GetFileName(filenames[zz]);
					// Removing the root folder text leaves a relative path such as
					// "\stats\weapons.txt". CmpFilePath ignores every slash and backslash, so this
					// still equals a list path written as "stats/weapons.txt".
					path = filenames[zz].Replace(file_or_dir_name, "");
				}
				else
				{
					throw new Exception("Stats.Load: incorrect StatStorageType");
				}

				// An .ini entry whose name is a key gets isIniFormat before the path check, so the
				// flag is set even when the path below does not match.
				bool isIni = Path.GetExtension(name).ToLower() == ".ini";
				if (isIni)
				{
					if (FileList.ContainsKey(name))
					{
						StatFile stf = FileList[name];
						stf.isIniFormat = isIni;
					}
				}

				if (!FileList.ContainsKey(name)) continue;
				if (!CmpFilePath(FileList[name].path, path)) continue;

				// With OnlyOne_filename set, every other file is skipped and keeps its current
				// table.
				if (OnlyOne_filename != "" && name != OnlyOne_filename) continue;

				string file_content;
				if (_e != null)
				{
					// load from zip archive
					Ionic.Crc.CrcCalculatorStream stream = _e.OpenReader();
					StreamReader stream_rdr = new StreamReader(stream);
					file_content = stream_rdr.ReadToEnd();
				}
				else
				{
					// load from file
					file_content = File.ReadAllText(filenames[zz]);
				}

				StatFile st = FileList[name];
				// Assigning through the data property also clears the entry's change log and
				// rebinds it to the new table, so the entry's previous table and edit history are
				// discarded.
				st.data = new DataTable(name);
				try
				{
					if (st.IsNames)
					{
						// A names file that already holds names is being replaced, so it is
						// flagged for rewriting on the next save even if no name changes.
						if (st.names_data != null) st.NeedSaveInAnyCase = true;
						ParseNamesFile(out st.names_data, file_content);
						st.Loaded = true;
						NeedUpdateNames = true;
					}
					else if (isIni)
					{
						// .ini sections become rows keyed by a "Code" column holding the section
						// name.
						st.Loaded = LoadIniFile(name, file_content, "Code");
					}
					else
					{
						st.Loaded = LoadStats(name, file_content, st.HaveHeader);
					}
				}
				catch (Exception e)
				{
					// The message is wrapped with the file name. The zip is disposed here because
					// the normal disposal further down is skipped.
					Exception new_e = new Exception(@"Error: loading stat file failed
                                              FileName=" + name + @"
Error message: " + e.Message);
					if (zip != null) zip.Dispose();
					throw new_e;
				}

				FileList[name] = st;

				// LoadedAndReplaced makes pv_Save write the file even with no logged edits. Opened
				// leaves that decision to the change log.
				switch (loadMode)
				{
					case LoadMode.LoadIntoProject:
						st.state = FileState.LoadedAndReplaced;
						break;

					case LoadMode.OpenProject:
						st.state = FileState.Opened;
						break;
				}
			}

			// find map filename
			if (!IsModLoading)
			{
				// Mod loading skips map detection, so a mod's .lev files never replace the current
				// map data. Every .lev entry found calls UpdateFileInfoRecord, so the last one
				// visited decides current_mapname.
				if (StatStorageType == StorageType.WzFile)
				{
					foreach (ZipEntry e in zip)
					{
						if (e.IsDirectory) continue;
						string name = Path.GetFileName(e.FileName);
						// The pattern ends in $, so there is at most one match. Count is 1 exactly
						// when the name ends in ".lev" with at least one character before it.
						MatchCollection m = Regex.Matches(name, @".+\.lev$");
						if (m.Count == 1)
						{
							Ionic.Crc.CrcCalculatorStream stream = e.OpenReader();
							StreamReader stream_rdr = new StreamReader(stream);
							string file_content = stream_rdr.ReadToEnd();
							wzfileinfo.UpdateFileInfoRecord(name, file_content);
							PrLog.Enqueue("Program assumes loaded file/directory as warzone map, because one .lev-file was found");
						}
					}
				}
				else if (StatStorageType == StorageType.DataDirectory)
				{
					for (int j = 0; j < i; j++)
					{
						string name = Path.GetFileName(filenames[j]);
						MatchCollection m = Regex.Matches(name, @".+\.lev$");
						if (m.Count == 1)
						{
							string file_content = File.ReadAllText(filenames[j]);
							wzfileinfo.UpdateFileInfoRecord(name, file_content);
							PrLog.Enqueue("Program assumes loaded file/directory as warzone map, because one .lev-file was found");
						}
					}
				}

				// For example "beta9.wz" gives "beta9".
				wzfileinfo.clear_filename = Path.GetFileNameWithoutExtension(file_or_dir_name);
			}

			// Directory and text sources never opened a zip, so only the archive case disposes
			// one.
			if (StatStorageType == StorageType.WzFile) zip.Dispose();

			// Column index of the function type in the metadata table, used to pick the
			// ResearchPoints rows below.
			int fields_ProcessTypeIndex = statfields.data.Columns.IndexOf("CodeFunctionType");

			foreach (string statFile in FileList.Keys)
			{
				StatFile stflst = FileList[statFile];
				if (stflst.Loaded && ! stflst.IsNames)
				{
					// For every loaded non-names table, registers its CodeFunction columns of type
					// ResearchPoints as destination columns. AddDestinationField ignores repeats,
					// so running Load again adds nothing twice.
					string codeFunctionStatFields_Query = string.Format("filename = '{0}' AND ExpressionType='{1}'", statFile, StatMetadata.GetExType(StatMetadata.ExType.CodeFunction));
					DataRow[] range = statfields.data.Select(codeFunctionStatFields_Query);

					foreach (DataRow row in range)
					{
						if ((StatMetadata.FuncType)row[fields_ProcessTypeIndex] == StatMetadata.FuncType.ResearchPoints)
						{
							CodeFunction_ResearchPoints.AddDestinationField(statFile, (string)row["Caption"]);
						}
					}

				}
			}

			// A full load refreshes all names and attaches the calculator to every dependent file.
			// A single-file load refreshes only that stat file's names and attaches only that
			// file.
			if (OnlyOne_filename == "")
			{
				UpdateNames();
				CodeFunction_ResearchPoints.Start_Automatic_Calculation();
			}
			else
			{
				UpdateNames("", OnlyOne_filename);
				CodeFunction_ResearchPoints.Start_Automatic_Calculation(OnlyOne_filename);
			}

			// attach rowdeleting event for linked tables

			foreach (string statFile in FileList.Keys)
			{
				// Triggers are attached after the name column exists and after every table of this
				// load is in place, since CheckLink inspects the other files' columns.
				StatFile sf = FileList[statFile];

				if ( ! sf.Loaded || sf.IsNames) continue;
				AttachTriggersToDT(sf.data, statFile);
				
			}

			// Logging resumes last, so the WZStats_Name values filled above are written before
			// recording starts.
			foreach (string statFile in FileList.Keys)
				if (IsFileLoaded(statFile) && !FileList[statFile].IsNames)
				{
					StartFileLogging(statFile);
				}

			PrLog.Enqueue("LOAD END: Succesfully loaded: " + file_or_dir_name);
		}

		/// <summary>
		/// Fills WZStats_Name for every row from its Code. The lookup takes the first loaded names
		/// file holding that code, in FileList order, not only the file named in NamesFile, and
		/// writes "name not found" when none has it.
		/// </summary>
		private void UpdateNameColumn(string stat_filename)
		{
			if (FileList[stat_filename].NamesFile == "") return;

			DataTable dt_stat = FileList[stat_filename].data;

			if (!dt_stat.Columns.Contains("Code")) return;

			// The column is added once and reused on later calls, so a refresh overwrites the
			// earlier names.
			if (!dt_stat.Columns.Contains("WZStats_Name")) dt_stat.Columns.Add("WZStats_Name", typeof(string));

			foreach (DataRow row in dt_stat.Rows)
			{
				string code = row["Code"].ToString();
				string name = "name not found";

				foreach (string fname in FileList.Keys)
				{
					if (FileList[fname].IsNames && FileList[fname].Loaded && FileList[fname].names_data.ContainsKey(code))
					{
						name = FileList[fname].names_data[code];
						break;
					}
				}
				row["WZStats_Name"] = name;
			}
		}

		/// <summary>
		/// Обновляет данные о названиях объектов
		/// </summary>
		public void UpdateNames(string OnlyOneNameFile = "", string OnlyOneStatFile = "")
		{
			// Only stat files that are loaded and whose NamesFile is a loaded names file are
			// refreshed. OnlyOneNameFile limits the refresh to stat files using that names file,
			// and OnlyOneStatFile limits it to one stat file.
			foreach (string statfile in FileList.Keys)
			{
				if (OnlyOneStatFile != "" && statfile != OnlyOneStatFile) continue;
				if (!FileList[statfile].Loaded) continue;
				string name_filename = FileList[statfile].NamesFile;
				if (!FileList.ContainsKey(name_filename)) continue;

				if (OnlyOneNameFile != "" && OnlyOneNameFile != name_filename) continue;
				if (FileList[name_filename].IsNames && FileList[name_filename].Loaded)
				{
					UpdateNameColumn(statfile);
				}
			}

			// Cleared after every call, including a call limited to one file.
			NeedUpdateNames = false;
		}

		public void ParseNamesFile(out Dictionary<string, string> names_data, string file)
		{
			names_data = new Dictionary<string, string>(2000);

			// remove comments
			file = Regex.Replace(file, @"(/\*([^*]|[\r\n]|(\*+([^*/]|[\r\n])))*\*+/)|(//.*)", "");

			// remove empty lines
			file = Regex.Replace(file, @"(([\r]|[\n]|[\r\n])+)|(^([\r]|[\n]|[\r\n]))", "\n");

			// remove excessive spaces
			file = Regex.Replace(file, @"([\t]|[ ])+", " ");

			// remove tabs and spaces after end of line
			file = Regex.Replace(file, @"[\t]([\r]|[\n]|[\r\n])", "\n");

			// remove spaces at start and end of file
			file = file.Trim();

			// delete excess data text sequences
			file = file.Replace("_(\"", "").Replace("\")", "").Replace("\"", "");

			string[] lines = file.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

			foreach (string l0 in lines)
			{
				string line = l0.Trim();
				if (line == "") continue;

				int cutIndex = (line.IndexOf(' '));

				// A line without a space has no value and is dropped.
				if (cutIndex < 0) continue;

				string key = line.Substring(0, cutIndex);

				string value = "name loading error";
				if (line.Length >= cutIndex + 1) value = line.Substring(cutIndex + 1);

				// A repeated key keeps its first value. A later value is used only when the stored
				// one is empty.
				if (names_data.ContainsKey(key))
				{
					if (names_data[key] == "" ) names_data[key] = value;
				}
				else
				{
					names_data.Add(key, value);
				}
			}
		}

		/// <summary>
		/// Adds one column per metadata row in metadata order, which TryLoadRow relies on to store
		/// cell k in column k. IsInteger wins over IsBoolean, and everything else is a string.
		/// Expression rows become computed columns and DefaultValue rows get a default; in both
		/// cases ';' in the metadata becomes ','.
		/// </summary>
		protected void SetDataColumns(ref StatFile st, DataRow[] fields)
		{
			int fields_ExTypeIndex = statfields.data.Columns.IndexOf("ExType");
			int fields_IsIntegerIndex = statfields.data.Columns.IndexOf("IsInteger");
			int fields_IsBooleanIndex = statfields.data.Columns.IndexOf("IsBoolean");

			for (int j = 0; j < fields.Length; j++)
			{
				DataColumn c = new DataColumn();
				c.ColumnName = fields[j]["Caption"].ToString();

				if ((bool)fields[j][fields_IsIntegerIndex])
				{
					c.DataType = typeof(Int32);
				}
				else
				{
					if ((bool)fields[j][fields_IsBooleanIndex])
					{
						c.DataType = typeof(Boolean);
					}
					else
					{
						c.DataType = typeof(String);
					}
				}

				StatMetadata.ExType t = (StatMetadata.ExType)fields[j][fields_ExTypeIndex];
				switch (t)
				{
					case StatMetadata.ExType.Expression:
						c.Expression = fields[j]["Expression"].ToString().Replace(';', ',');
						break;

					case StatMetadata.ExType.DefaultValue:
						c.DefaultValue = fields[j]["Expression"].ToString().Replace(';', ',');
						break;
				}

				st.data.Columns.Add(c);
			} // set data table columns
		}

		/// <summary>
		/// Stores cell k into column k, typed by metadata row k. Callers make sure there are no
		/// more cells than fields, and missing trailing cells leave their columns at their
		/// defaults. An empty integer or boolean cell is left unset. Booleans accept true/false or
		/// any integer, so "1" and "2" give true and "0" gives false. Any other non-empty text
		/// fails with err_text and false.
		/// </summary>
		private bool TryLoadRow(string[] cells, DataRow row, DataRow[] fields, out string err_text)
		{
			err_text = "";

			for (int k = 0; k < cells.Length; k++)
			{
				string cell = cells[k].Trim();

				if ((bool)fields[k]["IsInteger"])
				{
					Int32 v = 0;
					bool ok = Int32.TryParse(cell, out v);
					if (ok) row[k] = v;
					else
					{
						if (cell != "")
						{
							err_text = "Error loading data (LoadStats): Cannot convert value to type Int. Value=" + cells[k] + " Line= '" + string.Join(",", cells) + "'";
							return false;
						}
					}
				}
				else if ((bool)fields[k]["IsBoolean"])
				{
					bool v = false;
					bool ok = bool.TryParse(cell, out v);
					if (ok) row[k] = v;
					else
					{
						int i;
						ok = int.TryParse(cell, out i);
						if (ok) row[k] = Convert.ToBoolean(i);
						else
						{
							if (cell != "")
							{
								err_text = "Error loading data (LoadStats): Cannot convert value to type Boolean. Value=" + cells[k] + " Line= '" + string.Join(",", cells) + "'";
								return false;
							}
						}
					}
				}
				else
				{
					row[k] = cell;
				}
			}
			return true;
		}

		/// <summary>
		/// Compares paths with all slashes and backslashes removed, so "stats/weapons.txt" equals
		/// "\stats\weapons.txt". Letter case still counts.
		/// </summary>
		public bool CmpFilePath(string path1, string path2)
		{
			path1 = path1.Replace("/", "");
			path1 = path1.Replace(@"\", "");
			path2 = path2.Replace("/", "");
			path2 = path2.Replace(@"\", "");
			return path1 == path2;
		}

		/// <summary>
		/// Load data into object from file data
		/// </summary>
		/// <param name="file_content">string content of file for uploading</param>
		public bool LoadIniFile(string filename, string file_content, string keyColumnName)
		{
			// Each section becomes a row whose key column holds the section name. columnMap finds
			// a value's column by column name or by metadata Hardcoded Name. Unknown keys get new
			// string columns listed in aIniFields, and usedFields records every column seen, so
			// SaveIniFile writes back only keys that were present. The method always returns true;
			// bad values surface as exceptions from Convert.
			PrLog.Enqueue("loading ini-file: " + filename);
			StatFile st = FileList[filename];
			DataTable stTable = st.data;

			// set columns by statfields record

			DataRow[] fields = statfields.SelectFields(filename);

			SetDataColumns(ref st, fields);

			// Added only when the metadata has no column of that name, so every row has somewhere
			// to keep its section name.
			if ( ! stTable.Columns.Contains( keyColumnName ) )
			{
				stTable.Columns.Add(keyColumnName, typeof(string));
			}

			// parse ini-file
			IniFile ini = new IniFile(file_content, IniMode.ReadString);
			Dictionary<string, int> columnMap = new Dictionary<string, int>(50);

			// for column by datatable
			foreach (DataColumn c in stTable.Columns)
			{
				columnMap.Add(c.ColumnName, c.Ordinal);
			}

			// for column by statfields (needs to be included, even when it is empty)
			foreach (DataRow row in fields)
			{
				string s = (string)(row["Hardcoded Name"]);
				// A Hardcoded Name equal to an existing column name keeps that column's mapping.
				if (!columnMap.ContainsKey(s))
				{
					columnMap.Add(s, stTable.Columns.IndexOf((string)(row["Caption"])));
				}
			}

			// Cleared before parsing, so both lists describe only the text loaded now.
			st.aIniFields.Clear();
			st.usedFields.Clear();

			while (!ini.ReachedEnd())
			{
				var section = ini.GetSection();
				var newRow = stTable.NewRow();
				newRow[keyColumnName] = section.name;

				foreach (var v in section.values)
				{
					int columnIndex;
					if (!columnMap.TryGetValue(v.key, out columnIndex))
					{
						st.aIniFields.Add(v.key);
						columnIndex = stTable.Columns.Add(v.key).Ordinal;
						columnMap.Add(v.key, columnIndex);
					}

					string key = stTable.Columns[columnIndex].ColumnName;
					if (!st.usedFields.ContainsKey(key)) st.usedFields.Add(key, 0);
					if (newRow.Table.Columns[columnIndex].DataType == typeof(int))
					{
						// Convert throws on text such as "abc" in a typed column, and Load wraps
						// that exception with the file name.
						newRow[columnIndex] = Convert.ToInt32(v.value);
					}
					else if (newRow.Table.Columns[columnIndex].DataType == typeof(bool))
					{
						newRow[columnIndex] = Convert.ToBoolean(v.value);
					}
					else
					{
						newRow[columnIndex] = v.value;
					}
				}

				stTable.Rows.Add(newRow);
			}

			return true;
		}

		/// <summary>
		/// Load data into object from file data
		/// </summary>
		/// <param name="filecontent">string content of file for uploading</param>
		public bool LoadStats(string filename, string filecontent, bool HeaderRow)
		{
			// Parses comma-separated text into the entry's table. '\r' and '\n' each count as a
			// break, and blank pieces are skipped. With HeaderRow the first non-blank line is
			// stored verbatim, not parsed; without it, a first line that does not parse is kept
			// the same way instead of failing. A later line with too many cells or a bad typed
			// value throws. The method returns false only when the metadata has no fields for this
			// file and a data line is present.
			PrLog.Enqueue("loading csv-file: " + filename);
			// Recording is suspended so that filling the table is not logged as edits. Load
			// resumes it once loading is finished.
			EndFileLogging(filename);

			StatFile st = FileList[filename];

			// set columns by statfields record

			DataRow[] fields = statfields.SelectFields(filename);

			SetDataColumns(ref st, fields);

			// parse lines
			char[] separator = new char[] { '\n', '\r' };
			string[] lines = filecontent.Split(separator);

			DataTable dt = st.data;

			DataRow r;

			// Reset before parsing, so a line kept from an earlier load is not written out again
			// on save.
			FileList[filename].stored_first_line = "";

			// The piece after the final line break is read too, so a last row without a line break
			// is kept. The empty pieces from "\r\n" are skipped below.
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				if (line.Trim() == "") continue;

				// HeaderRow is a by-value parameter, so clearing it affects only this call.
				if (HeaderRow)
				{
					HeaderRow = false;
					FileList[filename].stored_first_line = line;
					continue;
				}

				// parse pieces
				string[] cells = line.Split(new char[] { ',' });

				// More cells than metadata fields is an error. Fewer cells are allowed and leave
				// the rest of the row at defaults.
				if (cells.Length > fields.Length)
				{
					string err_text;
					if (fields.Length == 0)
					{
						PrLog.Enqueue("Error: fields.Length == 0    loading csv-file failed");
						return false;
					}

					err_text = string.Format(@"Error loading data (LoadStats): Invalid number of columns in csv-file. 
Number of columns should be lesser or equal to number of columns in field description file (stats_metadata.csv)
Line number = {1}, Expected columns count: {2},
line={3}", filename, i, fields.Length, line);

					PrLog.Enqueue(err_text);
					Exception new_e = new Exception(err_text);
					throw new_e;
				}

				r = dt.NewRow();

				ClassResearch calculatedfield = new ClassResearch(this);
				string errtext = "";

				// i is the index in the split array, so this case applies only when the very first
				// piece of the text is a non-blank line.
				if (i == 0)
				{ // try to load first line as data, but ignore any errors - because it can be header line but was deleted
					if (!TryLoadRow(cells, r, fields, out errtext))
					{
						FileList[filename].stored_first_line = line;
					}
					else
					{
						dt.Rows.Add(r);
					}
				}
				else
				{ // don't ignore any errors while loading data
					if (!TryLoadRow(cells, r, fields, out errtext))
					{
						Exception e = new Exception(errtext);
						throw e;
					}
					else
					{
						dt.Rows.Add(r);
					}
				}

			} // lines

			// A single key column becomes a unique constraint. Existing duplicates make setting
			// Unique throw; that is swallowed, so such a table loads without the constraint.
			// Several key columns get no constraint at all.
			if (FileList[filename].KeyColumns != null)
			{
				if (FileList[filename].KeyColumns.Length == 1)
				{
					int columnindex = FileList[filename].KeyColumns[0];
					try
					{
						st.data.Columns[columnindex].Unique = true;
					}
					catch (Exception)
					{}
				}
			}

			return true;
		}

		/// <summary>
		/// Counts GetResearchPoints invocations.
		/// </summary>
		public int calls = 0;

		/// <summary>
		/// Calculation callback of CodeFunction_ResearchPoints. It returns the computed points for
		/// the row's Code, or null when there is no Code column or the value is not above 0.
		/// CalculateInThread writes null as -1, so a computed 0 shows as -1.
		/// </summary>
		private object GetResearchPoints(DataRow item_row)
		{
			// code for setting calculated field research points

			calls++;

			if (!item_row.Table.Columns.Contains("Code")) return null;
			ClassResearch calculatedfield = new ClassResearch(this);
			int v = calculatedfield.ComputeResearchPoints(item_row["Code"].ToString());
			if (v > 0)
				return v;
			return null;
		}

		/// <summary>
		/// Sets current_mapname first so pv_Save renames the .lev entry. When the two names differ,
		/// an existing target is deleted and replaced by a copy of the source, if present, before
		/// saving into it. With equal names the file is saved in place.
		/// </summary>
		public void CompileMap(string new_mapname, string wz_filename, string crab_filename)
		{
			wzfileinfo.current_mapname = new_mapname;
			if (File.Exists(wz_filename) && wz_filename != crab_filename) File.Delete(wz_filename);
			if (File.Exists(crab_filename) && wz_filename != crab_filename) File.Copy(crab_filename, wz_filename);
			wzfileinfo.current_mapname = new_mapname;
			pv_Save(wz_filename, false, Stats.StorageType.WzFile);
		}

		public void Save(string wzfilename, string sourcewzfile = "", StorageType fileType = StorageType.WzFile)
		{
			if (fileType == StorageType.WzFile)
			{
				// The name is forced to end in .crab: "mymod" becomes "mymod.crab" and "mymod.wz"
				// becomes "mymod.wz.crab".
				if (!Regex.IsMatch(wzfilename, @".+\.crab$")) wzfilename += ".crab";

				// File.Copy without overwrite throws when the target already exists.
				if (sourcewzfile != "" && sourcewzfile != wzfilename) File.Copy(sourcewzfile, wzfilename);
			}

			pv_Save(wzfilename, false, fileType);
		}

		/// <summary>
		/// Builds the text of one comma-separated stat file from the non-CodeFunction metadata
		/// fields, in metadata order, so columns without metadata such as WZStats_Name are not
		/// written. Integers and strings are written with ToString, so an unset cell becomes empty.
		/// Booleans are written as 1 or 0, with unset as 0.
		/// </summary>
		public StringBuilder SaveCsvFile(string filename)
		{
			string fields_Query = string.Format("filename = '{0}' AND ExpressionType<>'{1}'", filename, StatMetadata.GetExType(StatMetadata.ExType.CodeFunction));
			DataRow[] fields = statfields.data.Select(fields_Query);

			int fields_CaptionIndex = statfields.data.Columns.IndexOf("Caption");
			int fields_ExTypeIndex = statfields.data.Columns.IndexOf("ExType");
			int fields_IsIntegerIndex = statfields.data.Columns.IndexOf("IsInteger");
			int fields_IsBooleanIndex = statfields.data.Columns.IndexOf("IsBoolean");

			StringBuilder new_stats_file = new StringBuilder();

			StatFile st = FileList[filename];

			// A header file gets its stored first line back, or otherwise a header built from the
			// Hardcoded Name of each field.
			if (st.HaveHeader)
			{ // save header if we need it

				if (st.stored_first_line != "")
				{
					new_stats_file.AppendLine(st.stored_first_line);
				}
				else
				{
					var cells_to_write = new string[fields.Length];

					for (int j = 0; j < fields.Length; j++)
					{
						if ((StatMetadata.ExType)fields[j][fields_ExTypeIndex] != StatMetadata.ExType.CodeFunction)
						{
							cells_to_write[j] = (string)fields[j][statfields.data.Columns.IndexOf("Hardcoded Name")];
						}
					}
					new_stats_file.AppendLine(string.Join(",", cells_to_write));
				}
			}
			else
			{ // save first line truely as header - because we have parsed it as data line
				// Without the header flag, a first line that failed to parse at load is still
				// written back at the top.
				if (st.stored_first_line != "") new_stats_file.AppendLine(st.stored_first_line);
			}

			// save data lines of stat file

			foreach (DataRow row in st.data.Rows)
			{
				var cells_to_write = new List<string>();

				for (int j = 0; j < fields.Length; j++)
				{
					if ((StatMetadata.ExType)fields[j][fields_ExTypeIndex] != StatMetadata.ExType.CodeFunction)
					{
						string value;
						if ((bool)fields[j][fields_IsIntegerIndex])
						{
							value = row[fields[j][fields_CaptionIndex].ToString()].ToString();
						}
						else if ((bool)fields[j][fields_IsBooleanIndex])
						{
							var val = row[fields[j][fields_CaptionIndex].ToString()];
							bool bval;
							if (val == null || val == System.DBNull.Value) bval = false;
							else bval = (bool)val;
							value = Convert.ToInt32(bval).ToString();
						}
						else
						{
							value = row[fields[j][fields_CaptionIndex].ToString()].ToString();
						}
						cells_to_write.Add(value);
					}
				}

				new_stats_file.AppendLine(string.Join(",", cells_to_write));
			}

			return new_stats_file;
		}

		/// <summary>
		/// Writes one section per row, named by the Code column. Metadata columns are written under
		/// their Hardcoded Name only if the key was seen at load, and boolean text is lowercased,
		/// so "True" becomes "true". Code is skipped because it is the section name. Columns
		/// without metadata are written only when listed in aIniFields and the cell is set.
		/// </summary>
		public StringBuilder SaveIniFile(string filename)
		{
			// The metadata is keyed by the .txt name, as in SelectFields.
			string fields_Query = string.Format("filename = '{0}' AND ExpressionType<>'{1}'", filename.Replace(".ini", ".txt"), StatMetadata.GetExType(StatMetadata.ExType.CodeFunction));
			DataRow[] fields = statfields.data.Select(fields_Query);

			int fields_CaptionIndex = statfields.data.Columns.IndexOf("Caption");
			int fieldshardcodedNameIndex = statfields.data.Columns.IndexOf("Hardcoded Name");
			int fields_ExTypeIndex = statfields.data.Columns.IndexOf("ExType");
			int fields_IsIntegerIndex = statfields.data.Columns.IndexOf("IsInteger");
			int fields_IsBooleanIndex = statfields.data.Columns.IndexOf("IsBoolean");

			StringBuilder new_stats_file = new StringBuilder();
			StatFile st = FileList[filename];

			// save data lines of stat file
			string keyColumnName = "Code";

			foreach (DataRow row in st.data.Rows)
			{
				List<IniValue> sectionValues = new List<IniValue>();

				for (int j = 0; j < st.data.Columns.Count; j++)
				{
					string v_name = st.data.Columns[j].ColumnName;

					bool found = false;
					for (int i = 0; i < fields.Length; i++)
					{
						if (v_name == (string)fields[i][fields_CaptionIndex])
						{
							found = true;
							if (v_name == keyColumnName)
							{
								break;
							}
							else if ((StatMetadata.ExType)fields[i][fields_ExTypeIndex] != StatMetadata.ExType.CodeFunction)
							{
								IniValue v = new IniValue();
								v.key = (string)fields[i][fieldshardcodedNameIndex];
								string value = row[(string)fields[i][fields_CaptionIndex]].ToString();

								{
									if ((bool)fields[i][fields_IsBooleanIndex] == true) value = value.ToLower();
									v.value = value;
									if (st.usedFields.ContainsKey(v_name)) sectionValues.Add(v);
								}
							}
						}
					}
					if (!found)
					{
						for (int i = 0; i < st.aIniFields.Count; i++)
						{
							if (v_name == st.aIniFields[i])
							{
								var cellValue = row[v_name];
								if (cellValue != null && cellValue != System.DBNull.Value)
								{
									IniValue v = new IniValue();
									v.key = v_name;
									v.value = row[v_name].ToString();
									sectionValues.Add(v);
								}
							}
						}
					}
				}
				new_stats_file.AppendLine(IniFile.WriteSection(row[keyColumnName].ToString(), sectionValues));
			}

			return new_stats_file;

		}

		/// <summary>
		/// Save current state to file
		/// </summary>
		private void pv_Save(string file_or_dir_name, bool newfile = false, StorageType fileType = StorageType.WzFile)
		{
			// Save steps run in order: open or create the archive or list the directory, rename
			// the .lev entry to current_mapname, handle each FileList entry (delete, sync names,
			// rewrite when changed), write the queued names files, save the archive, then mark
			// every loaded file Opened and every log record saved.
			PrLog.Enqueue("*** Save: " + file_or_dir_name + "    ***");
			ZipFile zip = null;
			string[] filenames = null;

			if (fileType == StorageType.WzFile)
			{
				// A missing target gives a new empty archive, which is created on disk when it is
				// saved at the end.
				if (File.Exists(file_or_dir_name)) zip = ZipFile.Read(file_or_dir_name);
				else zip = new ZipFile(file_or_dir_name);

				int i = zip.Entries.Count;
			}
			else if (fileType == StorageType.DataDirectory)
			{
				filenames = Directory.GetFiles(file_or_dir_name, "*.*", SearchOption.AllDirectories);
				Array.Sort(filenames);

				StatStorageType = StorageType.DataDirectory;
			}

			// update .lev file

			if (fileType == StorageType.WzFile)
			{
				foreach (ZipEntry e in zip)
				{
					if (e.IsDirectory) continue;
					string name = Path.GetFileName(e.FileName);
					MatchCollection m = Regex.Matches(name, @".+\.lev$");
					if (m.Count == 1)
					{
						Ionic.Crc.CrcCalculatorStream stream = e.OpenReader();
						StreamReader stream_rdr = new StreamReader(stream);
						string file_content_old = stream_rdr.ReadToEnd();
						string file_name_old = name;
						string a = file_name_old;
						string b = file_content_old;
						// UpdateMapName replaces the old map name in the level lines and in the
						// entry name. Only a changed entry name leads to replacing the entry. The
						// loop then stops, so the archive's entries are not enumerated any further
						// after being changed.
						wzfileinfo.UpdateMapName(wzfileinfo.current_mapname, ref a, ref b);
						if (a != file_name_old)
						{
							zip.RemoveEntry(file_name_old);
							zip.AddEntry(a, b);
							wzfileinfo.UpdateFileInfoRecord(a, b);
							break;
						}
					}
				}
			}

			// update stat files

			List<string> changed_names_files = new List<string>(10);

			int fields_CaptionIndex = statfields.data.Columns.IndexOf("Caption");
			int fields_ExTypeIndex = statfields.data.Columns.IndexOf("ExType");
			int fields_IsIntegerIndex = statfields.data.Columns.IndexOf("IsInteger");
			int fields_IsBooleanIndex = statfields.data.Columns.IndexOf("IsBoolean");

			foreach (string filename in FileList.Keys)
			{
				StatFile st = FileList[filename]; // stat file

				// A file marked for deletion is removed from the archive or deleted from the
				// directory; for a loose text target the whole target file is deleted. Its names
				// are not synced.
				if (filesToBeDeleted.Contains(filename))
				{
					if (fileType == StorageType.WzFile)
						zip.RemoveEntry(st.path);
					else if (fileType == StorageType.DataDirectory)
					{
						string e = file_or_dir_name + @"\" + st.path.Replace("/", @"\");
						File.Delete(e);
					}
					else if (fileType == StorageType.TxtFile)
					{
						File.Delete(file_or_dir_name);
					}

					PrLog.Enqueue("deleted: " + filename + "  ");
					continue;
				}

				// update regular stat file

				string statFields_Query = string.Format("filename = '{0}' AND ExpressionType<>'{1}'", filename, StatMetadata.GetExType(StatMetadata.ExType.CodeFunction));
				DataRow[] fields = statfields.data.Select(statFields_Query);

				if (!st.IsNames && st.Loaded)
				{
					bool stat_was_modified = false;

					// A file counts as modified when its log has an unsaved record for a column
					// other than WZStats_Name.
					for (int i = 0; i < st.Log.Log.Count; i++)
					{
						if (st.Log.Log[i].ColumnName != "WZStats_Name" && !st.Log.Log[i].Saved)
						{
							stat_was_modified = true;
							break;
						}
					}

					StringBuilder new_stats_file = new StringBuilder();

					// -------------- update name files

					int code_column_index = -1;
					int names_column_index = -1;
					StatFile name_file_st = null;

					string name_filename = st.NamesFile;

					// Names are synced only for tables that have both Code and WZStats_Name and
					// name a names file. If that key is missing or its entry is not a names file,
					// the save stops with an exception after disposing the archive.
					bool UseNameFile = 
						(st.data.Columns.Contains("Code") 
						&& st.data.Columns.Contains("WZStats_Name")
						&& (st.NamesFile != ""));

					if (UseNameFile)
					{
						// search name file entry

						if (!FileList.ContainsKey(name_filename))
						{
							Exception e = new Exception("Error save stats: names file " + name_filename + " not found for stat file " + filename);
							if (zip != null) zip.Dispose();
							throw e;
						}

						name_file_st = FileList[name_filename];

						// update names file, if we need it

						if (!name_file_st.IsNames)
						{ // names file should be marked as names file
							Exception e = new Exception("Error save stats: names file " + name_filename + " should have flag 'names' into file table ");
							if (zip != null) zip.Dispose();
							throw e;
						}

						code_column_index = st.data.Columns.IndexOf("Code");
						names_column_index = st.data.Columns.IndexOf("WZStats_Name");
					}

					// ----------------------

					foreach (DataRow row in st.data.Rows)
					{
						// ---------- update name files

						if (UseNameFile)
						{
							// Pushes each row's displayed name into the names file. An existing
							// code whose name differs is overwritten, and a new code is added only
							// when no other loaded names file already has it. Either change queues
							// the names file for writing.
							string code = row[code_column_index].ToString();
							string name = row[names_column_index].ToString();

							bool needToAdd = false;
							if (name_file_st.names_data.ContainsKey(code))
							{
								if (name_file_st.names_data[code] != name)
								{
									name_file_st.names_data[code] = name;
									needToAdd = true;
								}
							}
							else
							{
								// Every other loaded names file is checked. A code found in one of
								// them is not added to this names file.
								bool AlreadyContainsInOtherNamefiles = false;
								// Example: code X named "Cannon" is missing here but present in
								// another loaded names file, so it is not added here.
								foreach (string fname in FileList.Keys)
								{
									if (FileList[fname].IsNames && fname != name_filename && FileList[fname].Loaded)
									{
										AlreadyContainsInOtherNamefiles = FileList[fname].names_data.ContainsKey(code);
										if (AlreadyContainsInOtherNamefiles) break;
									}
								}

								if (!AlreadyContainsInOtherNamefiles)
								{
									name_file_st.names_data.Add(code, name);
									needToAdd = true;
								}
							}

							if (needToAdd && !changed_names_files.Contains(name_filename)) 
								changed_names_files.Add(name_filename);

							// Marking the names file loaded lets the writing loop below accept it.
							if (!name_file_st.Loaded) name_file_st.Loaded = true;
						} // update name files
					}


					// Written when edits are logged or when the whole file was loaded into the
					// project. Otherwise the target keeps its current copy.
					if (stat_was_modified || st.state == FileState.LoadedAndReplaced)
					{

						if (st.isIniFormat)
							new_stats_file = SaveIniFile(filename);
						else
							new_stats_file = SaveCsvFile(filename);
						
						if (fileType == StorageType.WzFile)
						{
							zip.UpdateEntry(st.path, new_stats_file.ToString());
							PrLog.Enqueue("saved: " + filename + "    mode: zip entry");
						}
						else if (fileType == StorageType.DataDirectory)
						{
							string savepath = file_or_dir_name + @"\" + st.path.Replace("/", @"\");
							File.WriteAllText(savepath, new_stats_file.ToString());
							PrLog.Enqueue("saved: " + filename + "    mode: file in directory");
						}
						else if (fileType == StorageType.TxtFile)
						{
							File.WriteAllText(file_or_dir_name, new_stats_file.ToString());
							PrLog.Enqueue("saved: " + filename + "    mode: text file");
						}

					}
					else
					{
						PrLog.Enqueue("skipped: " + filename + "   reason: no changes was made");
					}

				} // update regular stat file

				// -------------- update names files into zip file

				if (st.IsNames && st.NeedSaveInAnyCase && !changed_names_files.Contains(filename)) changed_names_files.Add(filename);

			} // update stat files





			// update new names files into WZ archive

			foreach (string nm in changed_names_files)
			{
				// Names files are queued here by a changed name or by the NeedSaveInAnyCase flag
				// set in Load or LoadMod. Only loaded ones are written.
				if (FileList[nm].Loaded)
				{
					string namesFilePath = FileList[nm].path;

					string names_file_data_string = "";

					// Each name becomes a line of key, a tab and _("value"), ending in LF. An
					// empty value is written as "Error: name not found". ParseNamesFile reads this
					// back to the same key and value. Names are written only into archives and
					// directories, not into loose text targets.
					foreach (string key in FileList[nm].names_data.Keys)
					{
						string val = FileList[nm].names_data[key].Trim();
						if (val == "") val = "Error: name not found";

						names_file_data_string += key + "\t"+"_(\"" + val + "\")"+"\n";
					}

					if (fileType == StorageType.WzFile)
					{
						zip.UpdateEntry(namesFilePath, names_file_data_string);
						PrLog.Enqueue("names saved: " + nm + "    mode: zip entry");
					}
					else if (fileType == StorageType.DataDirectory)
					{
						string savepath = file_or_dir_name + @"\" + namesFilePath.Replace("/", @"\");
						File.WriteAllText(savepath, names_file_data_string.ToString());
						PrLog.Enqueue("names saved: " + nm + "    mode: file in directory");
					}

				}
			}

			if (fileType == StorageType.WzFile)
			{
				// Zip64 is never used, and entries are compressed with Deflate.
				zip.UseZip64WhenSaving = Zip64Option.Never;
				zip.CompressionMethod = CompressionMethod.Deflate;
				zip.Save(file_or_dir_name);
				zip.Dispose();
				PrLog.Enqueue("zip file updated: " + file_or_dir_name);
			}

			// After writing, every loaded file counts as Opened and every log record as saved.
			// DataWasModified therefore reports false until the next edit or load.
			foreach (StatFile s in FileList.Values)
			{
				if (s.Loaded) s.state = FileState.Opened;
				foreach (DTLogRecord r in s.Log.Log) r.Saved = true;
			}
		}

		/// <summary>
		/// True when at least one entry is loaded, names files included.
		/// </summary>
		public bool CheckForLoadedFiles()
		{
			foreach (string s in FileList.Keys)
			{
				if (FileList[s].Loaded) return true;
			}

			return false;
		}

		/// <summary>
		/// Включает строку в Changelog.txt к данному файлу изменений
		/// </summary>
		/// <param name="statfile">Имя stat-файла, для которого вносится запись в лог</param>
		private void SetLogging(string statfile)
		{
			if (!FileList.ContainsKey("stateditor_Changelog.txt"))
			{
				Exception e = new Exception("File stateditor_Changelog.txt was not found in file table. You should add this file to filelist.csv");
				throw e;
			}

			StatFile log = FileList["stateditor_Changelog.txt"];

			if (!log.Loaded)
			{
				log.data = new DataTable("Operations log");
				log.data.Columns.Add("filename", typeof(string));
				log.data.Columns.Add("filename", typeof(string));
			}


		}

		/// <summary>
		/// Joins the Text of every CheckStats finding with CRLF, and returns true when there are
		/// none.
		/// </summary>
		public bool CheckLinks(out string ErrorMessages)
		{
			ErrorMessages = "";
			foreach (DataRow finding in CheckStats().Rows) ErrorMessages += finding["Text"] + "\r\n";
			return ErrorMessages == "";
		}

		/// <summary>
		/// Returns one row per finding, holding the file and a message. For each loaded stat file
		/// it checks three things: the MaxLines limit; each LinkTable field, whose link must be
		/// valid and whose link_file keys must all exist in this file; and each ListFromFile field,
		/// where every value except "0" must exist in the listed file's key column.
		/// </summary>
		public DataTable CheckStats()
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("File", typeof(string));
			dt.Columns.Add("Text", typeof(string));

			int fieldsCaptionIndex = statfields.data.Columns.IndexOf("Caption");
			int fieldsExTypeIndex = statfields.data.Columns.IndexOf("ExType");
			int fieldsExpressionIndex = statfields.data.Columns.IndexOf("Expression");

			foreach (string filename in FileList.Keys)
			{
				DataRow[] fields = statfields.SelectFields(filename);
				if (FileList[filename].Loaded)
				{
					if (!FileList[filename].IsNames)
					{
						if (FileList[filename].data.Rows.Count > FileList[filename].Checking_MaxLines)
						{
							DataRow error_row = dt.NewRow();
							error_row["File"] = filename;
							error_row["Text"] = "This mod will not work in WZ 2.3.9! \nExceeded maximum size "
								 + FileList[filename].Checking_MaxLines.ToString() +	" of stat-file. \nFile description:"
								 + FileList[filename].FileDescription;
							dt.Rows.Add(error_row);
						}

						if (IsFileLoaded(filename))
						{
							foreach (DataRow field in fields)
							{
								if ((StatMetadata.ExType)field[fieldsExTypeIndex] == StatMetadata.ExType.LinkTable)
								{
									string linkedfieldValue = field[fieldsExpressionIndex].ToString();
									if (linkedfieldValue != "")
									{
										Stats.Linker linker = new Stats.Linker(linkedfieldValue, (string)(field[fieldsCaptionIndex]));
										string errormsg = "";
										if (!linker.CheckLink(this, filename, out errormsg))
										{
											DataRow error_row = dt.NewRow();
											error_row["File"] = filename;
											error_row["Text"] = "Error in checking link: " + errormsg;
											dt.Rows.Add(error_row);
										}
										else
										{

											DataTable dst = FileList[filename].data;
											DataTable dsrc = FileList[linker.link_file].data;
											for (int i = 0; i < dsrc.Rows.Count; i++)
											{
												DataRow[] rows = dst.Select("[" + linker.rkey + "] = '" + dsrc.Rows[i][linker.link_rkey].ToString() + "'");
												// The first row of link_file, and any row whose
												// comma-joined values equal its stored first line,
												// are never reported.
												if ((rows.Length == 0) && (string.Join(",", dsrc.Rows[i].ItemArray) != FileList[linker.link_file].stored_first_line) && (i != 0))
												{
													DataRow error_row = dt.NewRow();
													error_row["File"] = filename;
													error_row["Text"] = string.Format("Error (linked table invalid right key): file={0}, KeyValue={1}, Row={2}", linker.link_file, dsrc.Rows[i][linker.link_rkey].ToString(), string.Join(",", dsrc.Rows[i].ItemArray));
													dt.Rows.Add(error_row);
												}
											}
										}
									}
								}

								if ((StatMetadata.ExType)field[fieldsExTypeIndex] == StatMetadata.ExType.ListFromFile)
								{
									ListFromFile l2f = new ListFromFile((string)(field[fieldsExpressionIndex]));

									// Lists drawn from a file that is not loaded are not checked.
									if (!IsFileLoaded(l2f.lfile)) continue;

									DataTable dstable = FileList[filename].data;
									DataTable dslfile = FileList[l2f.lfile].data;
									foreach (DataRow r in dstable.Rows)
									{

										// "0" stands for no reference and is not looked up.
										if (r[(string)field[fieldsCaptionIndex]].ToString().Trim() == "0") continue;
										DataRow[] rows = dslfile.Select("[" + l2f.lKeyColumn + "] = '" + r[((string)field[fieldsCaptionIndex])].ToString() + "'");
										
										if (rows.Length == 0)
										{
											DataRow error_row = dt.NewRow();
											error_row["File"] = filename;
											error_row["Text"] = string.Format("Error: key not found in linked table. FieldName={0}, KeyValue={1}, Row={2}", (string)field[fieldsCaptionIndex], r[((string)field[fieldsCaptionIndex])].ToString(), string.Join(",", r.ItemArray));
											dt.Rows.Add(error_row);
										}
									}
								}
							}
						}
					}
				} // if loaded
			}

			return dt;
		}

		/// <summary>
		/// Every CodeFunction adds itself here in its constructor.
		/// </summary>
		List<CodeFunction> _codeFunctions;

		/// <summary>
		/// Recalculates every code function now, on the calling thread, instead of waiting for the
		/// timer.
		/// </summary>
		public void CodeFunctions_PerformForcedCalculations()
		{
			foreach (CodeFunction cf in _codeFunctions)
			{
				cf.PerformForcedUpdate();
			}
		}

		/// <summary>
		/// Enables recording for each non-CodeFunction metadata column, and for WZStats_Name when
		/// present, then resumes recording. Columns outside the metadata, such as extra .ini keys,
		/// are not recorded, and neither are the calculated columns.
		/// </summary>
		public void StartFileLogging(string statFile)
		{
			StatFile sf = FileList[statFile];
			DataRow[] sfmdrows = statfields.SelectFields(statFile);

			int fieldsExTypeIndex = statfields.data.Columns.IndexOf("ExType");
			int fieldsCaptionIndex = statfields.data.Columns.IndexOf("Caption");

			for (int i = 0; i < sfmdrows.Length; i++)
			{
				if ((StatMetadata.ExType)sfmdrows[i][fieldsExTypeIndex] != StatMetadata.ExType.CodeFunction)
				{
					sf.Log.EnableColumnLog((string)(sfmdrows[i][fieldsCaptionIndex]));
				}
			}

			if (sf.data.Columns.Contains("WZStats_Name"))
				sf.Log.EnableColumnLog("WZStats_Name");

			sf.Log.ResumeLogging();
		}

		public void EndFileLogging(string statFile)
		{
			StatFile sf = FileList[statFile];
			// Used by LoadStats so that filling a table is not recorded. StartFileLogging undoes
			// it.
			sf.Log.SuspendLogging();
		}

		/// <summary>
		/// True when any file was loaded into the project and not saved since, or when any log
		/// record is unsaved.
		/// </summary>
		public bool DataWasModified()
		{
			foreach (var f in FileList.Values)
			{
				if (f.state == FileState.LoadedAndReplaced)
					return true;
				foreach (var lr in f.Log.Log)
				{
					if (!lr.Saved)
						return true;
				}
			}
			return false;
		}

		public enum StorageType { WzFile, TxtFile, DataDirectory };

		/// <summary>
      /// The kind of load operation
      /// </summary>
      public enum LoadMode { OpenProject, LoadIntoProject }

		/// <summary>
		/// WZstats File description
		/// </summary>
		public class StatFile
		{
			public string path;
			public bool Loaded;
			public bool HaveHeader;
			/// <summary>
			/// Backing field, set only through data, which keeps the change log bound to the
			/// current table.
			/// </summary>
			DataTable pv_data;

			public DataTable data
			{
				get { return pv_data; }
				set
				{
					pv_data = value;
					// Every new table starts with an empty log bound to it, so edits made to the
					// previous table no longer count.
					Log.ClearLog();
					Log.SourceTable = value;
				}
			}

			public bool IsNames;
			/// <summary>
			/// Maps a code to its display name. Filled only for names entries, by ParseNamesFile,
			/// and extended by pv_Save.
			/// </summary>
			public Dictionary<string, string> names_data;

			public string NamesFile;
			public bool NeedSaveInAnyCase;

			public int[] KeyColumns;

			public int Checking_MaxLines;
			public string FileDescription;
			public bool GhostFileFromOriginalWz = false;

			/// <summary>
			/// Holds a verbatim header, or a first line that did not parse. SaveCsvFile writes it
			/// back first.
			/// </summary>
			public string stored_first_line;
			public bool isIniFormat;
			/// <summary>
			/// Keys found in .ini sections that have no metadata field; they became extra string
			/// columns.
			/// </summary>
			public List<string> aIniFields;
			/// <summary>
			/// Used as a set of column names seen at load; the values are always 0.
			/// </summary>
			public Dictionary<string, int> usedFields;

			public DTLog Log;
			public FileState state;

			public StatFile()
			{
				aIniFields = new List<string>();
				usedFields = new Dictionary<string, int>(50);
				// The log starts suspended and the state Empty until a load sets them.
				Log = new DTLog(DTLog.RunType.SuspendLog);
				state = FileState.Empty;
			}

			/// <summary>
			/// Copies the configuration from the file list and the header line. The table, names,
			/// .ini key lists, log and state are not copied and start fresh. KeyColumns refers to
			/// the same array, not a copy.
			/// </summary>
			public StatFile PartialCopy()
			{
				StatFile rv = new StatFile();
				rv.path = path;
				rv.Loaded = Loaded;
				rv.HaveHeader = HaveHeader;
				rv.IsNames = IsNames;
				rv.NamesFile = NamesFile;
				rv.NeedSaveInAnyCase = NeedSaveInAnyCase;
				rv.KeyColumns = KeyColumns;
				rv.Checking_MaxLines = Checking_MaxLines;
				rv.FileDescription = FileDescription;
				rv.GhostFileFromOriginalWz = GhostFileFromOriginalWz;
				rv.stored_first_line = stored_first_line;
				rv.isIniFormat = isIniFormat;
				return rv;
			}
		}

		/// <summary>
		/// Empty until loaded, Opened after an OpenProject load or any save, and LoadedAndReplaced
		/// after a LoadIntoProject load, which forces a rewrite on the next save.
		/// </summary>
		public enum FileState { Empty, Opened, LoadedAndReplaced }

		/// <summary>
		/// Определяет связи между таблицами
		/// </summary>
		public class Linker
		{
			/// <summary>
			/// В каком файле расположена ключевая таблица (работает как правая в связи метод соединения LeftJoin)
			/// </summary>
			public string[] lfiles;

			/// <summary>
			/// Файл, из которого соединяем столбец
			/// </summary>
			public string link_file = "";

			/// <summary>
			/// Ключевоый столбец - в файле привязки (справа)
			/// </summary>
			public string rkey = "";

			/// <summary>
			/// Ключевоый столбец - в файле, из которого соединяем (слева)
			/// </summary>
			public string link_rkey = "";

			/// <summary>
			/// Ключевоый столбец - в файле, из которого соединяем (слева)
			/// </summary>
			public string link_lkey = "";

			/// <summary>
			/// Ключевоый столбец - в файле привязки (справа)
			/// </summary>
			public string lkey = "";

			public string[] linkcolumns;


			/// <summary>
			/// Holds the caption of the metadata field the link was built from.
			/// </summary>
			public string CountColumnName = "";
			public string linkTypeFieldName = "";
			public string[] linkTypes;

			/// <summary>
			/// Создает объект Linker из строки описания в файле метаданных
			/// </summary>
			/// <param name="source">Строка из файла метаданных</param>
			public Linker(string source, string CountColumnName)
			{
				// Parses "name=value" pairs separated by ';', and further splits lfile,
				// linkcolumns and linkTypes on '|'. A piece without exactly one '=' throws,
				// including the empty piece after a trailing ';', and so does an unknown name.
				// Example: "link_file=a.txt; rkey=Code" sets link_file to "a.txt" and rkey to
				// "Code".
				string[] vals = source.Split(new char[] { ';' });
				foreach (string c in vals)
				{
					string[] p = c.Trim().Split(new char[] { '=' });
					if (p.Length != 2)
					{
						Exception e = new Exception("Invalid format of value_list (cells.Lenght != 2). value_list=" + source);
						throw e;
					}
					p[0] = p[0].Trim();
					p[1] = p[1].Trim();
					switch (p[0])
					{
						case "link_file":
							link_file = p[1].Trim();
							break;
						case "lfile":
							lfiles = p[1].Split(new char[] { '|' });
							break;
						case "rkey":
							rkey = p[1];
							break;
						case "link_rkey":
							link_rkey = p[1];
							break;
						case "link_lkey":
							link_lkey = p[1];
							break;
						case "lkey":
							lkey = p[1];
							break;
						case "linkcolumns":
							linkcolumns = p[1].Split(new char[] { '|' });
							break;
						case "linkTypeFieldName":
							linkTypeFieldName = p[1];
							break;
						case "linkTypes":
							linkTypes = p[1].Split(new char[] { '|' });
							break;
						default:
							Exception e = new Exception("Invalid field name '" + p[0] + "' in value_list. value_list=" + source);
							throw e;
					}
				}
				this.CountColumnName = CountColumnName;
			}

			/// <summary>
			/// Collects every problem into ErrMsg and returns true only when there is none. RFile
			/// must be loaded and have rkey, each loaded LFile must have lkey, and link_file must
			/// be loaded and have link_rkey and link_lkey. LFiles that exist but are not loaded are
			/// not errors. linkcolumns has to be present whenever one of these files is loaded,
			/// since it is enumerated then.
			/// </summary>
			public bool CheckLink(Stats stats, string RFile, out string ErrMsg)
			{
				ErrMsg = "";
				if (lfiles == null)
					ErrMsg += "\r\nL-files was not found";

				List<string> copiedcols = new List<string>(20);

				if (!stats.FileList.ContainsKey(RFile))
				{
					ErrMsg += "\r\nRFile was not found in filelist, filename=" + RFile;
				}
				else if (!stats.FileList[RFile].Loaded)
				{
					ErrMsg += "\r\nRFile was not loaded, filename=" + RFile;
				}
				else
				{
					foreach (string s in linkcolumns)
					{
						if (!copiedcols.Contains(s) && stats.FileList[RFile].data.Columns.Contains(s)) copiedcols.Add(s);
					}

					if (!stats.FileList[RFile].data.Columns.Contains(rkey))
					{
						ErrMsg += "\r\nRFile doesn't contain column rkey=" + rkey + ", filename=" + RFile;
					}
				}

				if (lfiles != null)
				{
					foreach (string l in lfiles)
					{
						if (!stats.FileList.ContainsKey(l))
						{
							ErrMsg += "\r\nLFile was not found in filelist, filename=" + l;
						}
						else
						{
							if (stats.FileList[l].Loaded)
							{

								foreach (string s in linkcolumns)
								{
									if (!copiedcols.Contains(s) && stats.FileList[l].data.Columns.Contains(s)) copiedcols.Add(s);
								}

								if (!stats.FileList[l].data.Columns.Contains(lkey))
								{
									ErrMsg += "\r\nLFile doesn't contain column lkey=" + lkey + ", filename=" + l;
								}
							}
						}
					}
				}

				if (!stats.FileList.ContainsKey(link_file))
				{
					ErrMsg += "\r\nlink_file was not found in filelist, filename=" + link_file;
				}
				else if (!stats.FileList[link_file].Loaded)
				{
					ErrMsg += "\r\nlink_file was not loaded, filename=" + link_file;
				}
				else
				{
					foreach (string s in linkcolumns)
					{
						if (!copiedcols.Contains(s) && stats.FileList[link_file].data.Columns.Contains(s)) copiedcols.Add(s);
					}

					if (!stats.FileList[link_file].data.Columns.Contains(link_rkey))
					{
						ErrMsg += "\r\nLlink_file doesn't contain column link_rkey=" + link_rkey + ", filename=" + link_file;
					}

					if (!stats.FileList[link_file].data.Columns.Contains(link_lkey))
					{
						ErrMsg += "\r\nLlink_file doesn't contain column link_lkey=" + link_lkey + ", filename=" + link_file;
					}
				}

				return (ErrMsg == "");

			}

			/// <summary>
			/// Copies data from source into destination rows whose link_lkey equals a source row's
			/// lkey. Missing columns are added only for name, research points and code, compared
			/// without case. Values come from the first matching source row, and only for columns
			/// present in destination and not described in its metadata.
			/// </summary>
			public void Join(Stats stats, string destination_filename, ref DataTable destination, ref DataTable source)
			{
				List<string> copiedcolumns = new List<string>();

				{
					DataTable destinationtable = destination;		// link_file - it is destination - this method can be called many times - for L1, L2,.., Lx
					DataTable sourcetable = source;				// l1,l2,l3 - files with will be linked - source each time - has ended with a number
					List<DataRow> destinationrows = new List<DataRow>();

					foreach (DataColumn dc in sourcetable.Columns)
					{
						if (!destinationtable.Columns.Contains(dc.ColumnName))
						{
							// ignore - do not add this col, do not write it
							if (dc.ColumnName.ToLower() != "name"
							 && dc.ColumnName.ToLower() != "research points"
							 && dc.ColumnName.ToLower() != "code")
							{
								continue;
							}
							destinationtable.Columns.Add(dc.ColumnName, dc.DataType);
						}
					}

					DataRow[] fields = stats.statfields.SelectFields(destination_filename);

					foreach (DataRow row in destinationtable.Rows)
					{
						DataRow[] rows = sourcetable.Select( lkey + "= '" + row[link_lkey] + "'");
						if (rows.Length > 0)
						{
							foreach (DataColumn dc in sourcetable.Columns)
							{
								bool b = false;
								foreach (DataRow dr in fields)
								{
									if (dr["Caption"].ToString() == dc.ColumnName)
									{
										b = true;
										break;
									}
								}
								if (b == false)
									if (destinationtable.Columns.Contains(dc.ColumnName)) row[dc.ColumnName] = rows[0][dc];
							}

						}
					}
				}
			}

		}

		public class ListFromFile
		{
			//ListFromFile=lfile=research_start.txt;lKeyColumn=rsid;lNameColumn=descrip STR_R_RESEARCH_LF

			public string lfile;
			public string lKeyColumn;
			public string lNameColumn;

			public ListFromFile(string expression)
			{
				// Uses the same "name=value;..." form as Linker. A piece without exactly one '='
				// or an unknown name throws.
				var parts = expression.Split(new char[] { ';' });
				foreach (string c in parts)
				{
					string[] p = c.Trim().Split(new char[] { '=' });
					if (p.Length != 2)
					{
						Exception e = new Exception("StatsMetadata error: Invalid format of expression (cells.Lenght != 2). expression=" + expression);
						throw e;
					}
					p[0] = p[0].Trim();
					p[1] = p[1].Trim();
					switch (p[0])
					{
						case "lfile":
							this.lfile = p[1].Trim();
							break;
						case "lKeyColumn":
							this.lKeyColumn = p[1].Trim();
							break;
						case "lNameColumn":
							this.lNameColumn = p[1].Trim();
							break;
						default:
							Exception e = new Exception("StatsMetadata error: Invalid field name '" + p[0] + "' in value_list. value_list=" + expression);
							throw e;
					}
				}
			}

		}

		/// <summary>
		/// Класс для работы с метаданными о файле (wzfileinfo.txt)
		/// </summary>
		public class WZFileInfo
		{
			private Stats stats;

			/// <summary>
			/// Содержит имя уровня, которое задано в редакторе, но еще не сохранено
			/// Списки файлов и прочие данные уровня могут не соответствовать этому имени - важно!
			/// </summary>
			public string current_mapname;

			/// <summary>
			/// Содержит имя уровня, сохраненное в файле уровня
			/// Списки файлов и прочие данные уровня должны соответствовать этому имени
			/// </summary>
			public string original_mapname;

			/// <summary>
			/// Первые три символа имени файла уровня
			/// </summary>
			public string map_prefix;

			/// <summary>
			/// Очищенное от дополнительной информации имя левела - например beta9
			/// </summary>
			public string clear_filename;

			public WZFileInfo(Stats openedstats)
			{
				stats = openedstats;

				// All names start empty, so GenerateNextVersionName returns an empty string until
				// UpdateFileInfoRecord has set original_mapname.
				current_mapname = original_mapname = clear_filename = map_prefix = "";
			}

			/// <summary>
			/// Alphabet of counter digits used by GenUniqNum; a character's position in it is its
			/// value.
			/// </summary>
			string mychars = @"0123456789ABCDEFGHIJKLMNOPQRSTUWXYZ";


			/// <summary>
			/// Reads the map name from the .lev text into current_mapname. The first time, it
			/// builds the wzfileinfo.txt table with one row holding "original map name" and that
			/// name. Later calls read original_mapname back from that table, falling back to the
			/// current name. FileList must contain wzfileinfo.txt, and its metadata needs at least
			/// two columns, for the parameter and the value.
			/// </summary>
			public void UpdateFileInfoRecord(string lev_file_name, string lev_file_content)
			{
				current_mapname = ExtractMapName(lev_file_name, lev_file_content);

				if (!stats.FileList["wzfileinfo.txt"].Loaded)
				{

					StatFile st = stats.FileList["wzfileinfo.txt"];

					st.data = new DataTable("wzfileinfo.txt");

					DataRow[] fields = stats.statfields.SelectFields("wzfileinfo.txt");

					stats.SetDataColumns(ref st, fields);

					DataRow newrow = st.data.NewRow();
					newrow[0] = "original map name";
					newrow[1] = current_mapname;
					original_mapname = newrow[1].ToString();
					st.data.Rows.Add(newrow);

					stats.FileList["wzfileinfo.txt"].Loaded = true;
				}
				else
				{
					foreach (DataRow row in stats.FileList["wzfileinfo.txt"].data.Rows)
					{
						string param = row[0].ToString();
						string val = row[1].ToString();

						if (param == "original map name")
							original_mapname = val;
					}

					if (original_mapname == "")
						original_mapname = current_mapname;
				}

				// The prefix is the first three characters of the level file name.
				map_prefix = ExtractMapPrefix( lev_file_name );
			}

			/// <summary>
			/// Increments a two-character counter over mychars. "01" gives "02", "09" gives "0A",
			/// and "0Z" carries to "10" because Z is the last character. When both characters are
			/// the last one, or the first is not in the alphabet, or the length is not two, the
			/// result is "01". A second character outside the alphabet gives the first character
			/// followed by "1".
			/// </summary>
			public string GenUniqNum(string c)
			{
				int mc_l = mychars.Length - 1;
				int x = mychars.IndexOf(c[0]);
				int y = mychars.IndexOf(c[1]);

				if (x > mc_l || x < 0 ||
					c.Length != 2 || y > mc_l) return "01";


				if (y < 0) return c[0] + "1";
				if (y == mc_l)
				{
					if (x == mc_l) return "01";
					else return mychars[x + 1] + "0";
				}

				// The empty string makes this string concatenation; adding two chars directly
				// would add their codes as integers.
				return c[0] + "" + mychars[y + 1];
			}

			/// <summary>
			/// Генерирует уникальное имя для уровня из имени, указанного в любом левел-файле - не учитывает current_mapname этого класса
			/// </summary>
			public string MakeNameAuto(string current_name)
			{
				// A name equal to the original gets "_01". A name longer than four characters that
				// ends in '_' plus two characters has those two incremented, so "Rush_01" becomes
				// "Rush_02". Anything else gets "_01" appended.
				if (current_name == original_mapname)
				{
					return original_mapname + "_01";
				}
				else
				{

					//if currentname has format ........._Num2     
					// где Num2 две цифры и буквы
					bool b = Regex.IsMatch(current_name, @".+[_]..$") && current_name.Length > 4;

					if (b)
					{
						return current_name.Remove(current_name.Length - 2) + GenUniqNum(current_name.Substring(current_name.Length - 2, 2));
					}

					return current_name + "_01";
				}
			}

			/// <summary>
			/// Substring throws for names shorter than three characters.
			/// </summary>
			private string ExtractMapPrefix(string level_filename)
			{
				string prefix = level_filename.Substring(0, 3);
				return prefix;
			}

			/// <summary>
			/// Takes the value of the first non-empty "level" key in the .lev text, then drops a
			/// leading "Sk-" in any case and a trailing "-T1" to "-T7". Example: "Sk-Rush-T1" gives
			/// "Rush". A text without a level key throws.
			/// </summary>
			public string ExtractMapName(string level_filename, string level_file_contents)
			{
				Dictionary<string, string> d;
				stats.ParseNamesFile(out d, level_file_contents);

				if (!d.ContainsKey("level"))
				{
					Exception e = new Exception("ExtractMapName: level key not found in file: "+level_filename);
					throw e;
				}

				string name = d["level"];

				name = Regex.Replace(name, @"^(S|s)(K|k)[-]", "");
				name = Regex.Replace(name, @"[-]([t]|[T])([1]|[2]|[3]|[4]|[5]|[6]|[7])$","");

				return name;
			}

			/// <summary>
			/// Replaces the old name with the new one in every line containing "level" followed by
			/// whitespace, and in the file name. Example: with old "Rush" and new "Rush_01", "level
			/// Sk-Rush-T1" becomes "level Sk-Rush_01-T1".
			/// </summary>
			public void UpdateMapName(string new_name, ref string level_filename, ref string level_file_contents)
			{
				string old_name = ExtractMapName(level_filename, level_file_contents);

				string[] cells = level_file_contents.Split(new char[] { '\n' });
				for (int i = 0; i < cells.Length; i++)
				{
					if (Regex.IsMatch(cells[i], @"level[\s].+"))
					{
						cells[i] = cells[i].Replace(old_name, new_name);
					}
				}

				level_filename = level_filename.Replace(old_name, new_name);
				level_file_contents = string.Join("\n", cells);
			}

			/// <summary>
			/// Новое имя является оптимальным для сохранения нового левела.
			/// </summary>
			public string GenerateNextVersionName()
			{
				// Proposes the next map name: from the original when the current name is unchanged
				// or empty, otherwise from the current name. Example: original "Rush" with current
				// "Rush_01" gives "Rush_02".
				if (original_mapname == "") return "";

				if (current_mapname == original_mapname || current_mapname == "")
				{
					return MakeNameAuto(original_mapname);
				}
				else
					if (current_mapname != original_mapname)
					{
						return MakeNameAuto(current_mapname);
					}

				return "";
			}



		}

		/// <summary>
		/// Class for functions of fields based on formulas working with other fields
		/// </summary>
		public class CodeFunction
		{
			private Stats stats;

			// dictionary Filename => List of names of new or existing fields
			private Dictionary<string, List<string>> ResultingFields;

			// dictionary which contains dictionaries: filename => list of dependent fields
			private Dictionary<string, Dictionary<string, bool>> DependentFields;

			// dictionary which contains FileName as  key
			// atention: any of DependentFields and DependentFiles should be presented
			private Dictionary<string, int> DependentFiles;

			// handlers attached to ColumnChanged of dependent files, kept to be able to detach them
			private Dictionary<string, DataColumnChangeEventHandler> ColumnChangedHandlers = new Dictionary<string, DataColumnChangeEventHandler>(10);

			/// <summary>
			/// CalculateFuncRef returns one value per row, and that same value is stored in every
			/// destination column of the row.
			/// </summary>
			public delegate object CalculateFuncRef_Method(DataRow row);
			public	CalculateFuncRef_Method CalculateFuncRef;

			/// <summary>
			/// Time of the latest change notice. The timer runs the calculation only once four
			/// seconds have passed since then.
			/// </summary>
			public DateTime LastUpdateTry;
			/// <summary>
			/// True while a timer run is pending, which keeps PerformLazyUpdate from restarting the
			/// timer.
			/// </summary>
			public bool UpdateTimerStarted;
			/// <summary>
			/// Files whose table currently has a handler. AttachEventsToFile checks it, so a table
			/// is subscribed at most once.
			/// </summary>
			public Dictionary<string, bool> AttachedEvents;

			/// <summary>
			/// Target of Send when tables are read and written. When the creating thread has no
			/// context, a plain SynchronizationContext is used, whose Send runs the delegate on the
			/// calling thread.
			/// </summary>
			public SynchronizationContext context;

			public CodeFunction( Stats stats, CalculateFuncRef_Method CalculateFieldMethod)
         {
				context = SynchronizationContext.Current ?? new SynchronizationContext();

				this.stats = stats;
				DependentFiles = new Dictionary<string, int>(10);
				ResultingFields = new Dictionary<string, List<string>>(10);
				DependentFields = new Dictionary<string, Dictionary<string, bool>>(10);

				this.CalculateFuncRef = CalculateFieldMethod;

				// The interval is set by PerformLazyUpdate. With a synchronizing object, Elapsed
				// runs on that object's thread; without one it runs on a thread-pool thread.
				UpdaterTimer = new System.Timers.Timer();
				UpdaterTimer.Elapsed += new ElapsedEventHandler(ElapsedEvent_RunUpdaterByTimer);
				UpdaterTimer.SynchronizingObject = stats.SynchronizingObjectForm as ISynchronizeInvoke; 

				UpdateTimerStarted = false;
				LastUpdateTry = DateTime.MinValue;

				AttachedEvents = new Dictionary<string, bool>(10);

				if ( ! stats._codeFunctions.Contains( this ) ) stats._codeFunctions.Add( this );
         }

			/// <summary>
			/// Adds new column or replaces existed column with new-calculated column to attach results of function
			/// </summary>
			/// <param name="filename">file for result</param>
			/// <param name="fieldname">fieldname for result (name of columns in DataTable)</param>
			public void AddDestinationField( string filename, string fieldname )
			{
				if ( ! ResultingFields.ContainsKey( filename ) )
					ResultingFields.Add( filename, new List<string>() );

				if ( ! ResultingFields[ filename ].Contains( fieldname ) )
					ResultingFields[ filename ].Add( fieldname );
			}

			/// <summary>
			/// Second way - if this method was used, all changes in the file will leads to updating CodeFunction
			/// </summary>
			/// <param name="filename"></param>
			/// <param name="fieldname"></param>
			public void AddDependentField( string filename, string fieldname )
			{
				if ( ! DependentFields.ContainsKey( filename ) )
					DependentFields.Add( filename, new Dictionary<string,bool>(10) );
				
				if ( ! DependentFields[ filename ].ContainsKey( fieldname ) )
					DependentFields[ filename ].Add( fieldname, true );
			}

			/// <summary>
			/// First way: every new row creation in any of dependentfiles, cause update CodeFunction
			/// </summary>
			/// <param name="filename"></param>
			public void AddDependetnFile( string filename )
			{
				if ( ! DependentFiles.ContainsKey( filename ) )
					DependentFiles.Add( filename, 0 );
			}

			public void AddDependentFiles( string[] filenames )
			{
				foreach ( string lfilename in filenames )
				{
					if ( ! DependentFiles.ContainsKey( lfilename ) )
						DependentFiles.Add( lfilename, 0 );
				}
			}

			/// <summary>
			/// Works in two passes, both through context.Send. The first computes one value per row
			/// for every destination file into ThUpdateList, indexed by file, then row, then
			/// destination column index. The second writes them back, with null written as -1.
			/// </summary>
			private void CalculateInThread()
			{
				// make calculation in thread
				Dictionary<string, Dictionary<int, object>[]> ThUpdateList = new Dictionary<string, Dictionary<int, object>[]>(100);

				try
				{
					// The tables are read on the context's thread, where the user edits them, so no
					// edit changes a table while the calculation reads it.
					context.Send( delegate(object s)
					{
						foreach ( string filename in ResultingFields.Keys )
						{
							List<string> fieldnames = ResultingFields[ filename ];

							// if file loaded and it hasn't updated list yet
							if ( stats.FileList[ filename ].Loaded && ( ! ThUpdateList.ContainsKey( filename ) ) )
							{
								DataTable dt = stats.FileList[ filename ].data;
								int rowCount = dt.Rows.Count;
								var updatedDataForFile = new Dictionary<int, object>[ rowCount ];

								for ( int i = 0; i < rowCount; i++ )
								{
									// The row count was read before the loop; this check guards against
									// rows removed while the calculation runs.
									if ( i < dt.Rows.Count )
									{
										updatedDataForFile[ i ] = new Dictionary<int, object>();
										object v = CalculateFuncRef.Invoke( dt.Rows[ i ] );
										for ( int j = 0; j < fieldnames.Count; j++ )
										{
											updatedDataForFile[ i ].Add( j, v );
										}
									}
								}

								ThUpdateList.Add( filename, updatedDataForFile );
							}
						}
					}, null );
				}
				catch (InvalidAsynchronousStateException)
				{
					// Send throws this when the context's thread has ended, and the calculation is
					// then abandoned.
					return;
				}

				// main thread updating data
				// do not use Invoke, it is wrong in some cases
				// instead wait until operator was finished
				// - it slightly reduce calculation speed, but significantly improves smoothness of interface

				if ( context != null )
				{

					try
					{
						context.Send( delegate(object s)
						{
							// SynchronizingObjectForm has to be a VirtualForm here, because its
							// loading panel is shown and hidden around the writes.
							VirtualForm vf = stats.SynchronizingObjectForm as VirtualForm;
							vf.ShowLoadingPanel( "" );

							foreach ( string filename in ResultingFields.Keys )
							{
								List<string> fieldnames = ResultingFields[ filename ];
								if ( stats.FileList[ filename ].Loaded )
								{
									bool hasAttachedEvents = DependentFiles.ContainsKey( filename ) || DependentFields.ContainsKey( filename );
									DataTable dt = stats.FileList[ filename ].data;

									// Handlers are removed while results are written and restored
									// afterwards, so the calculator's own writes do not schedule
									// another run.
									if ( hasAttachedEvents ) DetachEventsFromFile( filename );

									int rowCount = ThUpdateList[ filename ].Length;

									// Also bounded by the current row count, in case rows were
									// removed between the two passes.
									for ( int i = 0; i < rowCount && i < dt.Rows.Count; i++ )
									{
										for ( int j = 0; j < fieldnames.Count; j++ )
										{
											if ( ThUpdateList[ filename ][ i ][ j ] == null )
												dt.Rows[ i ][ fieldnames[ j ] ] = -1;
											else
												dt.Rows[ i ][ fieldnames[ j ] ] = ThUpdateList[ filename ][ i ][ j ];
										}
									}

									if ( hasAttachedEvents ) AttachEventsToFile( filename );
								}
							}
							vf.HideLoadingPanel( "" );

						}, null );
					}
					catch (InvalidAsynchronousStateException)
					{
					}
				}
			}

			/// <summary>
			/// Updates the result. This is should be runned asynchronously, in separate thread to make interface so smooth
			/// </summary>
			public void UpdateCalculationResults()
			{
				// Captures the caller's context; the worker thread then hands each pass back to it
				// through Send.
				context = SynchronizationContext.Current ?? new SynchronizationContext();

				Thread th = new Thread(new ThreadStart(CalculateInThread));
				th.Start();
         }

			/// <summary>
			/// This method called when every column was changed to check for exact dependetn filed and update CodeFunction
			/// </summary>
			private void Column_Changed( object sender, DataColumnChangeEventArgs e, string filename )
			{
				// Reacts only to dependent columns. For a modified row, integer and string values
				// are compared with their original version, and other types as objects. Rows in
				// any other state always count as changed. A real change schedules a lazy
				// recalculation.
				if ( ! DependentFields.ContainsKey( filename ) ) return;
				Dictionary<string, bool> dictColumns = DependentFields[ filename ];
				if ( ! dictColumns.ContainsKey( e.Column.ColumnName ) ) return;

				// update CodeFunction
				bool modified = false;
				if ( e.Row.RowState == DataRowState.Modified )
				{
					if ( e.Row[ e.Column, DataRowVersion.Original ] == null )
						modified = true;
					else if ( e.Column.DataType == typeof( int ) )
						modified = ( (int)( e.Row[ e.Column ] ) != (int)( e.Row[ e.Column, DataRowVersion.Original ] ) );
					else if ( e.Column.DataType == typeof( string ) )
						modified = ( (string)( e.Row[ e.Column ] ) != (string)( e.Row[ e.Column, DataRowVersion.Original ] ) );
					else
						modified = ( e.Row[ e.Column ] != e.Row[ e.Column, DataRowVersion.Original ] );
				}
				else
				{
					modified = true;
				}

				if (modified) PerformLazyUpdate();
			}

			public System.Timers.Timer UpdaterTimer;

			/// <summary>
			/// With the 5 s interval set in PerformLazyUpdate, a tick less than four seconds after
			/// the latest change is skipped and the timer keeps running. Example: with edits at 0 s
			/// and 3 s, the tick at 5 s sees 2 s and waits; the tick at 10 s sees 7 s, stops the
			/// timer and starts the calculation.
			/// </summary>
			private void ElapsedEvent_RunUpdaterByTimer(object source, ElapsedEventArgs e)
			{
				if ((DateTime.Now - LastUpdateTry).TotalSeconds < 4) return;

				if (!UpdateTimerStarted) return;
				LastUpdateTry = DateTime.Now;
				UpdaterTimer.Stop();
				UpdateCalculationResults();
				UpdateTimerStarted = false;
			}

			/// <summary>
			/// lazy update runs the calculation only after a few seconds without changes.
			/// </summary>
			private void PerformLazyUpdate()
			{
				// Each change pushes LastUpdateTry forward, but the timer is started only for the
				// first change of a burst.
				LastUpdateTry = DateTime.Now;
				if ( ! UpdateTimerStarted )
				{	
					UpdateTimerStarted = true;
					UpdaterTimer.Interval = 5000;
					UpdaterTimer.Start();
				}
			}

			/// <summary>
			/// Recalculates all data
			/// </summary>
			public void PerformForcedUpdate()
			{
				// Clearing the flag makes a pending timer tick return without starting another
				// run. The calculation then runs now, on the calling thread.
				UpdateTimerStarted = false;
				CalculateInThread();
			}

			/// <summary>
			/// This method called when every row was changed to update CodeFunction
			/// </summary>
			private void Row_Changed(object sender, DataRowChangeEventArgs e)
			{
				// Any row change in a dependent file schedules a lazy recalculation.
				PerformLazyUpdate();
			}

			/// <summary>
			/// Mirrors AttachEventsToFile. RowChanged can be removed with a new delegate because
			/// delegates to the same method and instance are equal. The column handler is an
			/// anonymous delegate, so the stored instance from ColumnChangedHandlers has to be
			/// used.
			/// </summary>
			private void DetachEventsFromFile( string filename )
			{
				if ( ! AttachedEvents.ContainsKey( filename ) ) return;

				if ( DependentFiles.ContainsKey( filename ) )
				{
					stats.FileList[filename].data.RowChanged -= new DataRowChangeEventHandler(Row_Changed);
					AttachedEvents.Remove( filename );
					return;
				}

				if ( DependentFields.ContainsKey( filename ) )
				{
					foreach ( string fieldname in DependentFields[ filename ].Keys )
					{
						DataTable dt = stats.FileList[ filename ].data;
						if ( dt.Columns.Contains( fieldname ) )
						{
							DataColumnChangeEventHandler handler;
							if ( ColumnChangedHandlers.TryGetValue( filename, out handler ) )
							{
								dt.ColumnChanged -= handler;
								ColumnChangedHandlers.Remove( filename );
							}
							AttachedEvents.Remove( filename );
							return;
						}
					}
				}
			}

			/// <summary>
			/// Skips files already subscribed or not loaded. A file in DependentFiles gets a
			/// RowChanged handler. Otherwise, as soon as one dependent field is a column of the
			/// table, a single ColumnChanged handler is attached, and Column_Changed filters by all
			/// dependent fields itself.
			/// </summary>
			private void AttachEventsToFile( string filename )
			{
				if ( AttachedEvents.ContainsKey( filename ) ) return;
				if ( ! stats.FileList[ filename ].Loaded ) return;

				if ( DependentFiles.ContainsKey( filename ) )
				{
					stats.FileList[ filename ].data.RowChanged += new DataRowChangeEventHandler( Row_Changed );
					AttachedEvents.Add( filename, true );
					return;
				}
				if ( DependentFields.ContainsKey( filename ) )
				{
					foreach ( string fieldname in DependentFields[ filename ].Keys )
					{
						DataTable dt = stats.FileList[ filename ].data;
						if ( dt.Columns.Contains( fieldname ) )
						{
							DataColumnChangeEventHandler handler = new DataColumnChangeEventHandler( delegate(object sender, DataColumnChangeEventArgs e) { Column_Changed(sender, e, filename); } );
							ColumnChangedHandlers[ filename ] = handler;
							dt.ColumnChanged += handler;
							AttachedEvents.Add( filename, true );
							return;
						}
					}
				}
			}

			/// <summary>
			/// Initiates CodeFunction/
			/// Updates result and retreives all fields for autoupdating with updating result
			/// </summary>
			public void Start_Automatic_Calculation( string _only_one_filename = "" )
			{
				// Attaches handlers for one file, or for every dependent file and field file, then
				// schedules a lazy run. The first calculation after a load therefore happens once
				// the timer sees four seconds without changes.
				if ( _only_one_filename != "" )
				{
					AttachEventsToFile( _only_one_filename );
				}
				else
				{
					foreach ( string filename in DependentFiles.Keys )
					{
						AttachEventsToFile( filename );
					}

					foreach ( string filename in DependentFields.Keys )
					{
						AttachEventsToFile( filename );
					}
				}

				PerformLazyUpdate();
			}
		}

	}
}
