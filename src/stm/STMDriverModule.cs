using System;
using talratec.rdaa.process;

namespace talratec.rdaa.stm
{
    public class STMDriverModule : ProcessWrapper, ISTMDriverModule
    {
        public STMDriverModule(IStmDriverListener listener)
        {
        }

        public string GetDriverVersion() => throw new NotImplementedException();
        public void SendDialplan(int address) => throw new NotImplementedException();
        public void Intercom(int address, string type) => throw new NotImplementedException();
        public void Pickup(int address) => throw new NotImplementedException();
        public void Drop(int address) => throw new NotImplementedException();
        public void Open(int address) => throw new NotImplementedException();
        public void OpenRel(int address, int relay) => throw new NotImplementedException();
        public void AlarmModeOn(int address) => throw new NotImplementedException();
        public void Message(string text, int address) => throw new NotImplementedException();
    }
}
