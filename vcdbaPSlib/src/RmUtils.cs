using System;
using System.IO;
using System.Runtime.Serialization;
using Microsoft.Win32;
using vcdbaPSlib;

namespace RM.Utils
{
    /// <summary>
    /// An error with the code that the command returns. It crosses the remoting boundary, so the
    /// code is serialized with it.
    /// </summary>
    [Serializable]
    public class RmException : Exception
    {
        public uint ErrorCode { get; private set; }

        public RmException(string message, uint errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        protected RmException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ErrorCode = info.GetUInt32("ErrorCode");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", ErrorCode);
        }
    }

    /// <summary>
    /// Error codes of the SQL command-line layer carry these bits.
    /// </summary>
    public static class CliErrCode
    {
        public const uint SQL_CLI_LAYER = 0xC3020000;
    }

    /// <summary>
    /// Levels for Logger.Write: major messages reach the console, debug messages the log file only.
    /// </summary>
    public static class MsgLogLevelEnum
    {
        public const int MAJOR_MSG = 1, DEBUG_MSG = 0;
    }

    /// <summary>
    /// Sets up logging for one program: makes sure the configured log folder exists.
    /// </summary>
    public class LoggerNet
    {
        public void Initialize(string name)
        {
            string logPath = (string)Registry.GetValue(GlobalKeys.RegProdKeyFull, "LogFilePath", null);
            if (!String.IsNullOrEmpty(logPath) && !Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
        }
    }

    /// <summary>
    /// Reads one file for a remote caller between OpenReadDataFile and CloseReadDataFile.
    /// </summary>
    public class ReportFileUtil
    {
        private FileStream _stream;

        public bool OpenReadDataFile(string path, ref long size)
        {
            CloseReadDataFile();
            if (!File.Exists(path))
            {
                return false;
            }
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            size = _stream.Length;
            return true;
        }

        public byte[] ReadDataStream(long size)
        {
            byte[] buffer = new byte[size];
            int read = 0;
            while (read < size)
            {
                int n = _stream.Read(buffer, read, (int)(size - read));
                if (n == 0)
                    break;
                read += n;
            }
            return buffer;
        }

        public void CloseReadDataFile()
        {
            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }
        }
    }
}
