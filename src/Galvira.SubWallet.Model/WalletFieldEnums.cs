/*
 * Defines the input kinds of a wallet field and the letter-case rule applied to it.
 */
namespace Galvira.SubWallet.Model
{
	public enum WalletFieldType
	{
		Text,
		Password,
		Number,
		Decimal,
		Choice,
		Date,
		SubHeader,
		Token,
		Multiline,
		URL,
		Phone,
		EMail
	}

	public enum WalletFieldCase
	{
		Normal,
		UpperCase,
		LowerCase,
		TitleCase,
		SentenceCase
	}
}
