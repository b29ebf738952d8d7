/*
 * Identifies a service by name, type and identifier and carries the commands requested of it.
 */
namespace PelsaVoStructures
{
    /// <summary>
    /// Summary description for PelsaVoServiceRequest.
    /// </summary>
    public class PelsaVoServiceRequest
    {
        public string ServiceName;
        public string ServiceType;
        public string ServiceUID;

        public PelsaVoCommand[] Commands;
    }
}
