/*
 * Contract for listeners that name a service, take commands and can be closed.
 */
namespace PelsaVo
{
    public interface IListenerThread
    {
        string GetServiceName();
        void SendData(string command);
        void CloseSocket();
        bool CheckCommandExist(string commandname);
    }
}
