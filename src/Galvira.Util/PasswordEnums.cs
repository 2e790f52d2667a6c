/*
 * Defines password generation modes, character-class flags with one bit each, and strength
 * ratings.
 */
using System;

namespace Galvira.Util
{
	public enum PasswordMode
	{
		Digits,
		Text,
		Random,
		Crazy
	}

	[Flags]
	public enum PasswordCharClasses
	{
		None = 0,
		Digits = 0x01,
		Lower = 0x02,
		Upper = 0x04,
		Ascii = 0x08,
		Latin = 0x10
	}

	public enum PasswordRating
	{
		None,
		Weak,
		Medium,
		Strong,
		VeryStrong
	}
}
