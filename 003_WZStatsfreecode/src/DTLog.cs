using System.Collections.Generic;
using System.Data;

namespace WZStats_freecode
{
	/// <summary>
	/// Change log of one stat table: while logging runs, it records each change to an enabled
	/// column, each added row and each deleted or removed row of SourceTable.
	/// </summary>
	public class DTLog
	{
		public enum RunType { StartLog, SuspendLog }

		public List<DTLogRecord> Log = new List<DTLogRecord>();

		private DataTable sourceTable;
		private List<string> loggedColumns = new List<string>();
		private bool suspended;

		public DTLog(RunType runType)
		{
			suspended = (runType == RunType.SuspendLog);
		}

		/// <summary>
		/// The watched table; setting it stops watching the table before it.
		/// </summary>
		public DataTable SourceTable
		{
			get { return sourceTable; }
			set
			{
				if (sourceTable != null)
				{
					sourceTable.ColumnChanged -= Column_Changed;
					sourceTable.RowChanged -= Row_Changed;
					sourceTable.RowDeleted -= Row_Deleted;
				}
				sourceTable = value;
				if (sourceTable != null)
				{
					sourceTable.ColumnChanged += Column_Changed;
					sourceTable.RowChanged += Row_Changed;
					sourceTable.RowDeleted += Row_Deleted;
				}
			}
		}

		public void EnableColumnLog(string columnName)
		{
			if (!loggedColumns.Contains(columnName)) loggedColumns.Add(columnName);
		}

		public void SuspendLogging()
		{
			suspended = true;
		}

		public void ResumeLogging()
		{
			suspended = false;
		}

		public void ClearLog()
		{
			Log.Clear();
		}

		private void Column_Changed(object sender, DataColumnChangeEventArgs e)
		{
			if (!suspended && loggedColumns.Contains(e.Column.ColumnName)) Log.Add(new DTLogRecord(e.Column.ColumnName));
		}

		private void Row_Changed(object sender, DataRowChangeEventArgs e)
		{
			if (!suspended && e.Action == DataRowAction.Add) Log.Add(new DTLogRecord(null));
		}

		private void Row_Deleted(object sender, DataRowChangeEventArgs e)
		{
			if (!suspended) Log.Add(new DTLogRecord(null));
		}
	}

	/// <summary>
	/// One logged change. ColumnName is null for an added or deleted row; Saved is set once the
	/// change has been written.
	/// </summary>
	public class DTLogRecord
	{
		public string ColumnName;
		public bool Saved;

		public DTLogRecord(string columnName)
		{
			ColumnName = columnName;
		}
	}
}
