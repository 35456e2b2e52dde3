/*
 * Connects to a DAS address and sends text commands, returning response words.
 */
using System.Collections.Generic;

namespace FirmwareUpdater
{
    public interface ICommandConnection
    {
        IList<string> SendCommand(string command);
        bool Connect(string ipAddress);
    }
}
