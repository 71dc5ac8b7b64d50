/*
 * Runs a Tftp.Net server that serves reads from ServerDirectory and accepts writes into it,
 * starting at FileOffset. All state is static: one shared stream fs and one isServerBusy flag, so
 * only one transfer runs at a time and requests that arrive meanwhile are logged and ignored.
 * Callers set ServerDirectory, FileOffset and TransferSize, get a server from GetTftpServer, which
 * wires up the request handlers, and then call StartTransfer(server). Each accepted request opens
 * fs, attaches the progress, error and finished callbacks, and marks the server busy. The finish,
 * error and cancel paths close fs and clear the flag.
 */
using Lansavex.Instruments.SoC;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Tftp.Net;

namespace Lansavex
{
  class TftpHelper
  {
    #region Properties

    /// <summary>
    /// The stream for the current transfer; each accepted request replaces it, and the finish,
    /// error and cancel paths close it.
    /// </summary>
    private static TftpFileStream fs;
    /// <summary>
    /// Set just before transfer.Start and cleared on finish, error or cancel; while it is set,
    /// GetTftpServer throws and request handlers ignore new requests.
    /// </summary>
    private static bool isServerBusy;

    public static string ServerDirectory { get; set; }

    /// <summary>
    /// FileOffset picks where data starts (see the handlers), and TransferSize is copied into each
    /// new stream's transferSize.
    /// </summary>
    public static long FileOffset { get; set; }
    public static long TransferSize { get; set; }

    /// <summary>
    /// Reset by GetTftpServer, set by the server error callback, and returned by
    /// StartTransfer(server).
    /// </summary>
    private static bool IsError { get; set; }

    #endregion Properties

    #region Public Methods

    /// <summary>
    /// Create a Tftp server that can handle Tftp client requests.
    /// </summary>
    /// <param name="ipaddress"></param>
    /// <param name="port"></param>
    public static TftpServer GetTftpServer(string ipaddress, int port)
    {
      if (isServerBusy)
      {
        throw new LansavexException("Tftp server is busy.");
      }

      try
      {
        IsError = false;

        // Only SocketException is wrapped below; other exceptions, such as a FormatException from
        // IPAddress.Parse on malformed text, propagate unchanged.
        TftpServer server = new TftpServer(new IPEndPoint(IPAddress.Parse(ipaddress), port));

        server.OnReadRequest += new TftpServerEventHandler(server_OnReadRequest);
        server.OnWriteRequest += new TftpServerEventHandler(server_OnWriteRequest);

        return server;
      }
      catch (SocketException e)
      {
        throw new LansavexException("System.Net.Sockets.SocketException: " + e.Message);
      }
    }

    #endregion Public Methods

    #region Private Static Methods

    /// <summary>
    /// Returns IsError as read right after server.Start(), so it reports a failure only if an error
    /// callback has already run by then.
    /// </summary>
    public static bool StartTransfer(TftpServer server)
    {
      server.Start();
      return IsError;
    }

    /// <summary>
    /// Handle a Tftp write request.
    /// </summary>
    /// <param name="transfer"></param>
    /// <param name="client"></param>
    public static void server_OnWriteRequest(ITftpTransfer transfer, EndPoint client)
    {
      if (isServerBusy)
      {
        OutputTransferStatus(transfer,
          "Server is busy, ignoring write request request from " + client);
        return;
      }

      // ServerDirectory must be set first, because Path.Combine throws on null. A rooted or
      // ".."-laden filename can resolve outside the directory; FileInfo.FullName normalizes the
      // path for the check that follows.
      string fullname = Path.Combine(ServerDirectory, transfer.Filename);
      FileInfo file = new FileInfo(fullname);
      transfer.RetryCount = 10;
      if (!IsInsideServerDirectory(file.FullName))
      {
        CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
        return;
      }
      if (file.Exists)
      {
        // With an offset of 0 an existing file is deleted and recreated. With a nonzero offset
        // such as 4096, the existing file is opened and writing continues from byte 4096.
        if (FileOffset == 0) //overwrite if starting addr requested
        {
          file.Delete();
          OutputTransferStatus(transfer, "Warning! Overwriting file: " + fullname);
          fs = new TftpFileStream(file.FullName, FileMode.Create, FileAccess.ReadWrite);
        }
        else //append
        {
          fs = new TftpFileStream(file.FullName, FileMode.Open, FileAccess.ReadWrite);
        }
        fs.Seek(FileOffset, SeekOrigin.Begin);
        fs.transferSize = TransferSize;
        StartTransfer(transfer, fs);
      }
      else
      {
        // For a new file no Seek is done, so FileOffset is ignored and the data starts at byte 0.
        OutputTransferStatus(transfer, "Accepting write request from " + client);
        fs = new TftpFileStream(file.FullName, FileMode.Create, FileAccess.ReadWrite);
        fs.transferSize = TransferSize;
        StartTransfer(transfer, fs);
      }
    }

