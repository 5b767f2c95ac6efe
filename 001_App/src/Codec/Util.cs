/*
 * Helpers for the codec layer: a holder for a response payload, static readers and writers of
 * fixed-width values in byte arrays, and DumpWriter, which builds an indented text dump. The
 * integer readers and writers delegate to ByteConverter. Nested DumpWriter sections append to one
 * shared buffer, so the outermost writer's ToString returns everything written at any depth.
 */
using System.Text;

using App.Credentials;

namespace Codec
{
    //----------------------------------------------

    public class CommandResponse
    {
        /// <summary>
        /// As filled by DeviceSession.ReadResponse: checksum-verified payload bytes, and an empty
        /// array rather than null when the response announced zero length.
        /// </summary>
        public byte[] Payload;
    }

    public class ByteCodec
    {
        public static uint ReadUInt32(byte[] data, int offset)
        {
            return ByteConverter.ToUInt32(data, offset);
        }

        public static void WriteUInt32(uint value, byte[] data, int offset)
        {
            ByteConverter.WriteUInt32(value, data, offset);
        }

        //--

        public static ushort ReadUInt16(byte[] data, int offset)
        {
            return ByteConverter.ToUInt16(data, offset);
        }

        public static void WriteUInt16(ushort value, byte[] data, int offset)
        {
            ByteConverter.WriteUInt16(value, data, offset);
        }

        //--

        public static short ReadInt16(byte[] data, int offset)
        {
            // Signed values are the same 16 bits reinterpreted: 0xFFFF reads as -1, and WriteInt16
            // stores -1 as 0xFFFF.
            return (short)ByteConverter.ToUInt16(data, offset);
        }

        public static void WriteInt16(short value, byte[] data, int offset)
        {
            ByteConverter.WriteUInt16((ushort)value, data, offset);
        }

        //--

        public static byte ReadByte(byte[] data, int offset)
        {
            return data[offset];
        }

        public static void WriteByte(byte value, byte[] data, int offset)
        {
            data[offset] = value;
        }

        //--

        public static bool ReadBool(byte[] data, int offset)
        {
            // Any nonzero byte reads as true, while WriteBool writes only 1 or 0.
            return data[offset] != 0;
        }

        public static void WriteBool(bool value, byte[] data, int offset)
        {
            data[offset] = (byte)(value ? 1 : 0);
        }
    }

    public class DumpWriter
    {
        StringBuilder sb;
        string indent;
        /// <summary>
        /// When true, hex values equal to zero and byte arrays containing only zero bytes are left
        /// out of the dump.
        /// </summary>
        public bool skipZeros;

        /// <summary>
        /// Child writer for a section: it shares the parent's StringBuilder and indents two more
        /// spaces. It copies skipZeros only at creation, so later changes to the parent's flag do
        /// not reach it.
        /// </summary>
        private DumpWriter(DumpWriter copy_from)
        {
            sb = copy_from.sb;
            indent = copy_from.indent + "  ";
            skipZeros = copy_from.skipZeros;
        }

        public DumpWriter()
        {
            sb = new StringBuilder(128);
            indent = "  ";
            skipZeros = true;
        }

        public override string ToString()
        {
            return sb.ToString();
        }

        public string FormatInt(int n)
        {
            return n.ToString();
        }

        public DumpWriter BeginSection(string value_name)
        {
            sb.Append(indent);
            sb.Append(value_name);
            sb.Append(":");
            sb.Append("\n");

            // Entries written through the returned writer land directly under this section line,
            // because both write into the same buffer.
            return new DumpWriter(this);
        }

        public void AddFlag(string value_name, bool value)
        {
            // Writes only the name and only for a set flag; a false flag leaves no line at all.
            if (value)
            {
                sb.Append(indent);
                sb.Append(value_name);
                sb.Append('\n');
            }
        }

        public void AddByte(string value_name, byte value)
        {
            AddHex(value_name, value, "X2");
        }

        public void AddUInt16(string value_name, ushort value)
        {
            AddHex(value_name, value, "X4");
        }

        public void AddUInt32(string value_name, uint value)
        {
            AddHex(value_name, value, "X8");
        }

        void AddHex(string value_name, uint value, string fmt)
        {
            // Example: at top level, AddUInt16("len", 0x1A) writes "  len: 0x001A"; with skipZeros
            // set, a value of 0 writes nothing.
            if (!(0 == value && skipZeros))
            {

                sb.Append(indent);
                sb.Append(value_name);
                sb.Append(": 0x");
                sb.Append(value.ToString(fmt));
                sb.Append('\n');
            }
        }

        public void AddBytes(string value_name, byte[] value)
        {
            // An empty array counts as all zero, so it is skipped as well.
            if (skipZeros)
            {
                bool all_zero = true;
                foreach( byte b in value )
                {
                    if (b != 0)
                    {
                        all_zero = false;
                        break;
                    }
                }

                if (all_zero) return;
            }

            sb.Append(indent);
            sb.Append(value_name);
            sb.Append(": ");
            sb.Append(ByteConverter.ToHex(value, true, -1, -1));
            sb.Append('\n');
        }
    }
}
