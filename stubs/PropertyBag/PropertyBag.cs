// Stand-in for the outside PropertyBag library that PropertyTable derives from, with only the
// members PropertyTable calls: a bag of named properties whose values pass through OnGetValue and
// OnSetValue. Compiled into Brivinia.
namespace Ralvavan.Windows.Forms
{
    public class PropertySpec
    {
        public string Name;

        public PropertySpec(string name)
        {
            Name = name;
        }
    }

    public class PropertySpecEventArgs : System.EventArgs
    {
        private PropertySpec property;

        public PropertySpecEventArgs(PropertySpec property, object val)
        {
            this.property = property;
            Value = val;
        }

        public PropertySpec Property
        {
            get { return property; }
        }

        public object Value;
    }

    public class PropertyBag
    {
        protected virtual void OnGetValue(PropertySpecEventArgs e)
        {
        }

        protected virtual void OnSetValue(PropertySpecEventArgs e)
        {
        }
    }
}
