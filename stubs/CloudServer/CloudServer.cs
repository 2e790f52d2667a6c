// Stand-in for the OneDrive server, its sign-in and a time server (issue 5).
class CloudServer
{
	static int Main(string[] vsArgs)
	{
		return 1;
	}
}
