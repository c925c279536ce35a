/*
 * Models one 48-byte NetFlow version 5 flow record as settable fields and turns it into bytes with
 * GetBytes. GetBytes allocates a buffer of Size bytes and places each field at a fixed offset.
 * Multi-byte counters, ports, interface and AS numbers pass through Endian16 or Endian32 before
 * BitConverter, while single-byte fields are stored directly and the three address fields skip the
 * swap. Every field starts at zero, so an unset record serializes as 48 zero bytes.
 */
using System;
using System.Text;

namespace NetFlowSimulator
{
    public class V5Data     
    {


        private uint _srcaddr = 0;
        public uint srcaddr
        {
            get { return this._srcaddr; }
            set { this._srcaddr = value; }
        }

        private uint _dstaddr = 0;
        public uint dstaddr
        {
            get { return this._dstaddr; }
            set { this._dstaddr = value; }
        }

        private uint _nexthop = 0;
        public uint nexthop
        {
            get { return this._nexthop; }
            set { this._nexthop = value; }
        }

        private ushort _input = 0;
        public ushort input
        {
            get { return this._input; }
            set { this._input = value; }
        }

        private ushort _output = 0;
        public ushort output
        {
            get { return this._output; }
            set { this._output = value; }
        }

        private uint _dPkts = 0;
        public uint dPkts
        {
            get { return this._dPkts; }
            set { this._dPkts = value; }
        }

        private uint _dOctets = 0;
        public uint dOctets
        {
            get { return this._dOctets; }
            set { this._dOctets = value; }
        }

        private uint _First = 0;
        public uint First
        {
            get { return this._First; }
            set { this._First = value; }
        }

        private uint _Last = 0;
        public uint Last
        {
            get { return this._Last; }
            set { this._Last = value; }
        }

        private ushort _srcport = 0;
        public ushort srcport
        {
            get { return this._srcport; }
            set { this._srcport = value; }
        }

        private ushort _dstport = 0;
        public ushort dstport
        {
            get { return this._dstport; }
            set { this._dstport = value; }
        }

        private byte _pad1 = 0;
        public byte pad1
        {
            get { return this._pad1; }
            set { this._pad1 = value; }
        }

        private byte _tcp_flags = 0;
        public byte tcp_flags
        {
            get { return this._tcp_flags; }
            set { this._tcp_flags = value; }
        }

        private byte _prot = 0;
        public byte prot
        {
            get { return this._prot; }
            set { this._prot = value; }
        }

        private byte _tos = 0;
        public byte tos
        {
            get { return this._tos; }
            set { this._tos = value; }
        }

        private ushort _src_as = 0;
        public ushort src_as
        {
            get { return this._src_as; }
            set { this._src_as = value; }
        }

        private ushort _dst_as = 0;
        public ushort dst_as
        {
            get { return this._dst_as; }
            set { this._dst_as = value; }
        }

        private byte _src_mask = 0;
        public byte src_mask
        {
            get { return this._src_mask; }
            set { this._src_mask = value; }
        }

        private byte _dst_mask = 0;
        public byte dst_mask
        {
            get { return this._dst_mask; }
            set { this._dst_mask = value; }
        }

        private ushort _pad2 = 0;
        public ushort pad2
        {
            get { return this._pad2; }
            set { this._pad2 = value; }
        }

        #region Methods
        public byte[] GetBytes()
        {
            // A fresh zeroed buffer is allocated on each call, so successive records do not share
            // bytes.
            byte[] _Record = new byte[V5Data.Size];
            // The addresses are copied with no swap, so on a little-endian machine the uint's
            // lowest byte comes first; for example srcaddr 0x0100007F is written as 7F 00 00 01.
            Array.Copy(BitConverter.GetBytes(this._srcaddr), 0, _Record, 0, 4);
            Array.Copy(BitConverter.GetBytes(this._dstaddr), 0, _Record, 4, 4);
            Array.Copy(BitConverter.GetBytes(this._nexthop), 0, _Record, 8, 4);
            // Endian16 reverses the two bytes and BitConverter then emits them low byte first on a
            // little-endian machine, giving most-significant-first order: input 0x0102 becomes
            // 0x0201 and is written as 01 02.
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._input)), 0, _Record, 12, 2);
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._output)), 0, _Record, 14, 2);
            Array.Copy(BitConverter.GetBytes(this.Endian32(this._dPkts)), 0, _Record, 16, 4);
            Array.Copy(BitConverter.GetBytes(this.Endian32(this._dOctets)), 0, _Record, 20, 4);
            Array.Copy(BitConverter.GetBytes(this.Endian32(this._First)), 0, _Record, 24, 4);
            Array.Copy(BitConverter.GetBytes(this.Endian32(this._Last)), 0, _Record, 28, 4);
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._srcport)), 0, _Record, 32, 2);
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._dstport)), 0, _Record, 34, 2);
            // Single bytes have no byte order, so they go straight into offsets 36 through 39.
            _Record[36] = this._pad1;
            _Record[37] = this._tcp_flags;
            _Record[38] = this._prot;
            _Record[39] = this._tos;
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._src_as)), 0, _Record, 40, 2);
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._dst_as)), 0, _Record, 42, 2);
            _Record[44] = this._src_mask;
            _Record[45] = this._dst_mask;
            // pad2 fills the final two bytes, 46 and 47, ending exactly at Size.
            Array.Copy(BitConverter.GetBytes(this.Endian16(this._pad2)), 0, _Record, 46, 2);
            return _Record;
        }

        /// <summary>
        /// Swaps the low and high byte, e.g. 0x1234 gives 0x3412; the int arithmetic is cast back
        /// to ushort, and because the masked halves never overlap the sum equals a bitwise OR.
        /// </summary>
        private ushort Endian16(ushort item)
        {
            return (ushort)(((item & 0xff) << 8) + ((item & 0xff00) >> 8));
        }
        /// <summary>
        /// Reverses all four bytes by moving each masked byte to its mirrored position, e.g.
        /// 0x11223344 gives 0x44332211; the parts occupy disjoint bits, so adding them cannot
        /// carry.
        /// </summary>
        private uint Endian32(uint item)
        {
            return ((item & 0xff) << 24) + ((item & 0xff00) << 8) + ((item & 0xff0000) >> 8) + ((item & 0xff000000) >> 24);
        }
        #endregion



        /// <summary>
        /// GetBytes sizes its buffer from this value and writes through offset 47, so it must be at
        /// least 48 or the last copies throw.
        /// </summary>
        public static int Size = 48;
    }
}
