// Stand-in for the outside library Tftp.Net (no registry serves it): a TFTP server after
// RFC 1350 (octet mode, 512-byte blocks) with the members TftpHelper calls. Requests are taken
// on a background thread; each transfer runs on a thread of its own from its own port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);
    public delegate void TftpEventHandler(ITftpTransfer transfer);
    public delegate void TftpProgressHandler(ITftpTransfer transfer, TftpTransferProgress progress);
    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

    public interface ITftpTransfer
    {
        string Filename { get; }
        int RetryCount { get; set; }
        event TftpProgressHandler OnProgress;
        event TftpErrorHandler OnError;
        event TftpEventHandler OnFinished;
        void Start(Stream data);
        void Cancel(TftpErrorPacket reason);
    }

    public class TftpTransferProgress
    {
        public long TransferredBytes { get; }

        internal TftpTransferProgress(long transferredBytes)
        {
            TransferredBytes = transferredBytes;
        }

        public override string ToString()
        {
            return TransferredBytes + " bytes";
        }
    }

    public class TftpTransferError
    {
        private readonly string message;

        internal TftpTransferError(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    public class TftpErrorPacket
    {
        public static readonly TftpErrorPacket FileNotFound = new TftpErrorPacket(1, "File not found");
        public static readonly TftpErrorPacket AccessViolation = new TftpErrorPacket(2, "Access violation");

        public ushort ErrorCode { get; }
        public string ErrorMessage { get; }

        public TftpErrorPacket(ushort errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }

    public class TftpServer : IDisposable
    {
        private readonly UdpClient socket;
        private readonly List<Transfer> transfers = new List<Transfer>();
        private Thread listener;
        private volatile bool running;

        public event TftpServerEventHandler OnReadRequest;
        public event TftpServerEventHandler OnWriteRequest;

        public TftpServer(IPEndPoint localAddress)
        {
            socket = new UdpClient(localAddress);
        }

        public void Start()
        {
            running = true;
            listener = new Thread(Listen) { IsBackground = true };
            listener.Start();
        }

        private void Listen()
        {
            while (running)
            {
                IPEndPoint client = null;
                byte[] request;
                try
                {
                    request = socket.Receive(ref client);
                }
                catch (Exception)
                {
                    return;
                }
                int opcode = request.Length > 2 ? request[0] << 8 | request[1] : 0;
                if (opcode != 1 && opcode != 2)
                {
                    continue;
                }
                // Only the filename is taken from the request; the mode string and any options
                // after it are ignored, and every transfer uses 512-byte blocks, whereas Tftp.Net
                // negotiates transfer options such as block size.
                string filename = Encoding.ASCII.GetString(request, 2, Math.Max(0, Array.IndexOf(request, (byte)0, 2) - 2));
                var transfer = new Transfer(filename, opcode == 2, client);
                lock (transfers)
                {
                    transfers.Add(transfer);
                }
                (opcode == 1 ? OnReadRequest : OnWriteRequest)?.Invoke(transfer, client);
            }
        }

        /// <summary>Stops taking requests; waits for the transfers under way to end.</summary>
        public void Dispose()
        {
            running = false;
            socket.Close();
            lock (transfers)
            {
                foreach (var transfer in transfers)
                {
                    transfer.Wait();
                }
            }
        }

        private class Transfer : ITftpTransfer
        {
            private readonly bool isWrite;
            private readonly IPEndPoint client;
            private readonly UdpClient socket = new UdpClient(0);
            private Thread worker;

            public string Filename { get; }
            public int RetryCount { get; set; } = 5;
            public event TftpProgressHandler OnProgress;
            public event TftpErrorHandler OnError;
            public event TftpEventHandler OnFinished;

            internal Transfer(string filename, bool isWrite, IPEndPoint client)
            {
                Filename = filename;
                this.isWrite = isWrite;
                this.client = client;
                socket.Client.ReceiveTimeout = 1000;
            }

            public void Start(Stream data)
            {
                worker = new Thread(() => Run(data)) { IsBackground = true };
                worker.Start();
            }

            public void Cancel(TftpErrorPacket reason)
            {
                var message = Encoding.ASCII.GetBytes(reason.ErrorMessage);
                var packet = new byte[5 + message.Length];
                packet[1] = 5;
                packet[3] = (byte)reason.ErrorCode;
                message.CopyTo(packet, 4);
                socket.Send(packet, packet.Length, client);
            }

            internal void Wait()
            {
                worker?.Join(10000);
            }

            private void Run(Stream data)
            {
                try
                {
                    long moved = isWrite ? Receive(data) : Send(data);
                    // In this stub progress is raised only once, with the total, after the whole
                    // transfer ends; Tftp.Net raises OnProgress while blocks are still moving.
                    OnProgress?.Invoke(this, new TftpTransferProgress(moved));
                    OnFinished?.Invoke(this);
                }
                catch (Exception e)
                {
                    OnError?.Invoke(this, new TftpTransferError(e.Message));
                }
                finally
                {
                    socket.Close();
                }
            }

            /// <summary>Sends the packet until the client answers with the expected acknowledgement or data.</summary>
            private byte[] Exchange(byte[] packet, int expectedOpcode, int expectedBlock)
            {
                for (int attempt = 0; attempt <= RetryCount; attempt++)
                {
                    socket.Send(packet, packet.Length, client);
                    try
                    {
                        while (true)
                        {
                            IPEndPoint from = null;
                            byte[] answer = socket.Receive(ref from);
                            int opcode = answer[0] << 8 | answer[1];
                            if (opcode == 5)
                            {
                                throw new IOException("Client error: " + Encoding.ASCII.GetString(answer, 4, answer.Length - 5));
                            }
                            if (opcode == expectedOpcode && (answer[2] << 8 | answer[3]) == (expectedBlock & 0xFFFF))
                            {
                                return answer;
                            }
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }
                throw new IOException("No answer from " + client);
            }

            private long Send(Stream data)
            {
                long moved = 0;
                var buffer = new byte[512];
                for (int block = 1; ; block++)
                {
                    int length = 0, read;
                    while (length < 512 && (read = data.Read(buffer, length, 512 - length)) > 0)
                    {
                        length += read;
                    }
                    var packet = new byte[4 + length];
                    packet[1] = 3;
                    packet[2] = (byte)(block >> 8);
                    packet[3] = (byte)block;
                    Array.Copy(buffer, 0, packet, 4, length);
                    Exchange(packet, 4, block);
                    moved += length;
                    if (length < 512)
                    {
                        return moved;
                    }
                }
            }

            private long Receive(Stream data)
            {
                long moved = 0;
                var ack = new byte[4];
                ack[1] = 4;
                for (int block = 1; ; block++)
                {
                    byte[] packet = Exchange(ack, 3, block);
                    data.Write(packet, 4, packet.Length - 4);
                    moved += packet.Length - 4;
                    ack = new byte[] { 0, 4, packet[2], packet[3] };
                    if (packet.Length - 4 < 512)
                    {
                        data.Flush();
                        socket.Send(ack, ack.Length, client);
                        return moved;
                    }
                }
            }
        }
    }
}
