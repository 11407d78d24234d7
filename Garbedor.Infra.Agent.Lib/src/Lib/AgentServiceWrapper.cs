/*
 * Serializes a request object to JSON, sends it by HTTP PUT to the agent service endpoint picked
 * by the location value, and deserializes the JSON reply into the caller's type. When the call
 * throws an HttpException with content, that content is read as exception info and mapped to a
 * console exception. Failures with empty content are rethrown unchanged.
 */
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Infra.Shared;
using System;

namespace Garbedor.Infra.Agent.Lib
{
	public class AgentServiceWrapper
	{
		public enum location
		{
			message,
			register,
			validate
		}

		public static T Call<T>(string agentServiceUrl, location location, string userName, string userPassword, object request, int timeout)
		{
			try
			{
				string requestJSON = JsonEngine.ToJson(request);
				// The enum name becomes the last path segment: base "X" with location.register
				// gives "X/register".
				var httpRequest = new HttpRequest() { Uri = new Uri(string.Format("{0}/{1}", agentServiceUrl, location)), PostData = requestJSON, UserName = userName, Password = userPassword };
				var response = HttpEngine.SendRequest(httpRequest, "PUT", timeout);
				return JsonEngine.FromJson<T>(response.Content);
			}
			catch (HttpException ex)
			{
				string content = ex.Content;
				if (!string.IsNullOrEmpty(content))
				{
					var exInfo = GetExceptionInfoFromContent(content);
					if (exInfo.Code == ExceptionInfo.ExceptionCode.UserUnknown)
					{
						throw new UserUnknownConsoleException("The specified account is invalid or unauthorized.");
					}
					else if (exInfo.Code == ExceptionInfo.ExceptionCode.InvalidAgentVersion)
					{
						throw new InvalidAgentVersionConsoleException("This agent's version is invalid.");
					}
					else
					{
						throw new ConsoleException(string.Format("{0}: {1}", exInfo.Code, exInfo.Message));
					}
				}

				// A bare throw keeps the original HttpException and its stack trace.
				throw;
			}
		}

		static ExceptionInfo GetExceptionInfoFromContent(string content)
		{
			try
			{
				return JsonEngine.FromJson<ExceptionInfo>(content);
			}
			catch (Exception)
			{
				// Content that isn't valid exception JSON still surfaces, wrapped as a Generic
				// code with the raw text.
				return new ExceptionInfo()
				{
					Code = ExceptionInfo.ExceptionCode.Generic,
					ExceptionId = Guid.NewGuid(),
					Message = string.Format("Received HttpException with content:\r\n{0}", content)
				};
			}
		}
	}
}
