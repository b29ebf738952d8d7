/*
 * Pairs a requested field with its returned value; Type defaults to "string".
 */
using System;

namespace PelsaVoStructuresDLL
{

	public class PelsaVoAttribute
	{
		public string RequestedField;
		public string ReturnField; 
		public string Type = "string";

		public PelsaVoAttribute()
		{}
	}
}
