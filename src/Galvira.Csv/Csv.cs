using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Galvira.Csv
{
	/// <summary>
	/// CsvFile - the format of a table file. ASV (ASCII separated values) is the only one:
	/// values are separated by the unit separator, records end with the record separator,
	/// so any text (commas, quotes, new lines) round-trips.
	/// </summary>
	public class CsvFile
	{
		public const char UNIT_SEPARATOR = '\x1F';
		public const char RECORD_SEPARATOR = '\x1E';

		public bool Asv { get; set; }
	}

	/// <summary>
	/// CsvTable - the column layout of a table.
	/// </summary>
	public class CsvTable
	{
		private List<string> m_vColumns = new List<string>();

		public void AddColumn(string sColName)
		{
			m_vColumns.Add(sColName);
		}

		public int ColCount
		{
			get { return m_vColumns.Count; }
		}

		public int GetColIndex(string sColName)
		{
			return m_vColumns.IndexOf(sColName);
		}
	}

	/// <summary>
	/// CsvRecord - the values of one record, by index or by the column name of its table.
	/// </summary>
	public class CsvRecord
	{
		private CsvTable m_aTable;
		private string[] m_vsValues;

		public CsvRecord(int nNumValues)
		{
			m_vsValues = new string[nNumValues];
		}

		public CsvRecord(CsvTable aTable)
			: this(aTable.ColCount)
		{
			m_aTable = aTable;
		}

		public int NumValues
		{
			get { return m_vsValues.Length; }
		}

		public string this[int nIndex]
		{
			get { return nIndex < m_vsValues.Length ? m_vsValues[nIndex] : null; }
			set
			{
				if (nIndex >= m_vsValues.Length)
					Array.Resize(ref m_vsValues, nIndex + 1);
				m_vsValues[nIndex] = value;
			}
		}

		/// <summary>
		/// A value by column name; null for a name that is no column of the table.
		/// </summary>
		public string this[string sColName]
		{
			get
			{
				int nIndex = m_aTable == null ? -1 : m_aTable.GetColIndex(sColName);
				return nIndex < 0 ? null : this[nIndex];
			}
			set
			{
				int nIndex = m_aTable == null ? -1 : m_aTable.GetColIndex(sColName);
				if (nIndex >= 0)
					this[nIndex] = value;
			}
		}

		public void Clean()
		{
			Array.Clear(m_vsValues, 0, m_vsValues.Length);
		}

		internal void SetValues(List<string> vsValues)
		{
			Clean();
			for (int i = 0; i < vsValues.Count; i++)
				this[i] = vsValues[i];
		}

		internal string[] Values
		{
			get { return m_vsValues; }
		}
	}

	public class CsvReader
	{
		private TextReader m_aReader;

		/// <summary>
		/// A reader of the format aFile names (ASV, the only one).
		/// </summary>
		public CsvReader(CsvFile aFile, TextReader aReader)
		{
			m_aReader = aReader;
		}

		/// <summary>
		/// Reads the next record into aRecord, overwriting all its values; returns the number of values read, 0 at the end.
		/// </summary>
		public int ReadRecord(CsvRecord aRecord)
		{
			List<string> vsValues = new List<string>();
			StringBuilder sb = new StringBuilder();
			int c;
			bool fAny = false;
			while ((c = m_aReader.Read()) != -1 && c != CsvFile.RECORD_SEPARATOR)
			{
				fAny = true;
				if (c == CsvFile.UNIT_SEPARATOR)
				{
					vsValues.Add(sb.ToString());
					sb.Clear();
				}
				else
				{
					sb.Append((char)c);
				}
			}
			if (!fAny && c == -1)
				return 0;

			vsValues.Add(sb.ToString());
			aRecord.SetValues(vsValues);
			return vsValues.Count;
		}

		public void Close()
		{
			m_aReader.Close();
		}
	}

	public class CsvWriter
	{
		private TextWriter m_aWriter;

		/// <summary>
		/// A writer of the format aFile names (ASV, the only one).
		/// </summary>
		public CsvWriter(CsvFile aFile, TextWriter aWriter)
		{
			m_aWriter = aWriter;
		}

		public void WriteRecord(CsvRecord aRecord)
		{
			m_aWriter.Write(string.Join(CsvFile.UNIT_SEPARATOR.ToString(), aRecord.Values));
			m_aWriter.Write(CsvFile.RECORD_SEPARATOR);
		}

		public void Flush()
		{
			m_aWriter.Flush();
		}

		public void Close()
		{
			m_aWriter.Close();
		}
	}
}
