using System;
using System.Net.Sockets;
using System.Threading;

namespace TorleTor
{
    /// <summary>
    /// Runs an action on a thread-pool timer while the given TcpClient reports connected. Runs can
    /// overlap when the action takes longer than the interval.
    /// </summary>
    public class HeartBeat : IDisposable
    {
        private Timer _timer;
        private readonly TcpClient _tcpClient;
        /// <summary>
        /// Multiplied by 1000 for the timer period, e.g. 30 gives 30000 ms. 0 gives one immediate
        /// run only.
        /// </summary>
        private readonly int _intervalSeconds;
        private readonly Action _action;
        private bool _isRunning = false;

        // Constructor
        public HeartBeat(TcpClient tcpClient, int intervalSeconds, Action action)
        {
            _tcpClient = tcpClient ?? throw new ArgumentNullException(nameof(tcpClient));
            _intervalSeconds = intervalSeconds;
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        // Start the loop
        public void Start()
        {
            // A repeated Start is ignored, so at most one timer exists.
            if (_isRunning) return;

            // Create a timer that calls Execute at the specified interval
            _timer = new Timer(Execute, null, 0, _intervalSeconds * 1000);
            _isRunning = true;
        }

        // Stop the loop
        public void Stop()
        {
            if (!_isRunning) return;

            // A callback already running may still finish after this returns.
            _timer.Dispose();
            _isRunning = false;
        }

        // The method to be executed by the timer
        private void Execute(object state)
        {
            // Exceptions are swallowed because one left unhandled on the timer's thread-pool
            // thread would end the process. The next tick simply tries again.
            try
            {
                // Check if the TcpClient is connected
                if (_tcpClient != null && _tcpClient.Connected)
                {
                    // Execute the custom action
                    _action();
                }
            }
            catch (Exception)
            {
            }
        }

        // Dispose method to stop the timer and release resources
        public void Dispose()
        {
            // Only the timer is released; the TcpClient is not closed here and stays owned by the
            // caller.
            Stop();
        }
    }
}
