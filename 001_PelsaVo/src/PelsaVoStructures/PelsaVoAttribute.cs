/*
 * Pairs a requested field name with a return field name and a value type defaulting to "string".
 */
using System;

namespace PelsaVoStructures
{
	/// <summary>
	/// Summary description for PelsaVoAttribute.
	/// </summary>
	public class PelsaVoAttribute
    {
        public string RequestedField;
        public string ReturnField;
        public string Type = "string";
    }
}
