// Stand-in for MSN Messenger's automation library (a host program that cannot run here), with
// only the members Brivinia calls. The running Messenger is a state file: MESSENGER_STATE names
// it, or messenger.state in the temporary folder. Its first line is the status ("offline" or
// "online"), the second the account shown; Signin records the account and password it is given
// and goes online. No file means no Messenger is running.
using System;
using System.IO;

namespace MessengerAPI
{
    public enum MISTATUS
    {
        MISTATUS_UNKNOWN = 0,
        MISTATUS_OFFLINE = 1,
        MISTATUS_ONLINE = 2
    }

    public class MessengerClass
    {
        private static string StateFile
        {
            get { return Environment.GetEnvironmentVariable("MESSENGER_STATE") ?? Path.Combine(Path.GetTempPath(), "messenger.state"); }
        }

        private static string[] State
        {
            get { return File.Exists(StateFile) ? File.ReadAllLines(StateFile) : null; }
        }

        /// <summary>The Messenger's main window, or null when it does not run.</summary>
        public object Window
        {
            get { return State == null ? null : StateFile; }
        }

        public MISTATUS MyStatus
        {
            get
            {
                string[] state = State;
                if (state == null || state.Length == 0) return MISTATUS.MISTATUS_UNKNOWN;
                return state[0] == "online" ? MISTATUS.MISTATUS_ONLINE : MISTATUS.MISTATUS_OFFLINE;
            }
        }

        public string MySigninName
        {
            get
            {
                string[] state = State;
                return state != null && state.Length > 1 ? state[1] : "";
            }
        }

        public void Signin(int hwndParent, string bstrSigninName, string bstrPassword)
        {
            if (State == null) throw new InvalidOperationException("Messenger is not running");
            File.WriteAllLines(StateFile, new string[] { "online", bstrSigninName, bstrPassword });
        }
    }
}
