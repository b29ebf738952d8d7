/*
 * A named server command with its list of attributes.
 */
namespace PelsaVoStructures
{
	/// <summary>
	/// Summary description for PelsaVoServerCommand.
	/// </summary>
    public class PelsaVoServerCommand
    {
        public string Command;
        public PelsaVoServerAttribute[] Attributes;
    }
}
