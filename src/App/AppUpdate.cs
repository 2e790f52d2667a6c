namespace Galvira.AppBase
{
	/// <summary>
	/// AppUpdate - the app's update check; it keeps its App.
	/// </summary>
	internal class AppUpdate
	{
		private App m_aApp;

		internal AppUpdate(App aApp)
		{
			m_aApp = aApp;
		}
	}
}
