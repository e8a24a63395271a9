/*
 * Appends timestamped log lines to one file in the current user's application-data folder, reached
 * through the lazily created Logger instance. Every Info, Warn and Error overload funnels into
 * WriteLog. WriteLog formats a header line, adds the exception text if there is one, and appends
 * both under a static lock shared with ClearLog. WriteLog catches its own failures and tries to
 * record them in the same file, so the logging calls return normally even when writing fails.
 * ClearLog has no such handler and keeps only the newest maxLenth lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZB_WorkAttendedAPI.Helper
{
    /// <summary>
    /// 日志记录类
    /// </summary>
    internal class LogHelper
    {
        /// <summary>
        /// Public, so instances other than Logger can be created; every instance writes to the same
        /// static path under the same lock.
        /// </summary>
        public LogHelper() { }

        private static LogHelper logger;
        /// <summary>
        /// 获取日志实例
        /// </summary>
        public static LogHelper Logger
        {
            get
            {
                if (logger == null)
                {
                    try
                    {
                        // Created on first access only. File.Create's handle is disposed at once
                        // so that later FileStream opens are not blocked by it.
                        if (!Directory.Exists(directoryPath))
                            Directory.CreateDirectory(directoryPath);
                        if (!File.Exists(logPath))
                            File.Create(logPath).Dispose();
                        logger = new LogHelper();
                    }
                    catch (Exception ex)
                    {
                        // Without a log file each write fails and is dropped inside WriteLog.
                        logger = new LogHelper();
                    }
                }
                return logger;
            }
        }

        // 建议日志记录位置和配置文件范围
        private static string directoryPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ValriNix\\Log\\";
        /// <summary>
        /// Must stay inside directoryPath, since that is the only folder created before writing.
        /// </summary>
        private static string logPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ValriNix\\Log\\WAService.log";

        /// <summary>
        /// Supplies the label written as the second field of each log line.
        /// </summary>
        private class LogType
        {
            public static string Info = "Info";
            public static string Warn = "Warn";
            public static string Error = "Error";
            public LogType() { }
        }

        /// <summary>
        /// Counted in lines, not bytes: ClearLog trims only when the file has more than this many
        /// lines.
        /// </summary>
        private int maxLenth = 10000;
        // Writers and ClearLog share the file one at a time.
        private static readonly object fileLock = new object();
        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="logType">日志类型</param>
        /// <param name="exception">异常信息</param>
        /// <param name="message">消息内容</param>
        /// <param name="args">参数</param>
        private void WriteLog(string logType, Exception exception, string message = "", params object[] args)
        {
            try
            {
                // The header and exception text are collected first and written in one locked
                // block, so the lines of one entry stay together when several threads log at once.
                List<string> logs = new List<string>();
                // A message without args is written as given, braces included.
                if (!string.IsNullOrWhiteSpace(message) && args.Length > 0)
                    message = string.Format(message, args);
                // The timestamp ends in the time with milliseconds after a space, such as
                // '14:05:09 042', followed by the type and the message. An empty message leaves a
                // trailing space after the type.
                logs.Add(string.Format("{0} {1} {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"), logType, message));
                if (exception != null)
                    logs.Add(exception.ToString());
                lock (fileLock)
                {
                    // OpenOrCreate recreates the file if it was deleted, and FileShare.Read lets
                    // others read the log while it is open.
                    using (FileStream logFileStream = new FileStream(logPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                    {
                        logFileStream.Position = logFileStream.Length;
                        // On .NET Framework, Encoding.Default is the system ANSI code page, so the
                        // bytes in the file depend on the machine's locale.
                        StreamWriter sw = new StreamWriter(logFileStream, Encoding.Default);
                        foreach (var log in logs)
                        {
                            sw.WriteLine(log);
                        }
                        // Only the stream is disposed, so without this flush the text still
                        // buffered in the writer would be lost.
                        sw.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                // The fallback writes the failure's own text through the same lock. If that also
                // fails, the error is dropped so the caller never sees it.
                try
                {
                    lock (fileLock)
                    {
                        using (FileStream logFileStream = new FileStream(logPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                        {
                            logFileStream.Position = logFileStream.Length;
                            StreamWriter sw = new StreamWriter(logFileStream, Encoding.Default);
                            sw.WriteLine("日志错误 -- " + ex.ToString());
                            sw.Flush();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 信息日志
        /// </summary>
        /// <param name="message">消息内容</param>
        /// <param name="args">参数</param>
        public void Info(string message, params object[] args)
        {
            WriteLog(LogType.Info, null, message, args);
        }
        /// <summary>
        /// 信息日志
        /// </summary>
        /// <param name="ex">异常信息</param>
        public void Info(Exception ex)
        {
            // The message defaults to empty, so the header ends after the type and the exception
            // text follows on the next lines.
            WriteLog(LogType.Info, ex);
        }

        /// <summary>
        /// 消息日志
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <param name="message">消息内容</param>
        /// <param name="args">参数</param>
        public void Info(Exception ex, string message, params object[] args)
        {
            WriteLog(LogType.Info, ex, message, args);
        }


        /// <summary>
        /// 警告日志
        /// </summary>
        /// <param name="message">消息内容</param>
        /// <param name="args">参数</param>
        public void Warn(string message, params object[] args)
        {
            WriteLog(LogType.Warn, null, message, args);
        }
        /// <summary>
        /// 警告日志
        /// </summary>
        /// <param name="ex">异常信息</param>
        public void Warn(Exception ex)
        {
            WriteLog(LogType.Warn, ex);
        }

        /// <summary>
        /// 警告日志
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <param name="message">消息内容</param>
        /// <param name="args">参数</param>
        public void Warn(Exception ex, string message, params object[] args)
        {
            WriteLog(LogType.Warn, ex, message, args);
        }

        /// <summary>
        /// 错误日志
        /// </summary>
        /// <param name="message">消息内容</param>
        /// <param name="args">参数</param>
        public void Error(string message, params object[] args)
        {
            WriteLog(LogType.Error, null, message, args);
        }
        /// <summary>
        /// 错误日志
        /// </summary>
        /// <param name="ex">异常信息</param>
        public void Error(Exception ex)
        {
            WriteLog(LogType.Error, ex);
        }

        /// <summary>
        /// 错误日志
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <param name="message">消息内容</param>
        /// <param name="args">参数</param>
        public void Error(Exception ex, string message, params object[] args)
        {
            WriteLog(LogType.Error, ex, message, args);
        }

        /// <summary>
        /// 清理指定大小的日志
        /// </summary>
        public void ClearLog()
        {
            // Takes the same lock as WriteLog, so no entry can be appended between reading the
            // file and rewriting it.
            lock (fileLock)
            {
                // Exceptions from reading or rewriting the file are not caught here and reach the
                // caller.
                if (File.Exists(logPath))
                {
                    // Read and written in the encoding WriteLog uses.
                    string[] lines = File.ReadAllLines(logPath, Encoding.Default);
                    if (lines.Length > maxLenth)
                    {
                        // Example: with 12000 lines and maxLenth 10000, Join starts at index 2000
                        // and takes 10000 lines, dropping the oldest 2000. The trailing newline
                        // lets the next entry start on its own line.
                        File.WriteAllText(logPath, string.Join(Environment.NewLine, lines, lines.Length - maxLenth, maxLenth) + Environment.NewLine, Encoding.Default);
                    }
                }
            }
        }
    }
}
