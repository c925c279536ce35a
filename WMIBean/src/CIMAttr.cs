/*
 * Holds one attribute of an update request: the property name, its value as text, and an optional
 * type that routes the value to nested handling. ToString lists all three on one line ending in a
 * newline.
 */
using System;

namespace WMIBean
{
	/// <summary>
	/// CIMAttr bean holds the name attribute
	/// tag values of the XML request for updating a
	/// WMI class.
	/// </summary>
	class CIMAttr
	{
        private String name = null;
        private String attrvalue = null;
        private String type = null;

		public String Name
		{
			get	{	return name;	}
			set	{	name = value;	}
		}
		public String Value
		{
            get { return attrvalue; }
            set { attrvalue = value; }
		}
        public String Type
        {
            get { return type; }
            set { type = value; }
        }
        public override String ToString()
        {
            return "Name: " + name + ", Value: " + attrvalue + ", Type: " + type + "\n";
        }
	}
}
