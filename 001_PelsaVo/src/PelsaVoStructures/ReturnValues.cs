/*
 * Holds returned attributes; LoginFromFileAttr groups a number, a blocked flag and server address
 * details.
 */
namespace PelsaVoStructures
{
    public class ReturnValues
    {
        public ReturnAttribute[] Attributes;
    }

    public class LoginFromFileAttr
    {
        public string PelsaVoNumber;
        public bool   isblocked;
        public string serverip;
        public string serverdomain;
        public string serverurl;
    }
}
