/*
 * Stores property grid values in a Hashtable keyed by property name, so values can be set through
 * the indexer at run time and read back by the grid. OnGetValue and OnSetValue read and write the
 * same table, so indexer writes and grid edits see each other's changes.
 */
using System.Drawing.Design;
using System.Collections;

namespace Ralvavan.Windows.Forms
{
    /// <summary>
    /// PropertyTable provides a run-time Hashtable for storing multiple strings for the PropertyGrid
    /// </summary>
	public class PropertyTable : PropertyBag
	{
        private Hashtable propValues;

        // public constructor
        public PropertyTable()
        {
            // initialize table
            propValues = new Hashtable();
        }

        // indexer
        public object this[string key]
        {
            get
            {
                // Returns null for a key that was never set; keys are case-sensitive.
                return propValues[key];
            }
            set
            {
                propValues[key] = value;
            }
        }

		/// <summary>
		/// The looked-up value, or null if absent, is assigned before the base call runs.
		/// </summary>
		protected override void OnGetValue(PropertySpecEventArgs e)
        {
            // lookup property in hashtable
            e.Value = propValues[e.Property.Name];

            base.OnGetValue (e);
        }

		protected override void OnSetValue(PropertySpecEventArgs e)
        {
            // save this property in hashtable
            propValues[e.Property.Name] = e.Value;

            base.OnSetValue (e);
        }


    }
}
