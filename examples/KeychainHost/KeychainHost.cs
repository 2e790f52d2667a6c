// The password-manager host's part, in short: creates the plug-in, calls Init, then the method that the command
// names, and prints what it returns, GetLastResultCode and GetLastErrorInfo. Commands joined by "+" run one
// after the other in the same plug-in, as a host calls them (e.g. updatelist + mergeentries NAME "[]").
using System;
using System.Linq;
using System.Runtime.InteropServices;

using SPMExporter;

class KeychainHost
{
	static int Main(string[] vsArgs)
	{
		if (vsArgs.Length == 0)
		{
			Console.Error.WriteLine("KeychainHost <command> [args] [+ <command> [args] ...]: setservice ID | getserviceid | getservicename | getservicedisplayname"
				+ " | updatelist | getlist | upload NAME | download NAME | mergeheader NAME | mergeentries NAME JSON"
				+ " | mergeattachments NAME JSON JSON | entrysaved PATH | delete NAME 0|1 | cancel");
			return 2;
		}

		IKeychainManagerDLL aPlugin = new KeychainManagerDLLImpl();
		aPlugin.Init(new string[0]);

		int nStart = 0;
		for (int i = 0; i <= vsArgs.Length; i++)
		{
			if (i == vsArgs.Length || vsArgs[i] == "+")
			{
				if (!_Call(aPlugin, vsArgs.Skip(nStart).Take(i - nStart).ToArray()))
					return 2;
				nStart = i + 1;
			}
		}
		return 0;
	}

	static bool _Call(IKeychainManagerDLL aPlugin, string[] vsArgs)
	{
		Func<int, IntPtr> S = i => Marshal.StringToHGlobalUni(vsArgs[i]);
		object aReturned;
		switch (vsArgs[0])
		{
			case "setservice": aReturned = aPlugin.SetService(int.Parse(vsArgs[1])); break;
			case "getserviceid": aReturned = aPlugin.GetServiceId(); break;
			case "getservicename": aReturned = Marshal.PtrToStringUni(aPlugin.GetServicename()); break;
			case "getservicedisplayname": aReturned = Marshal.PtrToStringUni(aPlugin.GetServiceDisplayName()); break;
			case "updatelist": aReturned = Marshal.PtrToStringUni(aPlugin.UpdateList()); break;
			case "getlist": aReturned = Marshal.PtrToStringUni(aPlugin.GetList()); break;
			case "upload": aReturned = aPlugin.UploadFile(S(1)); break;
			case "download": aReturned = aPlugin.DownloadFile(S(1)); break;
			case "mergeheader": aReturned = aPlugin.MergeKeychainHeader(S(1)); break;
			case "mergeentries": aReturned = aPlugin.MergeKeychainEntries(S(1), S(2)); break;
			case "mergeattachments": aReturned = aPlugin.MergeKeychainAttachments(S(1), S(2), S(3)); break;
			case "entrysaved": aPlugin.OnEntrySaved(S(1)); aReturned = ""; break;
			case "delete": aReturned = aPlugin.DeleteKeychain(S(1), int.Parse(vsArgs[2])); break;
			case "cancel": aPlugin.Cancel(); aReturned = ""; break;
			default: Console.Error.WriteLine("Unknown command: " + vsArgs[0]); return false;
		}

		Console.WriteLine(aReturned);
		Console.WriteLine("LastResultCode: " + aPlugin.GetLastResultCode());
		Console.WriteLine("LastErrorInfo: " + Marshal.PtrToStringUni(aPlugin.GetLastErrorInfo()));
		return true;
	}
}
