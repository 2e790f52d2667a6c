using System;
using System.IO;

namespace Galvira.AppBase
{
	/// <summary>
	/// AppLogging - appends time-stamped lines to <AppDataPath>/<BaseName>.log.
	/// </summary>
	internal class AppLogging
	{
		private string m_sFilePath;

		public AppLogging(string sAppDataPath, string sBaseName)
		{
			m_sFilePath = Path.Combine(sAppDataPath, sBaseName + ".log");
		}

		public void Message(string sText)
		{
			_Write("MESSAGE", sText);
		}

		public void Info(string sText)
		{
			_Write("INFO", sText);
		}

		public void Log(string sText)
		{
			_Write("LOG", sText);
		}

		public void Exception(Exception ex, string sContext, bool fWithStackTrace = false)
		{
			_Write("EXCEPTION", sContext + ": " + ex.GetType().Name + ": " + ex.Message + (fWithStackTrace ? Environment.NewLine + ex.StackTrace : ""));
		}

		private void _Write(string sLevel, string sText)
		{
			lock (this)
			{
				try
				{
					File.AppendAllText(m_sFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sLevel + " " + sText + Environment.NewLine);
				}
				catch (IOException)
				{
				}
			}
		}
	}
}
