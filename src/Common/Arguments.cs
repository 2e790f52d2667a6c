/*
 * Splits command-line arguments into file arguments and named options, storing options in a table
 * keyed by the option text including its dash. A dash-prefixed argument opens an option; the next
 * non-dash argument becomes its value, while another option or the end of input makes it a true
 * flag. GetStringOption and GetBoolOption return a value only when it was stored with their type.
 */
using System;
using System.Collections;

using Galvira.Util;


namespace Galvira.AppBase
{
	internal class AppArgs
	{
		ArrayList m_vFileArgs = new ArrayList();
		Hashtable m_vOptions = new Hashtable();
		
		public AppArgs(string[] vsArgs)
		{
			string sOption = null;
			for (int i = 0; i < vsArgs.Length; i++)
			{
				string sArg = vsArgs[i];
				bool fIsOption = sArg.StartsWith("-");

				// Example: doc.txt -Portable -Lang de gives file doc.txt, -Portable true and -Lang
				// "de". A repeated option keeps its last value.
				if (sOption == null)
				{
					if (fIsOption)
						sOption = sArg;
					else
						m_vFileArgs.Add(sArg);
				}
				else
				{
					if (fIsOption)
					{
						SetOption(sOption, true);
						sOption = sArg;
					}
					else
					{
						SetOption(sOption, sArg);
						sOption = null;
					}
				}
			}
			if (sOption != null)
			{
				SetOption(sOption, true);
				sOption = null;
			}
		}

		public string[] FileArgs
		{
			get
			{
				return (string[])m_vFileArgs.ToArray(typeof(string));
			}
		}
		
		public object GetOption(string sOption)
		{
			return m_vOptions[sOption];
		}
		internal void SetOption(string sOption, Object aValue)
		{
			m_vOptions[sOption] = aValue;
		}

		public string GetStringOption(string sOption)
		{
			object aValue = m_vOptions[sOption];
			if (aValue == null)
				return null;
			if (aValue is string)
				return (string)aValue;
			return null;
		}
		/// <summary>
		/// An option given a value, e.g. "-Portable yes", is stored as a string, so this returns
		/// false for it.
		/// </summary>
		public bool GetBoolOption(string sOption)
		{
			object aValue = m_vOptions[sOption];
			if (aValue == null)
				return false;
			return ((aValue is bool) && (bool)aValue == true);
		}
	}
}
