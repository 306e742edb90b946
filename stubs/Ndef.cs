// Stand-in for the NDEF library (NdefLibrary.Ndef), which no package registry here serves:
// NDEF messages as lists of records, encoded to and decoded from the NDEF record layout.
using System.Collections.Generic;
using System.Linq;

namespace NdefLibrary.Ndef
{
    public class NdefRecord
    {
        public enum TypeNameFormatType
        {
            Absolute = 3,
        }

        public TypeNameFormatType TypeNameFormat { get; set; }
        public byte[] Type { get; set; }
        public byte[] Payload { get; set; }
    }

    public class NdefMessage : List<NdefRecord>
    {
        private const byte MB = 0x80, ME = 0x40, SR = 0x10, IL = 0x08, TNF = 0x07;

        public byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < Count; i++)
            {
                byte[] type = this[i].Type ?? new byte[0];
                byte[] payload = this[i].Payload ?? new byte[0];
                bool shortRecord = payload.Length <= byte.MaxValue;

                bytes.Add((byte)((i == 0 ? MB : 0) | (i == Count - 1 ? ME : 0) | (shortRecord ? SR : 0) | (int)this[i].TypeNameFormat));
                bytes.Add((byte)type.Length);
                if (shortRecord)
                {
                    bytes.Add((byte)payload.Length);
                }
                else
                {
                    bytes.AddRange(new[] { (byte)(payload.Length >> 24), (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length });
                }
                bytes.AddRange(type);
                bytes.AddRange(payload);
            }
            return bytes.ToArray();
        }

        public static NdefMessage FromByteArray(byte[] bytes)
        {
            NdefMessage message = new NdefMessage();
            int i = 0;
            while (i < bytes.Length)
            {
                byte header = bytes[i++];
                int typeLength = bytes[i++];
                int payloadLength = bytes[i++];
                if ((header & SR) == 0)
                {
                    payloadLength = payloadLength << 24 | bytes[i++] << 16 | bytes[i++] << 8 | bytes[i++];
                }
                // This stub skips the ID bytes, so decoded records carry no ID, unlike the NDEF
                // library, whose records keep it in Id.
                int idLength = (header & IL) != 0 ? bytes[i++] : 0;

                NdefRecord record = new NdefRecord { TypeNameFormat = (NdefRecord.TypeNameFormatType)(header & TNF) };
                if (typeLength > 0)
                {
                    record.Type = bytes.Skip(i).Take(typeLength).ToArray();
                }
                i += typeLength + idLength;
                record.Payload = bytes.Skip(i).Take(payloadLength).ToArray();
                i += payloadLength;
                message.Add(record);

                if ((header & ME) != 0)
                {
                    break;
                }
            }
            return message;
        }
    }
}
