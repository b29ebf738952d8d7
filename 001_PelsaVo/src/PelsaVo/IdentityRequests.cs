/*
 * Listener that passes a "login" or "cancel" command to its host identity as a true or false
 * confirmation. Closing it does nothing, and it reports every command name as existing.
 */
using MessengerAPI;

using PelsaVo;

namespace PelsaVo
{
    public class IdentityRequests : IListenerThread
    {
        public string ServiceName;
        public PelsaVo.identity.Identity hostid;

        public IdentityRequests()
        {
        }

        public string GetServiceName()
        {
            return ServiceName;
        }

        /// <summary>
        /// Any other command is ignored. hostid must be set before a login or cancel arrives.
        /// </summary>
        public void SendData(string command)
        {
            if(command == "login")
                hostid.SendConfirmBrivinia(true);
            else
                if(command == "cancel")
                    hostid.SendConfirmBrivinia(false);
        }

        public void CloseSocket()
        {

        }

        public bool CheckCommandExist(string commandname)
        {
            return true;
        }

    }
}
