using System.Collections.Generic;

namespace WZStats_freecode
{
	/// <summary>
	/// One section as read by IniFile.GetSection or passed to IniFile.WriteSection; values keep
	/// input order and duplicate keys are kept.
	/// </summary>
	public class IniSection
	{       
		public string name;
		public List<IniValue> values;
		
	}
	
	/// <summary>
	/// Class representing a key-value pair inside an <see cref="IniSection"/>
	/// </summary>
	public class IniValue
	{
		public string key;
		public string value;
		
	}

}
