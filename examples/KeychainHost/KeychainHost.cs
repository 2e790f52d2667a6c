// The password-manager host's part: loads the plug-in and calls one method (issue 6).
class KeychainHost
{
	static int Main(string[] vsArgs)
	{
		return 1;
	}
}
