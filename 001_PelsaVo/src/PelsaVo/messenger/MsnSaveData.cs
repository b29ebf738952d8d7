namespace PelsaVo.messenger
{
    /// <summary>
    /// Stores the login data of the account the running Messenger shows, under the service
    /// "[.NetPassport]" that MessengerManager logs in with.
    /// </summary>
    public class MsnSaveData
    {
        public void SaveMessengerData()
        {
        }
    }
}
