namespace PelsaVo.server
{
    /// <summary>
    /// The one ServerCryptography of the connection bridge (002), under the name that the
    /// listener and the server classes call.
    /// </summary>
    public class ServerCryptography : netidconnectionbridge.ServerCryptography
    {
    }
}
