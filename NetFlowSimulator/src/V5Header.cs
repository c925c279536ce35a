/*
 * Models the 24-byte header that precedes version 5 flow records and turns it into bytes with
 * GetBytes. Every multi-byte field passes through Endian16 or Endian32 before BitConverter, so on
 * a little-endian machine each lands most-significant byte first. engine_type and engine_id are
 * single bytes stored as they are. All fields start at zero.
 */
using System;
using System.Text;

namespace NetFlowSimulator
{
    public class V5Header
    {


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

        private uint _unix_nsecs = 0;
        public uint unix_nsecs
        {
            get { return this._unix_nsecs; }
            set { this._unix_nsecs = value; }
        }

        private uint _flow_sequence = 0;
        public uint flow_sequence
        {
            get { return this._flow_sequence; }
            set { this._flow_sequence = value; }
        }

        private byte _engine_type = 0;
        public byte engine_type
        {
            get { return this._engine_type; }
            set { this._engine_type = value; }
        }

        private byte _engine_id = 0;
        public byte engine_id
        {
            get { return this._engine_id; }
            set { this._engine_id = value; }
        }

        private ushort _reserved = 0;
        public ushort reserved
        {
            get { return this._reserved; }
            set { this._reserved = value; }
        }

        #region Methods
        public byte[] GetBytes()
        {
            // Offsets follow field order: version 0, count 2, SysUptime 4, unix_secs 8, unix_nsecs
            // 12, flow_sequence 16, engine bytes 20 and 21, reserved 22, filling all 24 bytes.
            byte[] _Header = new byte[V5Header.Size];
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._version)), 0, _Header, 0, 2);
            // count is written as given; for example a count of 30 is written as bytes 00 1E.
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._count)), 0, _Header, 2, 2);
            Array.Copy(BitConverter.GetBytes(this.Endian32(this._SysUptime)), 0, _Header, 4, 4);
            Array.Copy(BitConverter.GetBytes(this.Endian32(this._unix_secs)), 0, _Header, 8, 4);
            Array.Copy(BitConverter.GetBytes(this.Endian32(this._unix_nsecs)), 0, _Header, 12, 4);
            Array.Copy(BitConverter.GetBytes(this.Endian32(this._flow_sequence)), 0, _Header, 16, 4);
            _Header[20] = this._engine_type;
            _Header[21] = this._engine_id;
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._reserved)), 0, _Header, 22, 2);
            return _Header;
        }

        /// <summary>
        /// Same byte swap as in V5Data: 0x0005 becomes 0x0500, which BitConverter writes as 00 05
        /// on a little-endian host.
        /// </summary>
        private ushort Endian16(ushort item)
        {
            return (ushort)(((item & 0xff) << 8) + ((item & 0xff00) >> 8));
        }
        /// <summary>
        /// Reverses all four bytes; a unix_secs of 0x00000001 becomes 0x01000000 and is written as
        /// 00 00 00 01.
        /// </summary>
        private uint Endian32(uint item)
        {
            return ((item & 0xff) << 24) + ((item & 0xff00) << 8) + ((item & 0xff0000) >> 8) + ((item & 0xff000000) >> 24);
        }
        #endregion


        /// <summary>
        /// GetBytes allocates this many bytes and writes through offset 23, so it must stay at
        /// least 24.
        /// </summary>
        public static int Size = 24;

    }
}
