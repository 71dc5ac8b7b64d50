/*
 * A FileStream whose Read stops at transferSize bytes in total, counting what each call returns.
 */
using System.IO;

namespace Lansavex.Instruments.SoC
{
    class TftpFileStream: FileStream
    {
        public long transferSize { get; set; }
        private long bytesCounter;

        public TftpFileStream(string path, System.IO.FileMode mode): base(path, mode)
        {
            bytesCounter = 0;
        }

        public TftpFileStream(string path, FileMode mode, FileAccess access): base(path, mode, access) 
        {
            bytesCounter = 0;
        }


        override public int Read(byte[] array, int offset, int count)
        {
            // Shrinks count to what remains: transferSize 1000 with 900 already read turns a
            // 512-byte request into 100, and at the limit into 0.
            if (transferSize < (bytesCounter + count)) count = (int)(transferSize - bytesCounter);

            var result = base.Read(array, offset, count);
            bytesCounter += result;

            return result;
        }

        ~TftpFileStream()
        {
        }


    };

}
