/*
 * Forwards the game's log messages to an external viewer over an outbound named pipe. Start
 * launches a background thread that creates the pipe server and blocks until a viewer connects,
 * then subscribes HandleLog to Unity's log event. Messages logged before the writer exists are
 * dropped, and each later message is written as one line. OnDestroy unsubscribes, closes the
 * writer and pipe, and waits briefly for the thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using UnityEngine;

namespace GP38Scripts.Logger
{
    public class LogBridge : MonoBehaviour
    {
        private NamedPipeServerStream pipeServer;
        private StreamWriter pipeWriter;
        private Thread pipeThread;
        private bool isRunning = false;

        void Start()
        {
            StartLogBridge();
            Application.logMessageReceived += HandleLog;
            Debug.Log("LogBridge started - WPF app can now connect");
        }

        private void StartLogBridge()
        {
            isRunning = true;
            pipeThread = new Thread(() =>
            {
                try
                {
                    // The thread runs this once, so only one viewer connection is ever served.
                    pipeServer = new NamedPipeServerStream("RailroaderLogPipe", PipeDirection.Out);
                    Debug.Log("Waiting for log viewer connection...");
                    pipeServer.WaitForConnection();
                    Debug.Log("Log viewer connected!");

                    pipeWriter = new StreamWriter(pipeServer) { AutoFlush = true };
                }
                catch (Exception e)
                {
                    Debug.LogError("Pipe server error: " + e.Message);
                }
            });
            // A background thread, so one still waiting for a viewer does not keep the game's
            // process alive after it quits.
            pipeThread.IsBackground = true;
            pipeThread.Start();
        }

        void HandleLog(string logString, string stackTrace, LogType type)
        {
            if (pipeWriter != null && isRunning)
            {
                try
                {
                    // The line format is time|type|message, for example 12:03:45.120|Warning|text.
                    // The stack trace is not sent, and a failed write is swallowed so logging
                    // never throws into the game.
                    string message = $"{DateTime.Now:HH:mm:ss.fff}|{type}|{logString}";
                    pipeWriter.WriteLine(message);
                }
                catch { }
            }
        }

        void OnDestroy()
        {
            isRunning = false;
            Application.logMessageReceived -= HandleLog;
            pipeWriter?.Close();
            pipeServer?.Close();
            if (pipeThread != null && pipeThread.IsAlive)
            {
                // Waits at most one second, so destroying the object does not hang on a thread
                // still waiting for a viewer.
                pipeThread.Join(1000);
            }
        }
    }
}