    public static void server_OnReadRequest(ITftpTransfer transfer, EndPoint client)
    {
      if (isServerBusy)
      {
        OutputTransferStatus(transfer, "Server is busy, ignoring read request request from " + client);
        return;
      }

      FileInfo file = new FileInfo(Path.Combine(ServerDirectory, transfer.Filename));
      transfer.RetryCount = 10;
      OutputTransferStatus(transfer, "Searching for file " + file.ToString());
      if (!IsInsideServerDirectory(file.FullName))
      {
        CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
        return;
      }
      if (!file.Exists)
      {
        CancelTransfer(transfer, TftpErrorPacket.FileNotFound);
        return;
      }
      OutputTransferStatus(transfer, "Accepting request from " + client);
      fs = new TftpFileStream(file.FullName, FileMode.Open, FileAccess.Read);
      fs.transferSize = TransferSize;
      // The offset is applied only when it lies strictly inside the file; for example, an offset
      // of 1000 on a 500-byte file is ignored and the read starts at byte 0.
      if ((FileOffset > 0) && (FileOffset < fs.Length))
      {
        fs.Seek(FileOffset, SeekOrigin.Begin);
      }
      StartTransfer(transfer, fs);
    }

    /// <summary>
    /// Start a server-side transfer of the given stream.
    /// </summary>
    /// <param name="transfer"></param>
    /// <param name="stream"></param>
    static void StartTransfer(ITftpTransfer transfer, Stream stream)
    {
      // The handlers are attached per transfer, and the busy flag is set before Start so that
      // requests arriving during the transfer are rejected.
      transfer.OnProgress += new TftpProgressHandler(transfer_OnProgress_Server);
      transfer.OnError += new TftpErrorHandler(transfer_OnError_Server);
      transfer.OnFinished += new TftpEventHandler(transfer_OnFinished_Server);
      isServerBusy = true;
      transfer.Start(stream);
    }

    /// <summary>
    /// Cancels a Tftp request.
    /// </summary>
    /// <param name="transfer"></param>
    /// <param name="reason"></param>
    static void CancelTransfer(ITftpTransfer transfer, TftpErrorPacket reason)
    {
      // Sends the error to the client, closes whatever stream fs holds, and clears the busy flag
      // so the next request can be handled.
      OutputTransferStatus(transfer, "Cancelling transfer: " + reason.ErrorMessage);
      transfer.Cancel(reason);
      if (fs != null)
      {
        fs.Close();
      }
      isServerBusy = false;
    }

    #region Server Callbacks

    /// <summary>
    /// A file transfer error has occured.
    /// </summary>
    /// <param name="transfer"></param>
    /// <param name="error"></param>
    static void transfer_OnError_Server(ITftpTransfer transfer, TftpTransferError error)
    {
      // Closes the stream, frees the server, records the failure for StartTransfer(server), and
      // then cancels the transfer with an access violation packet.
      OutputTransferStatus(transfer, "Error: " + error);
      if (fs != null)
      {
        fs.Close();
      }
      isServerBusy = false;
      IsError = true;
      transfer.Cancel(TftpErrorPacket.AccessViolation);
    }

    /// <summary>
    /// File transfer finished callback.
    /// </summary>
    /// <param name="transfer"></param>
    static void transfer_OnFinished_Server(ITftpTransfer transfer)
    {
      // Frees the server before closing the stream.
      isServerBusy = false;
      OutputTransferStatus(transfer, "Finished");
      if (fs != null)
      {
        fs.Close();
      }
    }

    /// <summary>
    /// Progress on the server side is ignored.
    /// </summary>
    static void transfer_OnProgress_Server(ITftpTransfer transfer, TftpTransferProgress progress)
    {
    }

    #endregion Server Callbacks

    #region Client Callbacks

    /// <summary>
    /// A file transfer progress report.
    /// </summary>
    /// <param name="transfer"></param>
    /// <param name="progress"></param>
    public static void transfer_OnProgress_Client(ITftpTransfer transfer, TftpTransferProgress progress)
    {
      OutputTransferStatus(transfer, "Client transfer running. Progress: " + progress);
    }

    /// <summary>
    /// A file transfer error has occured.
    /// </summary>
    /// <param name="transfer"></param>
    /// <param name="error"></param>
    public static void transfer_OnError_Client(ITftpTransfer transfer, TftpTransferError error)
    {
      OutputTransferStatus(transfer, "Client transfer failed: " + error);
    }

    /// <summary>
    /// File transfer finished callback.
    /// </summary>
    /// <param name="transfer"></param>
    public static void transfer_OnFinshed_Client(ITftpTransfer transfer)
    {
      OutputTransferStatus(transfer, "Client transfer succeeded.");
    }

    #endregion Client Callbacks

    /// <summary>
    /// Treats an empty or null ServerDirectory as the current directory. The trailing separator
    /// keeps a sibling from matching: without it, base "C:\srv" would accept "C:\srv2\f". The
    /// comparison ignores case.
    /// </summary>
    private static bool IsInsideServerDirectory(string fullName)
    {
      string baseDir = Path.GetFullPath(string.IsNullOrEmpty(ServerDirectory) ? "." : ServerDirectory);
      if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        baseDir += Path.DirectorySeparatorChar;
      }
      return fullName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs to the console as "[filename] message".
    /// </summary>
    static void OutputTransferStatus(ITftpTransfer transfer, string message)
    {
      Console.WriteLine("[" + transfer.Filename + "] " + message);
    }

    #endregion Private Static Methods
  }
}
