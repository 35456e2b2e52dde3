// Description: The state of one TFTP transfer and the file it reads or writes

using System;
using System.IO;
using System.Net;

namespace TFTPUtil
{
    public class TFTPState
    {
        // The file that is read or written, opened with the first block
        private FileStream Stream;

        private string FilePath;

        private bool AllowOverwrite;

        /// <summary>
        /// Opcode 1 reads the named file in the folder and sends it, opcode 2 receives the file and writes it there.
        /// Both modes, "octet" and "netascii", pass the bytes unchanged.
        /// </summary>
        public TFTPState(IPAddress LocalAddress, int LocalPort, IPAddress RemoteAddress, int RemotePort, int Opcode,
            string Filename, string Mode, string Folder, bool AllowOverwrite, int ResendInterval, int Timeout,
            bool ClientMode, int BlockSize)
        {
            this.LocalIPAddress = LocalAddress.ToString();
            this.LocalPortNumber = LocalPort;
            this.RemoteIPAddress = RemoteAddress.ToString();
            this.RemotePortNumber = RemotePort;
            this.OriginalOpcode = Opcode;
            this.TransferState = new TFTPTransferState(Opcode == 1 ? TFTPTransferState.TransferTypes.tftpReadFile : TFTPTransferState.TransferTypes.tftpWriteFile, Filename);
            this.FilePath = Path.Combine(Folder, Filename);
            this.AllowOverwrite = AllowOverwrite;
            this.ResendIntervalSeconds = ResendInterval;
            this.TimeoutSeconds = Timeout;
            this.BlockSize = BlockSize;
            this.StartTransferTicks = this.Timestamp = DateTime.Now.Ticks;

            // A read knows its size before the first block, the tsize option reports it
            if (Opcode == 1 && File.Exists(this.FilePath))
                this.Filesize = new FileInfo(this.FilePath).Length;
        }//end ctor TFTPState

        /// <summary>
        /// The remote host acknowledged block BlockByte1*256+BlockByte2, this returns the next block. A block that was sent
        /// already is read again, so a repeated ACK sends the same bytes. A missing file throws FileNotFoundException.
        /// </summary>
        public byte[] GetData(byte BlockByte1, byte BlockByte2)
        {
            if (Stream == null)
                Stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            int Block = BlockByte1 * 256 + BlockByte2 + 1;
            byte[] Data = new byte[BlockSize];
            int Count = 0;
            int Read = 1;
            Stream.Position = (long)(Block - 1) * BlockSize;
            while (Count < BlockSize && Read > 0)
            {
                Read = Stream.Read(Data, Count, BlockSize - Count);
                Count += Read;
            }
            Array.Resize(ref Data, Count);

            BlockIDByte1 = (byte)(Block >> 8);
            BlockIDByte2 = (byte)Block;
            if (Count < BlockSize)
                LastBlock();
            return Data;
        }//end GetData

        /// <summary>
        /// Writes block BlockByte1*256+BlockByte2 at its place in the file, so a repeated block does no harm. An existing
        /// file is replaced only when overwriting is allowed, otherwise this throws an IOException.
        /// </summary>
        public void WriteData(byte[] Data, byte BlockByte1, byte BlockByte2)
        {
            if (Stream == null)
                Stream = new FileStream(FilePath, AllowOverwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);

            Stream.Position = (long)(BlockByte1 * 256 + BlockByte2 - 1) * BlockSize;
            Stream.Write(Data, 0, Data.Length);
            Stream.Flush();
            Filesize = Stream.Length;
            if (Data.Length < BlockSize)
                LastBlock();
        }//end WriteData

        // A block shorter than the block size is the last one
        private void LastBlock()
        {
            SentRecvLastBlock = true;
            StopTransferTicks = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Closes the file and marks the transfer closed
        /// </summary>
        public void Close()
        {
            if (Stream != null)
                Stream.Close();
            TransferState.Closed = true;
        }//end Close

        #region Properties
        public TFTPTransferState TransferState { get; private set; }

        public string Filename
        {
            get { return TransferState.Filename; }
        }

        // "read" or "write"
        public string TransferType
        {
            get { return OriginalOpcode == 1 ? "read" : "write"; }
        }

        public int OriginalOpcode { get; private set; }

        public string LocalIPAddress { get; private set; }

        public int LocalPortNumber { get; private set; }

        public string RemoteIPAddress { get; private set; }

        public int RemotePortNumber { get; set; }

        // A read's file length, a write's bytes written so far
        public long Filesize { get; private set; }

        // The length a writing client announced with the tsize option
        public int FileLength { get; set; }

        // Ticks of the last packet of this transfer
        public long Timestamp { get; set; }

        public long StartTransferTicks { get; private set; }

        public long StopTransferTicks { get; private set; }

        public int TimeoutSeconds { get; private set; }

        public int ResendIntervalSeconds { get; set; }

        public int BlockSize { get; set; }

        // The number of the last block sent or received
        public byte BlockIDByte1 { get; set; }

        public byte BlockIDByte2 { get; set; }

        public bool SentRecvLastBlock { get; private set; }

        public bool BlocksizeOption { get; set; }

        public bool BlocksizeOptionACK { get; set; }

        public bool TimeoutOption { get; set; }

        public bool TimeoutOptionACK { get; set; }

        public bool TransferSizeOption { get; set; }

        public bool ErrorOccurred { get; set; }

        public string ErrorMsg { get; set; }
        #endregion
    }//end class TFTPState
}
