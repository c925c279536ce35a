/*
 * Holds version, count, uptime and Unix-seconds values for a flow export header as plain
 * properties that start at zero and change only through their setters.
 */
using System;

namespace NetFlowSimulator
{
    public class CommonFlowHeaderFields
    {

        #region Constructor
        public CommonFlowHeaderFields(byte[] packet)
        {
            // Array.Copy throws if packet is null or shorter than 12 bytes, so the constructor
            // needs at least a 12-byte buffer.
            byte[] Header = new byte[12];
            Array.Copy(packet, Header, 12);

        }
        #endregion

        private ushort _version = 0;
        public ushort version
        {
            get { return this._version; }
            set { this._version = value; }
        }

        private ushort _count = 0;
        public ushort count
        {
            get { return this._count; }
            set { this._count = value; }
        }

        private uint _SysUptime = 0;
        public uint SysUptime
        {
            get { return this._SysUptime; }
            set { this._SysUptime = value; }
        }

        private uint _unix_secs = 0;
        public uint unix_secs
        {
            get { return this._unix_secs; }
            set { this._unix_secs = value; }
        }
        #region Methods
        public void SetUnixSecs()
        {

        }

        #endregion
    }
}
