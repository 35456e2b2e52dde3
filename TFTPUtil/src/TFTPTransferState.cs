// Description: What one TFTP transfer does, with which file, and whether it has closed

using System;

namespace TFTPUtil
{
    public class TFTPTransferState
    {
        public enum TransferTypes
        {
            tftpReadFile,
            tftpWriteFile
        }

        public TFTPTransferState(TransferTypes TransferType, string Filename)
        {
            this.TransferType = TransferType;
            this.Filename = Filename;
        }

        // A read sends the file to the remote host, a write stores the file it sends
        public TransferTypes TransferType { get; private set; }

        public string Filename { get; private set; }

        // Set once the transfer has ended, the server's timer then removes it
        public bool Closed { get; set; }
    }
}
