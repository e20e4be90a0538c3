using System;

namespace BrariVan.Tool.GridViewLoaderTool
{
	/// <summary>
	/// This class outputs timing message to stdout, starting with the message
	/// and ending with the difference between start and end of the lifespan of this 
	/// </summary>
	internal class TimerMessage : IDisposable
	{
		long _ticks;
        string _msg;
        bool _messageAfter;

		/// <summary>
		/// Constructs and outputs message immediately
		/// </summary>
		/// <param name="msg">message to output</param>
		public TimerMessage(string msg)
		{
            _messageAfter = false;
            // Written without a newline; Dispose finishes the line. Timing output always goes to
            // the console, never the log file.
            Console.Write(msg + "...");
            _ticks = DateTime.Now.Ticks;
		}
		/// <summary>
		/// Constructes a timer after which the message is output
		/// </summary>
		/// <param name="msg"></param>
        /// <param name="messageAfter"></param>
        public TimerMessage(string msg, bool messageAfter)
		{
            _ticks = DateTime.Now.Ticks;
            _msg = msg;
            _messageAfter = messageAfter;
            if (!messageAfter)
            {
                Console.Write(msg + "...");
            }
		}

		#region IDisposable Members

		/// <summary>
		/// Calculates the ticks in delta and outputs the message.
		/// </summary>
		public void Dispose()
		{
			// Ticks are 100 ns, so 25,000,000 ticks print 2500 ms. DateTime.Now is wall-clock
			// time, so clock changes skew the figure.
			long delta = DateTime.Now.Ticks - _ticks;
            if (_messageAfter)
            {
                Console.WriteLine(_msg + ": spent {0} ms", delta / TimeSpan.TicksPerMillisecond);
            }
            else
            {
                Console.WriteLine(" spent {0} ms", delta / TimeSpan.TicksPerMillisecond);
            }
		}

		#endregion
	}
}
