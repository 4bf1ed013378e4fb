// Replacement for the WinSCP .NET assembly (namespace WinSCP), whose package is not served here
// and whose program is Windows-only: the members CSFTP calls, on SSH.NET's SFTP client. Like
// WinSCP, it refuses a server whose host key doesn't match SshHostKeyFingerprint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp
    }

    public enum TransferMode
    {
        Binary
    }

    public class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// The SHA-256 fingerprint as ssh-keygen -lf prints it, with or without its
        /// "SHA256:" or key type and size prefix.
        /// </summary>
        public string SshHostKeyFingerprint { get; set; }
    }

    public class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
    }

    public class RemoteFileInfo
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }

        /// <summary>
        /// As in a Unix listing: '-' a regular file, 'd' a directory, '?' anything else.
        /// </summary>
        public char FileType { get; set; }
    }

    public class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files { get; } = new List<RemoteFileInfo>();
    }

    public class TransferOperationResult
    {
        public List<string> Transfers { get; } = new List<string>();
        public bool IsSuccess { get; set; }
    }

    public class Session : IDisposable
    {
        private SftpClient m_oClient;

        public void Open(SessionOptions oOptions)
        {
            string strExpected = oOptions.SshHostKeyFingerprint.Trim().Split(' ').Last();
            if (strExpected.StartsWith("SHA256:"))
                strExpected = strExpected.Substring("SHA256:".Length);

            m_oClient = new SftpClient(oOptions.HostName, oOptions.PortNumber, oOptions.UserName, oOptions.Password);
            m_oClient.HostKeyReceived += (sender, e) => e.CanTrust = e.FingerPrintSHA256.TrimEnd('=') == strExpected.TrimEnd('=');
            m_oClient.Connect();
        }

        public RemoteDirectoryInfo ListDirectory(string strPath)
        {
            RemoteDirectoryInfo oInfo = new RemoteDirectoryInfo();
            foreach (ISftpFile oFile in m_oClient.ListDirectory(strPath))
            {
                oInfo.Files.Add(new RemoteFileInfo
                {
                    Name = oFile.Name,
                    IsDirectory = oFile.IsDirectory,
                    FileType = oFile.IsRegularFile ? '-' : (oFile.IsDirectory ? 'd' : '?')
                });
            }
            return oInfo;
        }

        /// <summary>
        /// Downloads one remote file to the local path, removing the remote one when asked.
        /// A failed download leaves no local file.
        /// </summary>
        public TransferOperationResult GetFiles(string strRemotePath, string strLocalPath, bool bRemove, TransferOptions oOptions)
        {
            TransferOperationResult oResult = new TransferOperationResult();
            try
            {
                using (FileStream oStream = File.Create(strLocalPath))
                {
                    m_oClient.DownloadFile(strRemotePath, oStream);
                }
                if (bRemove)
                    m_oClient.DeleteFile(strRemotePath);
                oResult.Transfers.Add(strRemotePath);
                oResult.IsSuccess = true;
            }
            catch (Exception)
            {
                File.Delete(strLocalPath);
                oResult.IsSuccess = false;
            }
            return oResult;
        }

        public void Close()
        {
            m_oClient?.Disconnect();
        }

        public void Dispose()
        {
            m_oClient?.Dispose();
            m_oClient = null;
        }
    }
}
