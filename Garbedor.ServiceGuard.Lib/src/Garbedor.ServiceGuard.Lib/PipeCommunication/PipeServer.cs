/*
 * Server end of the named pipe. Start creates a new server stream and waits asynchronously for a
 * client. On connection it raises the connect event and starts a chain of BeginRead and
 * EndReadCallBack calls that feeds DecodeMessage. When the client goes away, shown by a zero-byte
 * read or a read error, the stream is stopped and a new one is created to wait for the next
 * client, unless Stop has set _isStopping. _lockObject keeps these restarts and the connection
 * callback from running at the same time.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Pipes;
using System.Text;

namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public class PipeServer : PipeBase
	{
		private NamedPipeServerStream _pipeServer;
		/// <summary>
		/// Set by Stop and cleared by Start; the callbacks check it to skip ending the wait or
		/// restarting.
		/// </summary>
		private bool _isStopping;

		public PipeServer(IOptions<PipeSettings> settings, ILogger<PipeServer> logger)
			: base(settings, logger)
		{
		}

		/// <summary>
		///     Create the pipe server. Always creates in and out pipe.
		///     In and Out refer to the PipeClient (Not the server that created this object)
		/// </summary>
		/// <returns>Named pipe client instance</returns>
		private NamedPipeServerStream CreatePipeServer()
		{
			// Allows up to two server instances with this name, in byte mode with asynchronous
			// I/O.
			return new NamedPipeServerStream(_settings.Name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		}

		/// <summary>
		///     Try and open the pipe of the service and connect to it
		/// </summary>
		public override void Start()
		{
			try
			{
				_isStopping = false;
				// Clears a partly decoded character left by the previous client.
				_decoder.Reset();

				_logger.LogDebug("Create new pipe server");
				
				_pipeServer = CreatePipeServer();

				_logger.LogDebug("Waiting for client connection");
				// No state object is passed; the callback uses the _pipeServer field, which Start
				// replaces each time.
				_pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unable to try and connect to pipe client");
				throw;
			}
		}

		public override void Stop()
		{
			_isStopping = true;
			try
			{
				// The disconnect event is raised only when a client was connected.
				if (_pipeServer.IsConnected)
				{
					_pipeServer.Flush();
					_pipeServer.Disconnect();
					OnDisconnected();
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unable to stop pipe server");
				throw;
			}
			finally
			{
				// Runs even when Stop throws, so the stream is released before a restart creates a
				// new one.
				_pipeServer.Dispose();
				_pipeServer.Close();
			}
		}

		public override bool SendMessage(string message)
		{
			// Returns false before the first Start or when no client is connected; true only means
			// the write was started.
			if (_pipeServer != null)
            {
				if(IsConnected && _pipeServer.CanWrite)
                {
					var encodedMessage = EncodeMessage(message);

					_logger.LogDebug("Sending message");
					_pipeServer.BeginWrite(encodedMessage, 0, encodedMessage.Length, EndWriteCallBack, _pipeServer);
					return true;
				}
			}
			return false;
		}
		
		public override bool IsConnected => _pipeServer?.IsConnected == true;

		#region Listening

		private void BeginRead(PipeMessageInfo info)
		{
			try
			{
                _logger.LogDebug("Start reading messages");
				_pipeServer.BeginRead(info.Buffer, 0, _bufferSize, EndReadCallBack, info);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unable to read message");
				throw;
			}
		}

		private void WaitForConnectionCallBack(IAsyncResult result)
		{
			try
			{
				lock(_lockObject)
                {
				    // After Stop, ending the wait and starting the reads are skipped.
				    if (!_isStopping)
				    {
					    _pipeServer.EndWaitForConnection(result);
                        OnConnected();

					    BeginRead(new PipeMessageInfo(_bufferSize, _pipeServer));
				    }
                }
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Something went wrong with the end wait for connection callback");
			}
		}
        private readonly object _lockObject = new object();
		private void EndReadCallBack(IAsyncResult result)
		{
			try
			{
				var messageInfo = (PipeMessageInfo)result.AsyncState;
				var bytesRead = messageInfo?.Pipe.EndRead(result);

				if (bytesRead > 0)
				{
					DecodeMessage(messageInfo!.Buffer, (int)bytesRead);
					BeginRead(new PipeMessageInfo(_bufferSize, messageInfo.Pipe));
                }
				else
				{
					// A zero-byte read means the client closed its end, so the server is recreated
					// to accept the next client.
					lock (_lockObject)
					{
					if (!_isStopping)
						{
							// Stop sets _isStopping and Start clears it again, so later callbacks
							// keep working.
							Stop();
							Start();
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Something went wrong with the pipe read callback");

						// If Stop throws in the block above, _isStopping is already set, so this
						// handler does not restart.
						lock (_lockObject)
                    {
					if (!_isStopping)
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
				var pipeServer = (NamedPipeServerStream)result.AsyncState;
				_logger.LogDebug("Message sent");
                pipeServer?.EndWrite(result);
                OnMessageSent();
            }
            catch(IOException ex)
            {
                // Matches on the exception text so that a broken pipe during a write is logged
                // only at debug level.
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
