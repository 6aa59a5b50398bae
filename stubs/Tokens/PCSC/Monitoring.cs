/*
 * Stand-in for the PC/SC reader monitoring of the smart-card package, which is not served here:
 * the event arguments TokenManager raises for reader and card changes and for monitor errors.
 */
using System;
using System.Collections.Generic;

namespace PCSC
{
    public enum SCRState
    {
        Empty,
        Present
    }
}

namespace PCSC.Monitoring
{
    public class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(IEnumerable<string> attachedReaders, IEnumerable<string> detachedReaders)
        {
            AttachedReaders = attachedReaders;
            DetachedReaders = detachedReaders;
        }

        public IEnumerable<string> AttachedReaders { get; }

        public IEnumerable<string> DetachedReaders { get; }
    }

    public class CardStatusEventArgs : EventArgs
    {
        public CardStatusEventArgs(string readerName, byte[] atr, SCRState state)
        {
            ReaderName = readerName;
            Atr = atr;
            State = state;
        }

        public string ReaderName { get; }

        public byte[] Atr { get; }

        public SCRState State { get; }
    }

    public class DeviceMonitorExceptionEventArgs : EventArgs
    {
        public DeviceMonitorExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
