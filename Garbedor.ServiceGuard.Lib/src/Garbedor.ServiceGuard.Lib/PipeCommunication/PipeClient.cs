/*
 * Client end of the named pipe on the local machine. Start creates a stream and connects
 * asynchronously, and WaitForConnectionCallBack retries until it is connected or cancelled. Once
 * connected, a chain of BeginRead and EndReadCallBack calls passes the bytes to DecodeMessage. A
 * zero-byte read or a read error triggers Stop and then Start to reconnect, unless a stop was
 * requested. Callers and callback threads share _lockObject, _isRunning and the cancellation
 * token, and Stop cancels the token so that pending callbacks wind down.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Pipes;
using System.Text;

namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public class PipeClient : PipeBase
	{
		private NamedPipeClientStream? _pipeClient;
		/// <summary>
		/// Replaced on every Start; Stop cancels it to tell the retry and read-restart paths to
		/// end.
		/// </summary>
		private CancellationTokenSource _stopTokenSource;
		private CancellationToken _stopToken;
		/// <summary>
		/// Keeps a second Start from opening another stream; Stop clears it.
		/// </summary>
		private bool _isRunning;

		public PipeClient(IOptions<PipeSettings> settings, ILogger<PipeClient> logger) : base(settings, logger)
		{
			_stopTokenSource = new CancellationTokenSource();
			_stopToken = _stopTokenSource.Token;
		}

		/// <summary>
		///     Create the pipe client. Always creates in and out pipe.
		///     In and Out refer to the PipeClient (Not the server)
		/// </summary>
		/// <returns>Named pipe client instance</returns>
		private NamedPipeClientStream CreatePipeClient()
		{
			return new NamedPipeClientStream(".", _settings.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
		}

        /// <summary>
        /// Guards Start and the callbacks; C# locks are reentrant, so calling Stop and then Start
        /// inside a callback's lock does not deadlock.
        /// </summary>
        private readonly object _lockObject = new object();

		public override void Start()
		{
			try
			{
				if (!_isRunning)
				{
					lock (_lockObject)
					{
						// The old source is disposed and replaced so that a stopped client can
						// start again with a token that is not cancelled.
						_stopTokenSource.Dispose();
						_stopTokenSource = new CancellationTokenSource();
						_stopToken = _stopTokenSource.Token;
						// Drops any half-decoded character left from an earlier connection.
						_decoder.Reset();

						_logger.LogDebug("Create new pipe client");
						_pipeClient = CreatePipeClient();

						_logger.LogDebug("Connect to server");

						// ConnectAsync will throw an exception when stopping (at the end of the recursion), so we need to catch the cancellation
						// this also means that the ContinueWith action will not be called, we need to check for cancellations there instead 
						
						_pipeClient.ConnectAsync(_stopToken).ContinueWith(WaitForConnectionCallBack, _stopToken);
						_isRunning = true;
					}
				}
			}
			catch (Exception exception)
			{
				_logger.LogDebug(exception, "Unable to start pipe client connection");
				throw;
			}
		}

		public override void Stop()
		{
			try
			{
				_logger.LogDebug("Stopping client");
				// Cancelling first makes WaitForConnectionCallBack and EndReadCallBack see a
				// requested stop, so they do not restart.
				_stopTokenSource.Cancel();
				if (_pipeClient.IsConnected)
				{
					_pipeClient.Flush();
				}
				_isRunning = false;
			}
			catch (Exception exception)
			{
				_logger.LogDebug(exception, "Unable to stop pipe client");
			}
			finally
			{
				// Runs even when flushing fails, and raises the disconnect event whether or not a
				// connection had been made.
				_pipeClient.Dispose();
				_pipeClient.Close();
                OnDisconnected();
			}
		}

		public override bool SendMessage(string message)
		{
			// Returns false when not connected; true only means the write was started, and
			// EndWriteCallBack reports completion.
			if (IsConnected && _pipeClient.CanWrite)
			{
				var encodedMessage = EncodeMessage(message);

                _logger.LogDebug("Sending messages");
				_pipeClient.BeginWrite(encodedMessage, 0, encodedMessage.Length, EndWriteCallBack, _pipeClient);
				return true;
            }
			return false;
		}

		public override bool IsConnected => _pipeClient?.IsConnected == true;
        #region Listening

        private void BeginRead(PipeMessageInfo info)
		{
			try
			{
				_logger.LogDebug("Start reading messages");
                // When called from EndReadCallBack, a throw here is caught there and leads to a
                // restart.
                _pipeClient.BeginRead(info.Buffer, 0, _bufferSize, EndReadCallBack, info);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unable to read message");
                throw;
			}
		}

		private void WaitForConnectionCallBack(Task task)
		{
            // A failed connect is logged and not retried; _isRunning stays true, so a later Start
            // does nothing until Stop is called.
            if(task.IsFaulted)
            {
                _logger.LogError(task.Exception, "Error on connect async");
                return;
            }

            if(task.IsCanceled)
            {
                _logger.LogDebug("Pipe connection task is cancelled");
                return;
            }

            lock(_lockObject)
            {
                if (!_stopToken.IsCancellationRequested)
                {
                    if (_pipeClient.IsConnected && task.IsCompleted)
                    {
                        // Framing comes from the length prefix, so byte mode is enough; it matches
                        // the server's byte mode.
                        _pipeClient.ReadMode = PipeTransmissionMode.Byte;
                        _logger.LogDebug("Connection established, Starting read");
                        OnConnected();

                        BeginRead(new PipeMessageInfo(_bufferSize, _pipeClient));
                    }
                    else
                    {
                        // The connect finished without a connection, so another attempt is chained
                        // on the same token.
                        _logger.LogDebug("No connection. Retrying");
                        // Start it again...
                        _pipeClient.ConnectAsync(_stopToken).ContinueWith(WaitForConnectionCallBack, _stopToken);
                    }
                }
                else
                {
                    Stop();
                }
            }
		}

		private void EndReadCallBack(IAsyncResult result)
		{
			try
			{
				_logger.LogDebug("Receiving done.");
				var messageInfo = (PipeMessageInfo)result.AsyncState;
				var bytesRead = messageInfo?.Pipe.EndRead(result);

				// Read the message...
				if (bytesRead > 0)
				{
					DecodeMessage(messageInfo!.Buffer, (int)bytesRead);

					// restart process...
					_logger.LogDebug("Message processed, start new read");
					BeginRead(new PipeMessageInfo(_bufferSize, messageInfo.Pipe));
				}
				else
				{
					// Zero bytes means the server closed its end of the pipe.
					_logger.LogDebug("No bytes received, restarting client");
                    lock (_lockObject)
				    {
					    if (!_stopToken.IsCancellationRequested)
					    {
						    // Stop clears _isRunning, so the Start that follows is not skipped.
						    Stop();
						    Start();
					    }
			        }
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Something went wrong with handling the read callback");
                lock (_lockObject)
				{
					if (!_stopToken.IsCancellationRequested)
					{
						Stop();
						Start();
					}
                }
			}
		}

		private void EndWriteCallBack(IAsyncResult result)
		{
			try
			{
				var messageInfo = (NamedPipeClientStream)result.AsyncState;
				messageInfo?.EndWrite(result);
                OnMessageSent();
			}
            catch(IOException ex)
            {
                // Matches on the exception text so that a server shutdown during a write is
                // treated as expected and logged only at debug level.
                if(ex.Message.Contains("Pipe is broken"))
                {
                    _logger.LogDebug(ex, "Pipe broke while sending message. Expected when pipe server shutsdown.");
                }
                else
                {
                    _logger.LogError(ex, "Something went wrong with the pipe write callback");
                }
            }
			catch (Exception ex)
			{
				_logger.LogError(ex, "Something went wrong with the pipe write callback");
			}
		}

		#endregion Listening
	}
}
