/*
 * Holds the application's current wallet state in static fields: one WalletModel created at
 * startup, the open Wallet, and the KeychainInfo while a keychain is open. CreateModel and
 * OpenModel build a wallet from a SubFile and clear the keychain reference. OpenKeychainModel sets
 * that reference, and CloseModel drops the wallet.
 */
using System;

using Galvira.AppBase;
using Galvira.SubWallet.Model;
using Galvira.SubFileSystem;
using Galvira.Util;
using Galvira.BotWallet;      // StateMachine
using Quatetec;
using System.IO;


namespace Galvira
{
    static class Main
    {
        const string LOGTAG = "QUATETECDBG_Main";

        static WalletModel g_aModel;
        static Wallet g_aWallet;
        static MainState g_aMainState;

        static WalletManager g_aWalletManager = null;

        static KeychainInfo g_aKeychainInfo = null;

        public static readonly Guid WALLETTYPEGUID = new Guid("00000000-0000-0000-0000-000000000000");
        public const string WALLETSUFFIX = ".wlt";        // don't localize!
        public const string WALLETDEFAULTNAME = "Wallet";  // don't localize!

        static Main()
        {
            // The model is created once, in the static constructor, under
            // App.Singleton.AppDataPath, and every wallet opened later shares it.
            g_aModel = new WalletModel(null, App.Singleton.AppDataPath, null, null);
        }

        public static MainState MainState
        {
            get { return g_aMainState; }
        }
        public static WalletModel Model
        {
            get { return g_aModel; }
        }
        public static Wallet Wallet
        {
            get { return g_aWallet; }
        }
        public static WalletManager WalletManager
        {
            get
            {
                return g_aWalletManager;
            }
            set
            {
                g_aWalletManager = value;
            }
        }

        public static KeychainInfo KeychainInfo
        {
            get
            {
                return g_aKeychainInfo;
            }
        }

        public static void CreateModel(SubFile aSubFile)
        {
            // The wallet is named after the file name without its extension.
            g_aWallet = Wallet.CreateWallet(g_aModel, aSubFile, Path.GetFileNameWithoutExtension(aSubFile.Filename));
            g_aWallet.CreateDefaultContent();
            // Clearing the keychain info makes IsKeychainOpen return false while a plain wallet is
            // open.
            g_aKeychainInfo = null;
        }

        public static void OpenModel(SubFile aSubFile)
        {
            g_aWallet = Wallet.OpenWallet(g_aModel, aSubFile);
            g_aKeychainInfo = null;
        }

        public static void OpenKeychainModel(KeychainInfo aInfo)
        {
            g_aKeychainInfo = aInfo;
            g_aWallet = KeychainWallet.OpenWallet(g_aModel, aInfo.Keychain);
        }

        public static bool IsKeychainOpen()
        {
            // A keychain counts as open only if it has at least one entry.
            return Model != null && KeychainInfo != null && KeychainInfo.Keychain != null && KeychainInfo.Keychain.Entries.Count > 0;
        }


        public static void CloseModel(SubFile aSubFile, bool fExpunge)
        {
            if (g_aWallet != null)
            {
                // Folders are flushed only when a SubFile is given, but the wallet reference is
                // dropped either way.
                if (aSubFile != null)
                {
                    g_aWallet.FlushFolders();
                }
                g_aWallet = null;
            }
        }
    }
}
