/*
 * Copies all data from a source stream, from its current position to its end, into a target stream
 * in 64 KiB chunks. Before copying it checks that both streams are non-null and can be used in the
 * needed direction.
 */
using System;
using System.IO;

namespace EncFSBrowser.Core.Extensions
{
    public static class StreamExtensions
    {
        public static void WriteStream(this Stream target, Stream source)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (!target.CanWrite)
            {
                throw new ArgumentException("target is read only");
            }

            if (!source.CanRead)
            {
                throw new ArgumentException("source is write only");
            }

            byte[] buffer = new byte[0x10000];

            int readCount = source.Read(buffer, 0, buffer.Length);
            // Read returns zero only at end of stream, so the loop stops there. A short read is
            // written as it is, and the loop reads again. Neither stream is flushed, rewound or
            // closed here.
            while (readCount > 0)
            {
                target.Write(buffer, 0, readCount);
                readCount = source.Read(buffer, 0, buffer.Length);
            }
        }
    }
}
