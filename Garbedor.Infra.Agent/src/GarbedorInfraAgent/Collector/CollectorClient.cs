/*
 * Sends a JSON PUT to one of three collector endpoints and turns the JSON reply into a typed
 * result. Call builds the URL from the configured base plus a Location name, adds Basic
 * credentials when both parts are given, and sends with the configured timeout. It then hands the
 * response to CheckResponse before reading the body. CheckResponse turns 401, and two recognised
 * error codes inside a 400 body, into console exceptions that callers can catch by type. Every
 * other failure status rethrows the original HttpRequestException, including a 400 whose body
 * cannot be parsed, because GetExceptionInfoFromContent turns such a body into a general code.
 */
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Agent.Collector;

public class CollectorClient
{
    /// <summary>
    /// The member name becomes the last path segment, so Location.Register targets
    /// "{CollectorUrl}/Register".
    /// </summary>
    public enum Location { Message, Register, Validate }
    /// <summary>
    /// Key passed to IHttpClientFactory.CreateClient, so each call gets whatever client
    /// configuration is registered under this name.
    /// </summary>
    public static string HttpClientName = "CollectorClient";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly CollectorSettings _settings;

    public CollectorClient(IHttpClientFactory httpClientFactory, IOptions<CollectorSettings> settings)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
    }

    /// <summary>
    /// Returns the response body deserialized as T; a failure status throws from CheckResponse
    /// before the body is read, and a timeout surfaces from SendAsync.
    /// </summary>
    public async Task<T> Call<T>(Location location, string username, string password, object requestObject)
    {
        // CollectorUrl is joined with a single slash, so it should be configured without a
        // trailing one.
        var fullUrl = new Uri($"{_settings.CollectorUrl}/{location}");

        var client = _httpClientFactory.CreateClient(HttpClientName);
        client.BaseAddress = fullUrl;
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Timeout is in seconds; the default of 30 comes from CollectorSettings.
        client.Timeout = TimeSpan.FromSeconds(_settings.Timeout);

        using var requestMessage = new HttpRequestMessage(HttpMethod.Put, fullUrl)
        {
            Content = new StringContent(JsonEngine.ToJson(requestObject), Encoding.UTF8, "application/json")
        };
        SetBasicAuthentication(requestMessage, username, password);

        // The token's deadline is 10 seconds past the client timeout, so with the default 30 the
        // HttpClient timeout fires at 30 s and this token at 40 s only acts as a backstop.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_settings.Timeout + 10));

        using HttpResponseMessage responseMessage = await client.SendAsync(requestMessage, cts.Token).ConfigureAwait(false);
        // Runs before the body is read, so an error body is only interpreted in the BadRequest
        // branch.
        CheckResponse(responseMessage);

        var content = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonEngine.FromJson<T>(content);
    }

    /// <summary>
    /// The header is added only when both values are non-empty; for username "a" and password "b"
    /// it carries the Base64 of the UTF-8 bytes of "a:b".
    /// </summary>
    private void SetBasicAuthentication(HttpRequestMessage message, string username, string password)
    {
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            string concat = username + ":" + password;
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(concat));

            message.Headers.Authorization = new AuthenticationHeaderValue("Basic", base64);
        }
    }

    /// <summary>
    /// A bare throw inside the catch rethrows the HttpRequestException raised by
    /// EnsureSuccessStatusCode with its original stack.
    /// </summary>
    private static void CheckResponse(HttpResponseMessage message)
    {
        try
        {
            message.EnsureSuccessStatusCode();               // message Status Code is valid
        }
        catch (HttpRequestException)                         // message Status Code is not valid
        {
            switch (message.StatusCode)
            {
                case HttpStatusCode.Unauthorized:            // Unauthorized
                    throw new UserUnknownConsoleException("The specified account is invalid or unauthorized.");

                case HttpStatusCode.BadRequest:              // Specific known bad service responses
                    // The method is synchronous, so the body is read by blocking on the task.
                    var task = message.Content.ReadAsStringAsync();
                    task.Wait();
                    string messageAsString = task.Result;
                    var exceptionInfo = GetExceptionInfoFromContent(messageAsString);
                    if (exceptionInfo.Code == ExceptionInfo.ExceptionCode.user_unknown)
                    {
                        throw new UserUnknownConsoleException("The specified account is invalid or unauthorized.");
                    }
                    else if (exceptionInfo.Code == ExceptionInfo.ExceptionCode.invalid_agent_version)
                    {
                        throw new InvalidAgentVersionConsoleException("This agent's version is invalid.");
                    }
                    else
                    {
                        throw; // Everything else is a programming error, while these are catchable
                    }

                default:                                     // All other server communication issues
                    throw;
            }

        }
    }

    /// <summary>
    /// Any deserialization failure yields code general, a fresh ExceptionId and the raw body in
    /// Message, which makes CheckResponse rethrow the original exception.
    /// </summary>
    private static ExceptionInfo GetExceptionInfoFromContent(string content)
    {
        try
        {
            return JsonEngine.FromJson<ExceptionInfo>(content);
        }
        catch (Exception)
        {
            return new ExceptionInfo { Code = ExceptionInfo.ExceptionCode.general, ExceptionId = Guid.NewGuid(), Message = "Received HttpException with content:\r\n" + content };
        }
    }
}
