using System;

namespace Galvira.Util
{
	public class OAuthResultEventArgs : EventArgs
	{
		private Result m_nResult;

		public OAuthResultEventArgs(Result nResult)
		{
			m_nResult = nResult;
		}

		public Result OAuthResult
		{
			get { return m_nResult; }
		}
	}
}
