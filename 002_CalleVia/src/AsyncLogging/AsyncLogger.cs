using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Logging;


namespace AsyncLogging
{
    #region CLoggerService
    internal class AsyncLogger
    {
        #region 构造函数和公开方法
        private Queue<Logging.LogEntry> logQueue;
        private Boolean isProcessAlive;
        private Boolean isThreadAlive;

        private readonly Object queueLock;
        private Thread workerThread;

        private volatile static AsyncLogger instance;
        private static readonly Object instanceLock = new Object();

        public static AsyncLogger GetInstance()
        {
            // Created once on first use, even when two threads log first at the same time, and
            // the constructor starts the writer thread.
            lock (instanceLock)
            {
                return instance ?? (instance = new AsyncLogger());
            }
        }
        private readonly Dictionary<Options.OptionState, string> level2prefix =
                new Dictionary<Options.OptionState, string>()
                {
                    {Options.OptionState.Error, "[ERROR]"},
                    {Options.OptionState.Info, "[INFO]"},
                    {Options.OptionState.Warn, "[WARN]"},
                    {Options.OptionState.None, ""},
                    {Options.OptionState.LicenseTab, "[LicenseTab]"},
                    {Options.OptionState.DataLinkAccess, "[DataLinkAccess]"},
                    {Options.OptionState.Internal, "[Internal]"},
                    {Options.OptionState.GUILayer, "[GUILayer]"},
                    {Options.OptionState.Main, "[Main]"},
                };

        /// <summary>
        /// 启动Logger服务
        /// </summary>
        private AsyncLogger()
        {
            queueLock = new Object();
            logQueue = new Queue<Logging.LogEntry>();
            isProcessAlive = true;

            Start();
        }


        private void Start()
        {
            try
            {
                workerThread = new Thread(Run)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Normal
                };
                // Set before Start, so a writer that fails at once is not marked alive after it.
                isThreadAlive =true;
                workerThread.Start();
            }
            catch
            {
                isThreadAlive = false;
            }
        }

        private void Enqueue(Logging.LogEntry log)
        {
            if (logQueue == null)
            {
                logQueue = new Queue<Logging.LogEntry>();
            }
            // This starts a new writer if the last one failed to start or has exited. The new
            // writer runs again and reopens the file in append mode.
            if (!isThreadAlive)
            {
                isProcessAlive = true;
                Start();
            }
            lock (queueLock)
            {
                logQueue.Enqueue(log);
            }
        }


        public void Log(String msg, Options.OptionState level, Exception exp)
        {
            Enqueue(new Logging.LogEntry(msg, level, exp));
        }
        #endregion

        #region 关闭处理

        /// 关闭Logger服务
        public void Shutdown()
        {
            // Shutdown relies on the writer thread to empty the queue. Only then does it stop the
            // loop and wait for the thread to flush and exit. A writer that has failed empties
            // nothing, so it is not waited for.
            while (logQueue.Count > 0 && isThreadAlive) //在必须成功输出完所有日志信息之后，退出进程
            {
                Thread.Sleep(100);
            }
            isProcessAlive = false;

            while (isThreadAlive)
            {
                Thread.Sleep(100);
            }
        }
        #endregion

        #region 文件日志处理线程

        private void Run()
        {
            StreamWriter logFile;
            try
            {
                logFile = new StreamWriter(TestConfigLoader.ConfigLoader.GetTertiaryDataRoot(), true);
            }
            catch (Exception)
            {
                // The file cannot be opened: the entries stay queued for the next writer.
                isThreadAlive = false;
                return;
            }
            using (StreamWriter writer = logFile)
            {
                try
                {
                    while (isProcessAlive) //只要进程活动状态未结束，那么外部的Log仍有可能继续进来，保持一直运行
                    {
                        if (logQueue.Count > 0)
                        {
                            Logging.LogEntry log;
                            lock (queueLock)
                            {
                                log = logQueue.Dequeue();
                            }
                            // "H" is a 24-hour hour without a leading zero, for example
                            // "2024/01/05 9:07:03".
                            String timePrefix = DateTime.Now.ToString("yyyy/MM/dd H:mm:ss");
                            writer.WriteLine(timePrefix + ResourceStrings.StringTable.GetString(6050) + level2prefix[log.GetSeverity()] + ResourceStrings.StringTable.GetString(6056) + log.Description);
                            //每个异常需要增加时间前缀
                            if (log.GetException() != null)
                            {
                                writer.WriteLine(timePrefix + log.GetException().Message);
                                writer.WriteLine(timePrefix + log.GetException().InnerException);
                                writer.WriteLine(timePrefix + log.GetException().StackTrace);
                                // Entries without an exception are flushed only when the buffer
                                // fills or the writer stops.
                                writer.Flush();
                            }
                        }
                    }
                }
                //捕获后，直接设置isProcessAlive=false;退出线程，避免线程体进行无限次循环
                catch (Exception ex)
                {
                    writer.WriteLine(ResourceStrings.StringTable.GetString(6062));
                    writer.WriteLine(ex.Message);
                    writer.WriteLine(ex.InnerException);
                    writer.WriteLine(ex.StackTrace);
                    // Ending the loop here lets the thread mark itself stopped, so the next
                    // Enqueue starts a fresh writer, which runs again.
                    isProcessAlive = false;
                }
                writer.Flush();
                isThreadAlive = false;
            }
        }
        #endregion
    }
    #endregion
}
