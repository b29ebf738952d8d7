/*
 * Declares the delegate type that hands a PelsaVoServerCommand to an operation on the identity
 * server.
 */
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.Sockets;
using System.Windows.Forms;
using PelsaVo;
using PelsaVoStructures;
using PelsaVo.Configuration;
using PelsaVo.connectorsservice1;
using PelsaVo.netidwebupdater1;

namespace PelsaVo.identity
{
    #region DelegateDefinitions

    public delegate void PerformIdentityServerOperation(PelsaVoServerCommand command);

    #endregion
}
