using System;
using System.Collections.Generic;
using PelsaVoStructures;

namespace PelsaVo.identity
{
    /// <summary>
    /// The identity's work with the identity server (port 1975).
    /// </summary>
    public partial class Identity
    {
        private PelsaVo.server.ServerOperation _server = null;

        public bool ConnectToServer()
        {
            return false;
        }

        private void DisconnectFromServer()
        {
            if (_server != null) _server.Disconect();
            _server = null;
        }

        public void Ping()
        {
        }

        private void BackupIdentity()
        {
        }

        public void Register(string pelsavonumber, byte[] serverpassword, PelsaVoAuthHost authhost, string expirationdate)
        {
        }

        public bool AttachAccessFile(string pelsavonumber, byte[] accessfile)
        {
            return false;
        }

        public void EnterNewExpiredDate(string expirationdate)
        {
        }

        public List<string> MakePermisionPointer(List<PelsaVoLoginData> logindata, List<string> numbers, DateTime expirationdate)
        {
            return new List<string>();
        }

        public bool CopyLoginDataToOtherUser(List<PelsaVoLoginData> logindata, List<string> numbers)
        {
            return false;
        }

        public void UpdatePermisionPointer(PelsaVoLoginData logindata, List<string> numbers)
        {
        }

        public bool RejectPointers()
        {
            return false;
        }

        public void UpdateIdentityFromServer()
        {
        }

        public void PerformServerReceiveOperation(PelsaVoServerCommand command)
        {
        }

        public void SendConfirmBrivinia(bool confirm)
        {
        }
    }
}
