/*
 * Moves a block of target memory to or from a file through an emulator link. DataLink's internal
 * writeMemory and readMemory forward their arguments unchanged to protected abstract transfer
 * methods, so callers use one entry point while each subclass supplies the transport. JtagDataLink
 * is the implementation here. It holds the core through its IEmuInstrumentProvider, runs the
 * transfer against its QitosHost, then lets the core continue, so each transfer sits between a
 * hold and a continue.
 */
using System.IO;

namespace Lansavex
{
    abstract class DataLink
    {
        internal void writeMemory(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0)
        {
            writeFileToMemory(programmer, address, bytes, filepath, fileOffset);
        }

        internal void readMemory(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0)
        {
            readMemoryToFile(programmer, address, bytes, filepath, fileOffset);
        }
        public abstract System.Collections.Generic.List<string> getInstrumentFeatures();

        protected abstract void writeFileToMemory(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0);
        protected abstract void readMemoryToFile(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0);
    }

    class JtagDataLink : DataLink
    {
        public override System.Collections.Generic.List<string> getInstrumentFeatures()
        {
            return instrumentFeatures;
        }

        /// <summary>
        /// Feature names returned by getInstrumentFeatures; the same list instance is returned on
        /// each call, so a caller's changes to it are seen by later calls.
        /// </summary>
        System.Collections.Generic.List<string> instrumentFeatures = new System.Collections.Generic.List<string>()
        {
            "CONFIG_ARM_DCC",
        };

        private readonly IEmuInstrumentProvider _provider;
        private EmuInstrument.QitosHost _host;

        internal JtagDataLink(IEmuInstrumentProvider provider, EmuInstrument.QitosHost host)
        {
            _provider = provider;
            _host = host;
        }

        protected override void writeFileToMemory(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0)
        {
            // The core is held before the memory access and resumed only after it, so the transfer
            // does not overlap core execution.
            _provider.InvokeEmuInstrumentCoreHold(_host);

            _provider.InvokeEmuInstrumentWriteMemory(_host, address, bytes, filepath, fileOffset);

            _provider.InvokeEmuInstrumentCoreContinue(_host);
        }

        protected override void readMemoryToFile(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0)
        {
            _provider.InvokeEmuInstrumentCoreHold(_host);

            // The core writes a whole file: a part read at an offset goes through a file of its own
            string partPath = fileOffset == 0 ? filepath : Path.GetTempFileName();
            _provider.InvokeEmuInstrumentReadMemory(_host, address, bytes, partPath);
            if (partPath != filepath)
            {
                // OpenOrCreate keeps the existing file content, so only the range from fileOffset
                // is replaced; for example fileOffset 0x100 with bytes 64 overwrites bytes 0x100
                // to 0x13F and leaves the rest in place.
                using (var file = new FileStream(filepath, FileMode.OpenOrCreate))
                {
                    file.Seek(fileOffset, SeekOrigin.Begin);
                    file.Write(File.ReadAllBytes(partPath), 0, (int)bytes);
                }
                // The file from Path.GetTempFileName is removed once its content has been copied
                // into the target file.
                File.Delete(partPath);
            }

            _provider.InvokeEmuInstrumentCoreContinue(_host);
        }
    }
}
