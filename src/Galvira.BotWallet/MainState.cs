namespace Galvira.BotWallet
{
	/// <summary>
	/// The application's state (Main.MainState); no state is kept yet.
	/// </summary>
	class MainState
	{
	}
}
