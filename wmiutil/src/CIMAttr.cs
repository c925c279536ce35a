/*
 * Holds one named, typed string value of a WMI update request; WMIUpdate.processAttributes reads
 * Name, Value and Type to set a property on a management object, and a Type naming an embedded WMI
 * class makes Value a comma-separated list of key=value pairs.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace wmiutil
{
    /// <summary>
    /// Attribute of a WMI update request
    /// </summary>
    class CIMAttr
    {
        private string name;
        private string attrvalue;
        private string type;

        public string Name
        {
            set { name = value; }
            get { return(name); }
        }
        public string Value
        {
            set { attrvalue = value; }
            get { return(attrvalue); }
        }
        public string Type
        {
            set { type = value; }
            get { return(type); }
        }
        /// <summary>
        /// Override the default ToString()
        /// </summary>
        public override string ToString()
        {
            // Null fields concatenate as empty text, so a missing Type prints as "Type: ".
            return("Name: " + name + ", Value: " + attrvalue + ", Type: " + type + "\n");
        }
    }
}
