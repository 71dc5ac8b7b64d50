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
            _provider.InvokeEmuInstrumentCoreHold(_host);

            _provider.InvokeEmuInstrumentWriteMemory(_host, address, bytes, filepath, fileOffset);

            _provider.InvokeEmuInstrumentCoreContinue(_host);
        }

        protected override void readMemoryToFile(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0)
        {
            _provider.InvokeEmuInstrumentCoreHold(_host);

            _provider.InvokeEmuInstrumentReadMemory(_host, address, bytes, filepath);

            _provider.InvokeEmuInstrumentCoreContinue(_host);
        }
    }
}
