using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WZStats_freecode
{
	/// <summary>
	/// Class with Ini file reading capabilites.
	/// </summary>
	public class IniFile
	{
		private FileStream fs;
		private TextReader sr;
		private string lastReadLine = "";
		private bool reachedEnd;
		private bool didntStarted;
		
		/// <summary>
		/// Initilizes the class file reader.
		/// </summary>
		/// <param name="file"> The file to read or the string with INI data. </param>
		/// <param name="mode"> The mode to be used. </param>
		/// <exception cref = "FileNotFoundException">May throw a FileNotFoundException if the file can't be found.</exception>
		public IniFile(string file, IniMode mode)
		{
			switch (mode)
			{
				//Init FileStream and StreamReader
				case IniMode.ReadFile:
					fs = new FileStream(file, FileMode.Open, FileAccess.Read);
					sr = new StreamReader(fs);
					break;
				//Init StringReader only
				case IniMode.ReadString:
					fs = null;
					sr = new StringReader(file);
					break;
			}
			this.reachedEnd = false;
			this.didntStarted = true;
		}
		
		/// <summary>
		/// Grabs next valid section and returns it.
		/// </summary>
		public IniSection GetSection()
		{
			bool startedGettingValues = false;
			// Once reading has begun, ReachedEnd peeks no line, so a header held in lastReadLine stays.
			this.didntStarted = false;
			IniSection section = null;
			string s = "";
			do
			{
				// A header line read while finishing the previous section is held in lastReadLine,
				// so it is reused here before reading on.
				if (this.lastReadLine == "")
				{
					s = this.sr.ReadLine();
				}
				else
				{
					s = this.lastReadLine;
					this.lastReadLine = "";
				}
				// Stop at the end of the input.
				if (s == null) {
					break;
				}
				MatchCollection r = Regex.Matches(s, @"^( |\t)*[\[].+[\]]( |\t)*$");
				if (startedGettingValues)
				{
					//If this regex is past the first regex it's a new section and we set the lastReadLine
					if (r.Count > 0)
					{
						if (r.Count == 1)
						{
							// Push the next header back so the following call starts that section;
							// the loop stops without reading further.
							this.lastReadLine = s;
							break;
						}
						else
						{
							Exception e = new Exception("IniFile::GetSection(): found more than 1 match %[%]% in line: " + s);
							throw e;
						}
					}
					else
					{
						//Get key-value pairs
						MatchCollection r1 = Regex.Matches(s, @"^.+[=]( |\t)*(\""){0,1}.+(\""){0,1}( |\t)*$");
						// A line without '=' after the header is skipped, as are lines before the
						// first header. Quotes are not stripped: key = "a b" gives the value "a b"
						// with its quotes.
						if (r1.Count > 0)
						{
							
							if (r1.Count == 1)
							{
								string raw_pair = r1[0].Value;
								// Only the first '=' splits the pair, so "a=b=c" gives key "a" and
								// value "b=c".
								int equal_sign = raw_pair.IndexOf("=");
								string key = raw_pair.Substring(0, equal_sign).Trim();
								
								IniValue value = new IniValue();
								value.key = key;
								value.value = raw_pair.Substring(equal_sign + 1).Trim();
								section.values.Add(value);
							}
							else
							{
								Exception e = new Exception("IniFile::GetSection(): found more than 1 match %=% %=\"%\" in line: " + s);
								throw e;
							}
						}
					}
				}
				else
				{
					if (r.Count > 0)
					{
						//If this regex is the first starts the section obj and gets it's name
						if (r.Count == 1)
						{
							// Every bracket is removed, so "[a[b]]" gives the name "ab".
							string name = r[0].Value.Replace("[", "").Replace("]", "").Trim();
							
							section = new IniSection();
							section.values = new List<IniValue>();
							section.name = name;
							startedGettingValues = true;
							
						}
						else
						{
							Exception e = new Exception("IniFile::GetSection(): found more than 1 match %[%]% in line: " + s);
							throw e;
						}
					}
				}
			} while (s != null);
			
			// Returns null when the input holds no further header; reachedEnd is set only once the
			// reader returns null.
			if (s == null)
			{
				this.reachedEnd = true;
			}
			
			return section;
		}
		public static string WriteSection(string sectionName, List<IniValue> values)
		{
			string iniSection = "[" + sectionName + "]" + "\r\n";
			foreach(IniValue val in values)
			{
				iniSection += val.key + " = " + val.value + "\r\n";
			}
			return iniSection;
		}
		public bool ReachedEnd()
		{
			
			if (this.didntStarted)
			{
				this.didntStarted = false;
				// Peeks the first line so empty input reports the end before any GetSection call;
				// the peeked line is handed to GetSection through lastReadLine.
				this.lastReadLine = sr.ReadLine();
				this.reachedEnd = (this.lastReadLine == null);
			}
			
			return this.reachedEnd;
		}
		public void Close()
		{
			this.sr.Close();
			if (fs != null) {
				this.fs.Close();
			}
		}
	}
}
