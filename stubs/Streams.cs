// Stand-in for the Windows Runtime streams (Windows.Storage.Streams) and for the IBuffer.ToArray()
// extension of System.Runtime.InteropServices.WindowsRuntime, which are Windows only: a buffer of bytes.
using System.Collections.Generic;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    // ProximityDeviceEvents names this namespace; it uses none of its types.
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public enum UnicodeEncoding
    {
        Utf8,
    }

    public class DataWriter
    {
        private readonly List<byte> bytes = new List<byte>();

        public UnicodeEncoding UnicodeEncoding { get; set; }

        public void WriteBytes(byte[] value)
        {
            bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new Buffer { Bytes = bytes.ToArray() };
            bytes.Clear();
            return buffer;
        }
    }

    internal class Buffer : IBuffer
    {
        internal byte[] Bytes;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((global::Windows.Storage.Streams.Buffer)source).Bytes.Clone();
        }
    }
}
