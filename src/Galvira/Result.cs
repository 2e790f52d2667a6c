/// <summary>
/// Operation outcomes, with Ok set to -1 and Canceled to 0.
/// </summary>
public enum Result
{
	Ok = -1,
	Canceled = 0,
	FirstUser = 1,
	None = 2,
	Error = 3,
	Timeout = 4
}
