/*
 * Holds a name, value and type as plain public fields, with no behavior.
 */
namespace netidtoolbandie
{
    public class ReturnActiveElement
    {

        public string name;
        public string value;
        public string type;


        #region Constructor
        public ReturnActiveElement()
        {

        }
        #endregion Constructor
    }
}
