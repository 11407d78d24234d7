/*
 * Sends a request object as JSON by PUT to one of three agent service endpoints and returns the
 * JSON reply deserialized as the caller's type. The endpoint path is the name of the chosen
 * Location member appended to the base URL. When the HTTP layer throws with a response body, Call
 * parses that body into ExceptionInfo through GetExceptionInfoFromContent. Unauthorized and
 * invalid-agent-version codes become their own console exceptions, and other codes become a
 * generic ConsoleException carrying the code and message.
 */
using System;
using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Shared.Messaging;
using Garbedor.ServiceGuard.ConsoleCommands;

namespace Garbedor.Infra.Agent.Collector
{
    public class HttpWrapper
    {
        public enum Location { Message, Register, Validate }

        public static T Call<T>(string agentServiceUrl, Location location, string userName, string userPassword, object request, int timeout)
        {
            try
            {
                var response = HttpEngine.SendRequest(
                    new HttpRequest
                    {
                        Uri = new Uri(agentServiceUrl + "/" + location),
                        PostData = JsonEngine.ToJson(request),
                        UserName = userName,
                        Password = userPassword
                    },
                    "PUT",
                    timeout);

                return JsonEngine.FromJson<T>(response.Content);
            }
            catch (HttpException httpEx)
            {
                string content = httpEx.Content;

                // An error without a body has no ExceptionInfo to parse, so it falls through to
                // the rethrow below.
                if (!String.IsNullOrEmpty(content)) 
                {
                    var exceptionInfo = GetExceptionInfoFromContent(content);

                    if (exceptionInfo.Code == ExceptionInfo.ExceptionCode.Unauthorized)
                    {
                        throw new UserUnknownConsoleException("The specified account is invalid or unauthorized.");
                    }
                    else if (exceptionInfo.Code == ExceptionInfo.ExceptionCode.InvalidAgentVersion)
                    {
                        throw new InvalidAgentVersionConsoleException("This agent's version is invalid.");
                    }
                    else
                    {
                        throw new ConsoleException(exceptionInfo.Code + ": " + exceptionInfo.Message);
                    }
                }
                // A bare throw rethrows the original HttpException with its stack trace intact.
                throw;
            }
        }

        private static ExceptionInfo GetExceptionInfoFromContent(string content)
        {
            try
            {
                return JsonEngine.FromJson<ExceptionInfo>(content);
            }
            catch (Exception)
            {
                // An unparseable body still yields an ExceptionInfo, with the Unknown code, a new
                // id and the raw body in the message, so Call reports it as a ConsoleException.
                return new ExceptionInfo { Code = ExceptionInfo.ExceptionCode.Unknown, ExceptionId = Guid.NewGuid(), Message = "Received HttpException with content:\r\n" + content };
            }
        }
    }
}
