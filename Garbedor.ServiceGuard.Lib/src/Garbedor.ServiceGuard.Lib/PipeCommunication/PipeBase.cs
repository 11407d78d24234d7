/*
 * Holds the code that PipeServer and PipeClient share. The subclasses own the stream and the async
 * read loop, and pass each chunk of read bytes to DecodeMessage. The bytes go through one stateful
 * UTF-8 decoder into a text buffer, which is split into messages framed by a five-digit length
 * prefix. Each complete message is parsed and raised as MessageReceivedEvent, and EncodeMessage
 * frames outgoing text the same way. The decoder and the buffer belong to the instance, so reads
 * must be handled one after another, as the chained BeginRead calls in the subclasses do.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Garbedor.ServiceGuard.Lib.PipeMessage;

namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public abstract class PipeBase : IPipeControl
	{
		protected readonly ILogger _logger;
		protected readonly PipeSettings _settings;
		private readonly PipeMessageHandler _messageHandler;
		/// <summary>
		/// Size of each read buffer; one read may hold part of a message or several messages.
		/// </summary>
		protected const int _bufferSize = 2048;

		private readonly StringBuilder _messageBuffer;
		/// <summary>
		/// Kept across reads so that a multi-byte character split between two reads is joined; the
		/// subclasses reset it in Start.
		/// </summary>
		protected readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

		public Guid Id { get; private set; }

		public event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;
		public event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;

		public event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;

		public event EventHandler<MessageSentEventArgs>? MessageSentEvent;
		public string PipeName => _settings.Name;

		public abstract bool IsConnected { get; }

        protected PipeBase(IOptions<PipeSettings> settings, ILogger logger)
		{
			_logger = logger;
			_settings = settings.Value;
			_messageHandler = new PipeMessageHandler();

			Id = Guid.NewGuid();

			_messageBuffer = new StringBuilder();
		}

		public abstract void Start();
		public abstract void Stop();
		public abstract bool SendMessage(string message);

		/// <summary>
		///     Prepend message with message length
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		protected byte[] EncodeMessage(string message)
		{
            if (message.Length > 99999)
                throw new ArgumentException("Message is too long for the 5 digit length prefix.", nameof(message));
            // The prefix counts UTF-16 chars, not bytes, which is the same unit DecodeMessage
            // counts; for example "hi" becomes "00002hi".
            string encodedMessage = $"{message.Length:D5}{message}";
            return Encoding.UTF8.GetBytes(encodedMessage);
		}

		/// <summary>
		///     Decodes the bytes of one read; a character split across two reads is completed by the next read.
		/// </summary>
		protected void DecodeMessage(byte[] buffer, int bytesRead)
		{
			var chars = new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];
			// charCount can be smaller than bytesRead, or 0 when the read ends in the middle of a
			// character; the leftover bytes wait in the decoder.
			var charCount = _decoder.GetChars(buffer, 0, bytesRead, chars, 0);
			if (charCount > 0)
			{
				DecodeMessage(new string(chars, 0, charCount));
			}
		}

		/// <summary>
		///     Checks if message has length prepend and if message is fully received.
		///     If message is not fully received, keep the information in a buffer and await for the rest of information .
		/// </summary>
		/// <param name="rawMessage"></param>
		protected void DecodeMessage(string rawMessage)
		{
			_messageBuffer.Append(rawMessage);
			var completeMessagePresent = true;
			// Loops so that one read can deliver several messages; for example, the buffer
			// "00002hi00003a" yields "hi", then stops until the last two chars of the second
			// message arrive.
			while (completeMessagePresent)
			{
				if (_messageBuffer.Length >= 5)
				{
					if (int.TryParse(_messageBuffer.ToString(0, 5), out int parsedMessageLength))
					{
						if (_messageBuffer.Length >= parsedMessageLength + 5)
						{
							var message = _messageBuffer.ToString(5, parsedMessageLength);
							OnMessageReceived(message);
							_messageBuffer.Remove(0, parsedMessageLength + 5);
						}
						else
						{
							completeMessagePresent = false;
						}
					}
					else
					{
						// A prefix that is not a number means the framing is lost, so everything
						// buffered is dropped, including any later messages.
						_logger.LogWarning("Could not parse message length. Clearing buffer");
						_messageBuffer.Clear();
						completeMessagePresent = false;
					}
				}
				else
				{
					completeMessagePresent = false;
				}
			}
		}

		protected void OnConnected()
		{
			ClientConnectedEvent?.Invoke(this, new ClientConnectedEventArgs { ClientId = Id });
		}

		protected void OnMessageReceived(string message)
		{
			// Handlers run on the read callback's thread, and the next read starts only after they
			// return.
			MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs
			{
				MessageString = message,
				Message = _messageHandler.ProcessMessage(message, _logger)
			});
		}
		protected void OnMessageSent()
		{
			MessageSentEvent?.Invoke(this, new MessageSentEventArgs { ClientId = Id });
		}

		protected void OnDisconnected()
		{
			ClientDisconnectedEvent?.Invoke(this, new ClientDisconnectedEventArgs { ClientId = Id });
		}
	}
}
