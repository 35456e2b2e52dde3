/*
 * Adapts an MNetComClient to ICommandConnection: Connect passes the address through, and
 * SendCommand splits a successful reply on single spaces into words, returning an empty list when
 * the send reports failure.
 */
using System;
using System.Collections.Generic;
using MNetCom;

namespace FirmwareUpdater
{
    public class NetComCommandConnection : ICommandConnection
    {
        public bool Connect(string ipAddress)
        {
            return _netComClient.ConnectToServer(ipAddress);
        }

        public IList<string> SendCommand(string command)
        {
            string response = "";
            if (_netComClient.SendCommand(command, ref response))
            {
                return response.Split(' ');
            }
            else
            {
                return new List<string>();
            }
        }

        MNetComClient _netComClient = new MNetComClient();
    }
}
