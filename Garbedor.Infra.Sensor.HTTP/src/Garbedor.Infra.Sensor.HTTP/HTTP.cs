/*
 * Runs one configured HTTP check per MakeSample call and turns it into timing samples, a status
 * string and a result code. The request object is built from the definition on the first call and
 * reused after that. When the transfer itself succeeds, the first configured pattern is tested
 * against the response headers or body, and a failed test marks the request unsuccessful.
 * Classification then reads that flag, writes the outcome into the shared state, and builds a
 * snapshot from it, so these steps must run in this order. The period methods average the stored
 * samples into per-device and storage results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;


namespace Garbedor.Infra.Sensor.HTTP
{
	[AgentSensorType("HTTP", "A195D35A-FCEA-41FD-AE67-A79B5944401F", 0)]
	[Dependencies("System.ComponentModel.Annotations:4.2.1.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
	[OperatingSystem("Windows,Linux")]
	public class HTTPSensor : SensorBase<HTTPSensorDefinition, SensorResult, StoragePeriodResult, SensorState, Sample>
	{

		/// <summary>
		/// Built only while null, so it is built once on the first MakeSample call and then reused;
		/// definition values copied into it are not read again afterwards.
		/// </summary>
		private HttpRequest _httpRequest;

		/// <summary>
		/// The sensor declares zero credential sets, and the overridden property below reports the
		/// same value.
		/// </summary>
		internal static int NumberOfCredentialSets { get { return 0; } }
		protected override int ExpectedNumberOfCredentialSets { get { return NumberOfCredentialSets; } }


		/// <summary>
		/// Runs one check: execute the request, post-process it when the transfer worked, store a
		/// Sample, classify it into status and result code, update the state, and return a
		/// snapshot. The localTimeOffset feeds both timestamps, which come from two separate UtcNow
		/// calls.
		/// </summary>
		public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
		{
			if (_httpRequest == null)
			{
				InitializeRequest();
			}

            var requestResult = _httpRequest.ExecuteRequest();

            // Do matching only if the request was otherwise succesful
            HttpRequestResultCode postprocessedResultCode;
            // Patterns are only evaluated when the transfer returned OK; any transport failure
            // code passes through unchanged, so it is never replaced by a pattern result.
            if (requestResult.ResultCode == HttpRequestResultCode.OK)
            {
                postprocessedResultCode = DoPostProcessing(requestResult);
            }
            else
            {
                postprocessedResultCode = requestResult.ResultCode;
            }

            var sample = new Sample
            {
                TotalTime = requestResult.TotalTime,
                DownloadTime = requestResult.DownloadTime,
                ConnectionTime = requestResult.ConnectionTime,
                ResolveTime = requestResult.ResolveTime,
                TotalBytes = requestResult.TotalBytes,
                TimestampUtc = NullableDateTime.UtcNow(localTimeOffset)
            };
            AddSample(sample);

            ResultCode resultCode;
            // Must come after DoPostProcessing, because a failed pattern match sets
            // requestResult.Success to false, and this routes classification to the failure
            // branch.
            CalculateResultCodeAndStatus(requestResult, postprocessedResultCode, out resultCode, out status);

            _state.LastHttpStatusCode = requestResult.HttpStatusCode;
            _state.LastResultMessage = requestResult.ResultMessage;
            _state.LastResponseHeaders = requestResult.ResponseHeaders;
            // With IncludeHttpContent the body is cut to MaxContentLength, e.g. 5000 characters
            // with a maximum of 1000 keeps the first 1000, while a null body stays null through
            // the ?. operator; without the flag an empty string is stored.
            _state.LastResponseBody = _definition.IncludeHttpContent ? requestResult.ResponseBody?.Substring(0, Math.Min(requestResult.ResponseBody.Length, _definition.MaxContentLength)) : string.Empty;
            _state.LastResponseContentLength = requestResult.ResponseContentLength;
            _state.LastTimestampUtc = NullableDateTime.UtcNow(localTimeOffset);
            // The enum is stored as a short; CalculateDevicePeriodResult compares it against
            // (short)ResultCode.OK to decide whether headers and body are reported.
            _state.LastHttpSensorResult = (short)resultCode;

            // Reads the state fields set just above together with this call's sample, so it has to
            // stay after those assignments.
            snapshot = CalculateSnapshot(_state, sample);
		}


        /// <summary>
        /// Copies the definition into a new HttpRequest. The method enum is converted through its
        /// name, headers start as an empty dictionary, and a Timeout of zero or less falls back to
        /// 20000, e.g. 0 gives 20000 while 5000 is kept.
        /// </summary>
        private void InitializeRequest()
		{
            var httpRequest = new HttpRequest(_definition.URL);

            httpRequest.HttpMethod = HttpRequest.GetHttpMethod(_definition.Method.ToString());
            httpRequest.UserAgent = _definition.UserAgent;
            httpRequest.HttpRequestHeaders = new Dictionary<string, string>();
            httpRequest.PostData = _definition.PostData;
            httpRequest.ContentType = _definition.ContentType;
            httpRequest.AllowAutoRedirect = _definition.AllowAutomaticRedirect;
            httpRequest.Timeout = _definition.Timeout > 0 ? _definition.Timeout : 20000;

            _httpRequest = httpRequest;
		}


        /// <summary>
        /// Without PatternMatches the OK code is returned untouched. Otherwise the pattern result
        /// is returned, and any non-OK result also clears requestResult.Success, so the sensor
        /// reports the pattern failure instead of checking thresholds.
        /// </summary>
        private HttpRequestResultCode DoPostProcessing(HttpRequestResult requestResult)
        {
            var resultCode = requestResult.ResultCode;

            var matches = _definition.PatternMatches;
            if (matches != null)
            {
                resultCode = PerformPatternMatch(requestResult, matches);
                if (resultCode != HttpRequestResultCode.OK)
                {
                    requestResult.Success = false;
                }
            }

            return resultCode;
        }


        /// <summary>
        /// Only the first entry of the list is evaluated and later entries are ignored; an empty
        /// list yields OK.
        /// </summary>
        private static HttpRequestResultCode PerformPatternMatch(HttpRequestResult requestResult, List<PatternMatch> patternMatches)
        {
            var result = HttpRequestResultCode.OK;
            if (patternMatches.Count > 0)
            {
                var firstPatternMatch = patternMatches.First();

                // A null Scope is replaced with an empty string on the definition's own object, so
                // ToLower below cannot fail, and later calls see the empty value.
                if (firstPatternMatch.Scope == null) 
                    firstPatternMatch.Scope = string.Empty;
                
                // Only a scope equal to "header", ignoring case, selects the response headers; any
                // other value, including empty, selects the response body.
                var inputToMatch = firstPatternMatch.Scope.ToLower() == "header" ? requestResult.ResponseHeaders : requestResult.ResponseBody;

                // Two match outcomes each map onto one code: ErrorMatch and RecentDateTimeFound
                // become MatchPatternUnexpectedMatch, while ErrorNoMatch and NoRecentDateTimeFound
                // become MatchPatternNoMatch. A value not listed leaves OK.
                switch (firstPatternMatch.Match(inputToMatch))
                {
                    case PatternMatch.PatternMatchResult.OK:
                        result = HttpRequestResultCode.OK;
                        break;
                    case PatternMatch.PatternMatchResult.RecentDateTimeFound:
                        result = HttpRequestResultCode.MatchPatternUnexpectedMatch;
                        break;
                    case PatternMatch.PatternMatchResult.ErrorNoMatch:
                        result = HttpRequestResultCode.MatchPatternNoMatch;
                        break;
                    case PatternMatch.PatternMatchResult.NoRecentDateTimeFound:
                        result = HttpRequestResultCode.MatchPatternNoMatch;
                        break;
                    case PatternMatch.PatternMatchResult.ErrorMatch:
                        result = HttpRequestResultCode.MatchPatternUnexpectedMatch;
                        break;
                }
            }

            return result;
        }


        /// <summary>
        /// On success the checks run in a fixed order and the first hit wins: HTTP status mismatch,
        /// total time error then warning, bytes too low error then warning, bytes too high error
        /// then warning. Example: total time 3000 with an error level of 2000 and a warning level
        /// of 1000 returns ERROR with TotalTimeTooHighError, and the warning is never reported. A
        /// threshold without a value is skipped.
        /// </summary>
        private void CalculateResultCodeAndStatus(HttpRequestResult result, HttpRequestResultCode postprocessedResultCode, out ResultCode httpSensorResult, out string status)
        {
            if (result.Success)
            {
                if (result.HttpStatusCode != _definition.ExpectedHttpStatusCode)
                {
                    status = "ERROR";
                    httpSensorResult = ResultCode.UnexpectedHttpResultCode;
                    return;
                }

                if (_definition.TotalTimeValueTooHighErrorLevel.HasValue && result.TotalTime > _definition.TotalTimeValueTooHighErrorLevel)
                {
                    status = "ERROR";
                    httpSensorResult = ResultCode.TotalTimeTooHighError;
                    return;
                }

                if (_definition.TotalTimeValueTooHighWarningLevel.HasValue && result.TotalTime > _definition.TotalTimeValueTooHighWarningLevel)
                {
                    status = "WARNING";
                    httpSensorResult = ResultCode.TotalTimeTooHighWarning;
                    return;
                }

                if (_definition.TotalBytesValueTooLowErrorLevel.HasValue && result.TotalBytes < _definition.TotalBytesValueTooLowErrorLevel)
                {
                    status = "ERROR";
                    httpSensorResult = ResultCode.TotalBytesTooLowError;
                    return;
                }

                if (_definition.TotalBytesValueTooLowWarningLevel.HasValue && result.TotalBytes < _definition.TotalBytesValueTooLowWarningLevel)
                {
                    status = "WARNING";
                    httpSensorResult = ResultCode.TotalBytesTooLowWarning;
                    return;
                }

                if (_definition.TotalBytesValueTooHighErrorLevel.HasValue && result.TotalBytes > _definition.TotalBytesValueTooHighErrorLevel)
                {
                    status = "ERROR";
                    httpSensorResult = ResultCode.TotalBytesTooHighError;
                    return;
                }

                if (_definition.TotalBytesValueTooHighWarningLevel.HasValue && result.TotalBytes > _definition.TotalBytesValueTooHighWarningLevel)
                {
                    status = "WARNING";
                    httpSensorResult = ResultCode.TotalBytesTooHighWarning;
                    return;
                }

                status = "OK";
                httpSensorResult = ResultCode.OK;
                return;
            }

            // Does not contain success
            switch (postprocessedResultCode)
            {
                // Without success, each listed request code maps to the sensor code of the same
                // name with status ERROR; Timeout is the one that maps to a differently named
                // code, TimeoutError.
                case HttpRequestResultCode.InvalidURI:
                    status = "ERROR";
                    httpSensorResult = ResultCode.InvalidURI;
                    return;

                case HttpRequestResultCode.HostnameLookupError:
                    status = "ERROR";
                    httpSensorResult = ResultCode.HostnameLookupError;
                    return;

                case HttpRequestResultCode.Timeout:
                    status = "ERROR";
                    httpSensorResult = ResultCode.TimeoutError;
                    return;

                case HttpRequestResultCode.HttpConnectionError:
                    status = "ERROR";
                    httpSensorResult = ResultCode.HttpConnectionError;
                    return;

                case HttpRequestResultCode.HttpProtocolError:
                    status = "ERROR";
                    httpSensorResult = ResultCode.HttpProtocolError;
                    return;

                case HttpRequestResultCode.HttpException:
                    status = "ERROR";
                    httpSensorResult = ResultCode.HttpException;
                    return;

                case HttpRequestResultCode.ReadCanceled:
                    status = "ERROR";
                    httpSensorResult = ResultCode.ReadCanceled;
                    return;

                case HttpRequestResultCode.ReadException:
                    status = "ERROR";
                    httpSensorResult = ResultCode.ReadException;
                    return;

                case HttpRequestResultCode.MatchPatternNoMatch:
                    status = "ERROR";
                    httpSensorResult = ResultCode.MatchPatternNoMatch;
                    return;

                case HttpRequestResultCode.MatchPatternUnexpectedMatch:
                    status = "ERROR";
                    httpSensorResult = ResultCode.MatchPatternUnexpectedMatch;
                    return;

                // Codes not listed here, such as OK when the request itself reported no success,
                // are classified by the HTTP status alone: a mismatch gives ERROR, otherwise OK.
                default:
                    // An unexpected result code - this will likely never happen
                    if (result.HttpStatusCode != _definition.ExpectedHttpStatusCode)
                    {
                        status = "ERROR";
                        httpSensorResult = ResultCode.UnexpectedHttpResultCode;
                        return;
                    }

                    status = "OK";
                    httpSensorResult = ResultCode.OK;
                    return;
            }
        }
            

        /// <summary>
        /// ErrorCode is always NoErrors here. Unlike the period result, headers and body are copied
        /// whatever the result code; a null sample leaves the timing fields null and the timestamp
        /// set to a null-valued NullableDateTime.
        /// </summary>
        private SensorSnapshot CalculateSnapshot(SensorState state, Sample sample)
        {
            var result = new SensorSnapshot
            {
                ResultCode = state.LastHttpSensorResult,
                ErrorCode = (int)HttpErrorCode.NoErrors,
                ErrorMessage = string.Empty,
                HttpStatusCode = state.LastHttpStatusCode,
                LastTotalTime = sample?.TotalTime,
                LastDownloadTime = sample?.DownloadTime,
                LastConnectionTime = sample?.ConnectionTime,
                LastResolveTime = sample?.ResolveTime,
                LastTotalBytes = sample?.TotalBytes,
                LastTimestamp = sample?.TimestampUtc ?? NullableDateTime.Create(null),
                ResultMessage = state.LastResultMessage,
                ResponseHeaders = state.LastResponseHeaders,
                ResponseBody = state.LastResponseBody,
                ResponseContentLength = state.LastResponseContentLength
            };
            return result;
        }


        /// <summary>
        /// With samples, each average skips null values, becomes 0 when every value is null, and is
        /// truncated to int, e.g. total times 100 and 101 average 100.5 and give 100. The Last*
        /// fields come from the final sample in the list, and headers and body are dropped (null)
        /// when the last result was OK.
        /// </summary>
        protected override SensorResult CalculateDevicePeriodResult(SensorState state)
        {
            SensorResult result;
            var samples = state.Samples;
            if (samples != null && samples.Count > 0)
            {
                result = new SensorResult
                {
                    ErrorCode = (int)HttpErrorCode.NoErrors,
                    ErrorMessage = string.Empty,
                    TotalTimeAvg = (int)samples.Average(x => x.TotalTime).GetValueOrDefault(),
                    DownloadTimeAvg = (int)samples.Average(x => x.DownloadTime).GetValueOrDefault(),
                    ConnectionTimeAvg = (int)samples.Average(x => x.ConnectionTime).GetValueOrDefault(),
                    ResolveTimeAvg = (int)samples.Average(x => x.ResolveTime).GetValueOrDefault(),
                    TotalBytesAvg = (int)samples.Average(x => x.TotalBytes).GetValueOrDefault(),
                    ResultCode = state.LastHttpSensorResult,
                    HttpStatusCode = state.LastHttpStatusCode,
                    LastTotalTime = samples.Last().TotalTime,
                    LastDownloadTime = samples.Last().DownloadTime,
                    LastConnectionTime = samples.Last().ConnectionTime,
                    LastResolveTime = samples.Last().ResolveTime,
                    LastTotalBytes = samples.Last().TotalBytes,
                    LastTimestamp = samples.Last().TimestampUtc,
                    ResultMessage = state.LastResultMessage,
                    ResponseHeaders = state.LastHttpSensorResult == (short)ResultCode.OK ? null : state.LastResponseHeaders,
                    ResponseBody = state.LastHttpSensorResult == (short)ResultCode.OK ? null : state.LastResponseBody,
                    ResponseContentLength = state.LastResponseContentLength
                };
            }
            else
            {
                // With a null or empty sample list the result is OK with zero averages, null last
                // values and empty strings, whatever the state holds.
                result = new SensorResult
                {
                    ErrorCode = (int)HttpErrorCode.NoErrors,
                    ErrorMessage = string.Empty,
                    TotalTimeAvg = 0,
                    DownloadTimeAvg = 0,
                    ConnectionTimeAvg = 0,
                    ResolveTimeAvg = 0,
                    TotalBytesAvg = 0,
                    ResultCode = (short)ResultCode.OK,
                    LastTotalTime = null,
                    LastDownloadTime = null,
                    LastConnectionTime = null,
                    LastResolveTime = null,
                    LastTotalBytes = null,
                    LastTimestamp = NullableDateTime.Create(null),
                    ResultMessage = string.Empty,
                    ResponseHeaders = string.Empty,
                    ResponseBody = string.Empty,
                    ResponseContentLength = 0
                };
            }

            return result;
        }


        /// <summary>
        /// Averages only the timing and byte fields of the given samples, skipping nulls and
        /// truncating to int; an empty sequence makes each nullable average null, which becomes 0.
        /// </summary>
        protected override StoragePeriodResult CalculateStoragePeriodResult(IEnumerable<Sample> samples)
        {
            var result = new StoragePeriodResult
            {
                DownloadTimeAvg = (int)samples.Select(s => s.DownloadTime).Average().GetValueOrDefault(),
                TotalBytesAvg = (int)samples.Select(s => s.TotalBytes).Average().GetValueOrDefault(),
                TotalTimeAvg = (int)samples.Select(s => s.TotalTime).Average().GetValueOrDefault(),
                ConnectionTimeAvg = (int)samples.Select(s => s.ConnectionTime).Average().GetValueOrDefault(),
                ResolveTimeAvg = (int)samples.Select(s => s.ResolveTime).Average().GetValueOrDefault(),
            };

            return result;
        }

   
	}
}
