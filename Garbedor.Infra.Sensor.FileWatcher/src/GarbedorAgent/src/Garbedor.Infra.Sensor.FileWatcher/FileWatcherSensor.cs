/*
 * Samples one file, or one file chosen by a wildcard pattern, on a device while impersonating the
 * configured account. It grades the file count, size, last-write age and optionally the file's
 * content against warning and error thresholds from the definition, then records a Sample and
 * builds snapshots and period results from the stored samples. MakeSample runs
 * MakeFileWatcherSample inside the impersonation, which calls GetFileInfo, the count and property
 * checks, then either ContentScan or GetFileContentValue plus the value checks. Every step writes
 * its verdict into the shared _state through SetResult or SetErrorResult. Later steps read
 * _state.LastSensorStatus to decide whether to go on, so the order of these calls matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Text.RegularExpressions;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.FileWatcher
{
	[AgentSensorType("FileWatcher", "4fb5f2aa-30d8-41cf-a162-d0919d154da6", 1)]
	[OperatingSystem("Windows,Linux")]
	[Dependencies("System.ComponentModel.Annotations:4.2.1.0,System.Security.AccessControl:4.1.3.0,System.Security.Permissions:4.0.3.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]	
	public class FileWatcherSensor : SensorBase<FileWatcherSensorDefinition, SensorResult, StoragePeriodResult, SensorState, Sample>
	{
		#region Constants

		/// <summary>
		/// Upper size limit for reading file content: 10 * 1024 * 1024 = 10,485,760 bytes. The
		/// caller passes a file whose Length is &lt;= this value, but GetFileContent rejects any
		/// Length &gt;= this value, so a file of exactly this size is refused.
		/// </summary>
		private const long MAX_CONTENT_FILESIZE = 10 * 1024 * 1024;		// 10 Megabytes

		#endregion Constants
		#region Properties

		/// <summary>
		/// Internal static so code outside an instance can read the count;
		/// ExpectedNumberOfCredentialSets reports the same value to the base class. Only
		/// _credentials[0] is used when sampling.
		/// </summary>
		internal static int NumberOfCredentialSets
		{
			get
			{
				return 1;
			}
		}

		protected override int ExpectedNumberOfCredentialSets
		{
			get
			{
				return NumberOfCredentialSets;
			}
		}

		#endregion Properties
		#region Public methods

		/// <summary>
		/// This is the one and only public method that is used to collect a sample for the sensor.
		/// </summary>
		/// <param name="status">Returns the current status</param>
		/// <param name="snapshot">Returns a snapshot for usage in the agent</param>
		[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
		public void MakeSample(out string status, out SensorSnapshot snapshot, TimeSpan localTimeOffset)
		{
			// Assigned before the try so the out parameter has a value even when an exception is
			// caught. In that case the caller gets this empty snapshot, not one calculated from
			// state.
			snapshot = new SensorSnapshot();

			try
			{
				string userName;
				string password;
				// With no credentials, empty user name and password are passed to ImpersonateUser.
				if (_credentials.Any())
				{
					userName = _credentials[0].Item1; 
					password = _credentials[0].Item2;
				}
				else
				{
					userName = string.Empty;
					password = string.Empty;
				}

				using (var impersonateUser = new ImpersonateUser(_deviceAddress, userName, password))
				{
					if (impersonateUser.HasError)
					{
						ResultCode resultCode;
						var win32Error = 0;
						string errorMessage;

						// Only a logon failure carries a real Win32 error and message. Any other
						// error type is reported as ImpersonateError with error code 1 and a
						// message naming the type.
						if (impersonateUser.ErrorType == ImpersonateUser.ErrorTypeEnum.LogonError)
						{
							resultCode = ResultCode.ImpersonateLogonError;
							win32Error = impersonateUser.Win32Error;
							errorMessage = impersonateUser.ErrorMessage;
						}
						else
						{
							resultCode = ResultCode.ImpersonateError;
							win32Error = 1;
							errorMessage = string.Format("Unknown error type {0}.", impersonateUser.ErrorType);
						}

						SetErrorResult(resultCode, win32Error, errorMessage);
						// No sample is taken here. The snapshot still reflects the last stored
						// sample, now carrying the impersonation error code.
						snapshot = CalculateSnapshot();
					}
					else
					{
						// The whole sampling pass, including file access, runs under the
						// impersonated identity.
						snapshot = impersonateUser.RunImpersonated(() =>
						{
							return MakeFileWatcherSample(localTimeOffset);
						});
					}
				}
			}
			catch (Exception ex)
			{
				SetErrorResult(ResultCode.UnexpectedError, 0, ex.Message);
			}

			// Read after every branch, so the status the caller gets matches the last SetResult or
			// SetErrorResult call.
			status = _state.LastSensorStatus;
		}

		#endregion Public methods
		#region Private methods

		private SensorSnapshot MakeFileWatcherSample(TimeSpan localTimeOffset)
		{
			try
			{
				var filePath = _definition.FilePath;
				FileInfo fileInfo;

				var sample = new Sample();
				// _state persists between calls. Clearing the content and resetting the result to
				// OK stops a previous run's blob or error from carrying over into this sample.
				_state.LastFileContent = null;
				SetResult("OK", ResultCode.OK, 0, string.Empty);
				var utcNow = NullableDateTime.UtcNow(localTimeOffset);
				// GetFileInfo may already have set ERROR (FileNotFound or DirectoryDoesNotExists)
				// or, with IgnoreDataNotAvailable, UNKNOWN. That status is passed into the count
				// check below.
				var fileCount = GetFileInfo(filePath, utcNow.Value, out fileInfo);
				sample.FileCount = fileCount;

				string status;
				ResultCode resultCode;
				string errorMessage;
				// The verdict replaces the current result with error code 0. When no count bounds
				// are set, the existing status and code are kept, but the message becomes empty.
				CheckFileCountForWarningOrError(fileCount, _state.LastSensorStatus, (ResultCode)_state.LastSensorResultCode, out status, out resultCode, out errorMessage);								
				SetResult(status, resultCode, 0, errorMessage);

				// Properties and content are evaluated only for exactly one resolved file. With
				// wildcards and FileWatcherSelectOperation None, fileInfo stays null, so only the
				// match count is recorded.
				if (_state.LastSensorStatus == "OK" && fileInfo != null && fileCount == 1 )
				{  
					var fileName = fileInfo.FullName;
					// The property verdict overwrites the count verdict. That is sound only
					// because this branch is entered with status OK.
					CheckFilePropertiesForWarningOrError(fileInfo, utcNow.Value, out status, out resultCode);
					SetResult(status, resultCode, 0, string.Empty);

					sample.FileName = fileName;
					sample.FileSize = fileInfo.Length;
					sample.FileLastWriteTimeUtc = NullableDateTime.Create(fileInfo.LastWriteTimeUtc);
					sample.UtcNow = utcNow;
										
					if (_state.LastSensorStatus == "OK")
					{
						if (_definition.FileWatcherContentOperation != FileWatcherContentOperationEnum.None)
						{							
							// Larger files are not read. They are reported as
							// FileSizeTooBigForContentOperation, and the sample keeps its file
							// data but gets no Value.
							if (fileInfo.Length <= MAX_CONTENT_FILESIZE)
							{
								SensorValue value;
								switch (_definition.FileWatcherContentOperation)
								{
									case FileWatcherContentOperationEnum.Scan:
										{
											// ContentScan sets its own status from the match
											// count; the sample value is the number of regex
											// matches.
											value = ContentScan(fileInfo, _definition.ContentScanExpression);
											if (value.HasValue)
											{
												sample.Value = value.ToString();												
											}
										}
										break;
									case FileWatcherContentOperationEnum.Value:
										{
											value = GetFileContentValue(fileInfo, localTimeOffset);
											// If GetFileContent failed, SetErrorResult has already
											// set a non-OK status. Breaking here keeps the
											// threshold check below from overwriting that error.
											if (_state.LastSensorStatus != "OK") break;
											if (value.HasValue)
											{
												sample.Value = value.ToString();
											}

											CheckForWarningOrError(value, GetResultValueType(), _definition, out status, out resultCode);											
											SetResult(status, resultCode, 0, string.Empty);
										}
										break;
									default:
										new ArgumentException("Unknown FileWatcher Content Operation");
										break;
								}
							}
							else
							{
								SetErrorResult(ResultCode.FileSizeTooBigForContentOperation, 0, string.Empty);								
							}
						}						
					}
					else
					{
						// WARNING/ERROR
						if (_definition.BlobError)
						{
							var blobResultCode = ResultCode.OK;
							var blobErrorMessage = string.Empty;
							var fileContent = GetFileContent(fileInfo, out blobResultCode, out blobErrorMessage);
							if (blobResultCode == ResultCode.OK && !string.IsNullOrEmpty(fileContent))
							{
								_state.LastFileContent = fileContent;
							}
						}
					}
				}

				// The sample is stored even when checks failed, so period results count every
				// attempt that got this far.
				AddSample(sample);

				// Not updated when an exception is caught below, so LastTime keeps pointing at the
				// last completed sample.
				_state.LastSampleTime = utcNow;								
			}
			catch (Exception ex)
			{
				// Any uncaught failure, including a content value that fails to convert, is
				// reported as UnexpectedError with the exception message.
				SetErrorResult(ResultCode.UnexpectedError, 0, ex.Message);				
			}

			return CalculateSnapshot();
		}

		private Type GetResultValueType()
		{
			// Maps the configured result value type to the .NET type used for conversions and
			// comparisons.
			return DataFeedDef.GetApplicableType(_definition.ResultValueType);
		}

		/// <summary>
		/// Reads the whole file and turns it into one value according to ResultValueOperation. A
		/// read failure sets an error result and returns a null value.
		/// </summary>
		private SensorValue GetFileContentValue(FileInfo fileInfo, TimeSpan localTimeOffset)
		{
			ResultCode resultCode;
			string errorMessage;
			var content = GetFileContent(fileInfo, out resultCode, out errorMessage);
			if (resultCode != ResultCode.OK)
			{
				SetErrorResult(resultCode, 0, errorMessage);
				return SensorValueFactory.Null;
			}

			SensorValue value;

			switch (_definition.ResultValueOperation)
			{
				case ResultValueOperationEnum.Simple:
				case ResultValueOperationEnum.Enumeration:
					{
						if (string.IsNullOrWhiteSpace(content))
						{
							value = SensorValueFactory.Null;
						}
						else
						{
							value = ConvertToSensorValue(content);
						}
					}
					break;
				case ResultValueOperationEnum.Percentage:
					{
						// Expects at least two numbers separated by tab, newline or semicolon. For
						// example, "200;50" gives x = 200 and y = 50, so z = 50 / 200 * 100 = 25.
						// When x is 0 or negative, the result is 0. With fewer than two fields,
						// the value is null.
						var values = content.Split(new char[] { '\t', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
						if (values.Length >= 2)
						{
							// Parsed with the invariant culture, so decimals must use a dot. Text
							// that is not a number throws and ends as UnexpectedError.
							var x = Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
							var y = Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
							var z = 0.0;// Undefined value 

							if (x > 0.0)
							{
								z = (y / x) * 100;
							}

							value = ConvertToSensorValue(z);
						}
						else
						{
							value = SensorValueFactory.Null;
						}
					}
					break;
				case ResultValueOperationEnum.Rate:
					{						
						if (string.IsNullOrWhiteSpace(content))
						{
							value = SensorValueFactory.Null;
						}
						else
						{
							var convertedLastValue = ConvertToSensorValue(content);
							// The raw value is handed to the state's DerivedValue together with
							// the current time, so the state carries what is needed between
							// samples.
							value = _state.DerivedValue.GetDerivedValue(convertedLastValue, NullableDateTime.UtcNow(localTimeOffset));
						}
					}
					break;
				default:
					throw new ArgumentException("Unsupported ResultValueOperation");
			}
			return value;
		}

		private SensorValue ConvertToSensorValue(object content)
		{
			var resultValueType = GetResultValueType();
			// Convert.ChangeType with the invariant culture. For example, "3.5" with a double type
			// becomes 3.5. A failed conversion throws to the caller.
			var value = Convert.ChangeType(content, resultValueType, CultureInfo.InvariantCulture);
			return SensorValueFactory.Create(_definition.ResultValueType, value);
		}

		/// <summary>
		/// Chooses how a content value is graded. Simple and Percentage use numeric bounds, and
		/// Enumeration uses the configured id/name lists. Rate uses bounds only once a value
		/// exists; otherwise it yields an empty status with code OK.
		/// </summary>
		private static void CheckForWarningOrError(SensorValue valueToCheck, Type resultValueType, FileWatcherSensorDefinition definition, out string status, out ResultCode resultCode)
		{
			switch (definition.ResultValueOperation)
			{
				case ResultValueOperationEnum.Simple:
				case ResultValueOperationEnum.Percentage:
					CheckForBoundaryValues(valueToCheck, resultValueType, definition, out status, out resultCode);
					break;
				case ResultValueOperationEnum.Rate:
					if (valueToCheck.HasValue)
					{
						CheckForBoundaryValues(valueToCheck, resultValueType, definition, out status, out resultCode);
					}
					else
					{
						status = string.Empty;
						resultCode = ResultCode.OK;
					}
					break;
				case ResultValueOperationEnum.Enumeration:
					CheckForEnumValues(valueToCheck, definition, out status, out resultCode);
					break;
				default:
					throw new InvalidOperationException($"Unknown ResultValueOperation {definition.ResultValueOperation}.");
			}
		}

		private static void CheckForEnumValues(SensorValue valueToCheck, FileWatcherSensorDefinition definition, out string status, out ResultCode resultCode)
		{
			int enumId;
			// The content must parse as an integer id before any list is consulted. Otherwise the
			// result is ERROR NoIntEnum, even when no lists are configured.
			if (!int.TryParse(valueToCheck.ToString(), out enumId))
			{
				status = "ERROR";
				resultCode = ResultCode.NoIntEnum;
				return;
			}

			if (NoEnumBoundariesSet(definition))
			{
				status = "OK";
				resultCode = ResultCode.OK;
				return;
			}

			var warningLevels = GetLevels(definition.WarningLevelEnums);
			var errorLevel = GetLevels(definition.ErrorLevelEnums);
			// The id is also translated to its mapped name, so the configured lists may name
			// either the numeric id or the name.
			var enumValue = EnumMappingLib.GetEnumValue(definition.EnumMapping, enumId);
						
			// The error list is checked first, so an id listed as both error and warning yields
			// ERROR.
			if (ContainsIdOrValue(errorLevel, enumId, enumValue))
			{
				status = "ERROR";
				resultCode = ResultCode.EnumValueError;
				return;
			}

			if (ContainsIdOrValue(warningLevels, enumId, enumValue))
			{
				status = "WARNING";
				resultCode = ResultCode.EnumValueWarning;
				return;
			}

			status = "OK";
			resultCode = ResultCode.OK;
		}	

		private static bool ContainsIdOrValue(List<string> errorLevelEnums, int id, string value)
		{
			// List entries are lowercased by GetLevels, so the mapped name is lowercased too,
			// making the name match case-insensitive.
			return errorLevelEnums.Contains(id.ToString()) || errorLevelEnums.Contains(value.ToLower());
		}
	
		private static bool NoEnumBoundariesSet(FileWatcherSensorDefinition definition)
		{
			return string.IsNullOrEmpty(definition.ErrorLevelEnums) && string.IsNullOrEmpty(definition.WarningLevelEnums);
		}

		private static List<string> GetLevels(string levelsString)
		{
			if (string.IsNullOrEmpty(levelsString))
			{
				return new List<string>();
			}

			// Splits a comma list and normalises each entry. For example, "Error, 3 ,Warn" becomes
			// ["error", "3", "warn"], and empty entries are dropped.
			return levelsString
					.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(s => s.Trim().ToLower())
					.ToList();
			}

		/// <summary>
		/// Bounds are tested in a fixed order: too-low error, too-high error, too-low warning,
		/// too-high warning. The first hit wins. With a low error of 10, a low warning of 20 and a
		/// value of 15, the result is WARNING ValueTooLowWarning.
		/// </summary>
		private static void CheckForBoundaryValues(SensorValue valueToCheck, Type resultValueType, FileWatcherSensorDefinition definition, out string status, out ResultCode resultCode)
		{
			if (NoBoundariesSet(definition))
			{
				status = "OK";
				resultCode = ResultCode.OK;
				return;
			}

			// A missing value can only be graded UNKNOWN, and only when some bound exists;
			// otherwise it is OK.
			if (!valueToCheck.HasValue)
			{
				status = "UNKNOWN";
				resultCode = ResultCode.OK;
				return;
			}

			// The value is normalised to the configured type and then compared as a double.
			var value = Convert.ToDouble(Convert.ChangeType(valueToCheck.GetValue(), resultValueType));

			if (definition.ValueTooLowErrorLevel.HasValue)
			{
				if (value < definition.ValueTooLowErrorLevel.Value)
				{
					status = "ERROR";
					resultCode = ResultCode.ValueTooLowError;
					return;
				}
			}

			if (definition.ValueTooHighErrorLevel.HasValue)
			{
				if (value > definition.ValueTooHighErrorLevel.Value)
				{
					status = "ERROR";
					resultCode = ResultCode.ValueTooHighError;
					return;
				}
			}

			if (definition.ValueTooLowWarningLevel.HasValue)
			{
				if (value < definition.ValueTooLowWarningLevel.Value)
				{
					status = "WARNING";
					resultCode = ResultCode.ValueTooLowWarning;
					return;
				}
			}

			if (definition.ValueTooHighWarningLevel.HasValue)
			{
				if (value > definition.ValueTooHighWarningLevel.Value)
				{
					status = "WARNING";
					resultCode = ResultCode.ValueTooHighWarning;
					return;
				}
			}

			status = "OK";
			resultCode = ResultCode.OK;
		}

		private static bool NoBoundariesSet(FileWatcherSensorDefinition definition)
		{
			return !definition.ValueTooHighErrorLevel.HasValue && !definition.ValueTooHighWarningLevel.HasValue && !definition.ValueTooLowErrorLevel.HasValue && !definition.ValueTooLowWarningLevel.HasValue;
		}

		private SensorValue ContentScan(System.IO.FileInfo fileInfo, string regularExpression)
		{
			int matchCount = 0;

			// A blank expression cannot be scanned, so an error result is set and the returned
			// value is null.
			if (string.IsNullOrWhiteSpace(regularExpression))
			{
				SetErrorResult(ResultCode.ContentScanNoRegularExpression, 0, string.Empty);
				return SensorValueFactory.Null;
			}

			ResultCode resultCode = ResultCode.OK;
			string errorMessage = string.Empty;
			var content = GetFileContent(fileInfo, out resultCode, out errorMessage);
			if (resultCode != ResultCode.OK)
			{
				SetErrorResult(resultCode, 0, errorMessage);
				return SensorValueFactory.Null;
			}

			// Blank content is not scanned. The method returns 0 matches without grading, leaving
			// the status as it was.
			if (!string.IsNullOrWhiteSpace(content))
			{
				// The expression comes from the definition and is compiled on every call.
				var regex = new Regex(regularExpression, RegexOptions.CultureInvariant);
				matchCount = regex.Matches(content).Count;

				var status = string.Empty;
				var code = ResultCode.OK;
				CheckMatchCountForWarningOrError(matchCount, out status, out code);
				SetResult(status, code, 0, string.Empty);

				// The blob is kept only for non-OK scans when BlobError is on; otherwise it is
				// cleared so an older blob is not reported.
				if (_state.LastSensorStatus != "OK" && _definition.BlobError)
				{
					// NOT OK status and blob error enabled, add the blob content to the snapshot
					_state.LastFileContent = content;
				}
				else
				{
					_state.LastFileContent = null;
				}
			}

			// The match count is always returned as an Integer value, whatever ResultValueType is
			// configured.
			return SensorValueFactory.Create(DataFeedDefType.Integer, matchCount);
		}

		/// <summary>
		/// Returns the file text, or null with a specific result code. Callers check the code
		/// before using the content.
		/// </summary>
		private string GetFileContent(FileInfo fileInfo, out ResultCode resultCode, out string errorMessage)
		{
			string content = null;
			resultCode = ResultCode.OK;
			errorMessage = string.Empty;

			if (fileInfo == null)
			{
				resultCode = ResultCode.UnexpectedError;
				errorMessage = "FileInfo is null in GetFileContent";
				return null;
			}

			// For an oversized file, the message is the file path, and the file is not opened.
			if (fileInfo.Length >= MAX_CONTENT_FILESIZE)
			{
				resultCode = ResultCode.FileSizeTooBigForContentOperation;
				errorMessage = fileInfo.FullName;
				return null;
			}

			try
			{
				// FileShare.ReadWrite lets the file be read while another process still has it
				// open for writing.
				using (var fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					using (var reader = new StreamReader(fileStream))
					{
						content = reader.ReadToEnd();
					}
				}
			}
			catch (FileNotFoundException)
			{
				resultCode = ResultCode.ContentFileNotFoundError;
				errorMessage = fileInfo.FullName;
			}
			catch (UnauthorizedAccessException uaex)
			{
				resultCode = ResultCode.ContentUnauthorizeAccessError;
				errorMessage = uaex.Message;
			}
			catch (SecurityException se)
			{				
				resultCode = ResultCode.ContentSecurityError;
				errorMessage = se.Message;
			}
			catch (IOException ioe)
			{
				resultCode = ResultCode.ContentIOError;
				errorMessage = ioe.Message;
			}
			catch (Exception ex)
			{
				resultCode = ResultCode.ContentError;
				errorMessage = ex.Message;
			}
						
			return content;
		}

		#region Check For WARNING/ERROR status

		/// <summary>
		/// Grades a scan's match count against the value bounds, in the same first-hit order as
		/// CheckForBoundaryValues but with scan-specific result codes. It returns OK when
		/// HasValueBounderiesSet is false.
		/// </summary>
		private void CheckMatchCountForWarningOrError(int matchCount, out string status, out ResultCode resultCode)
		{
			status = "OK";
			resultCode = ResultCode.OK;

			if (_definition.HasValueBounderiesSet)
			{
				// Check Value based boundaries.				
				if (_definition.ValueTooLowErrorLevel != null)
				{
					if (matchCount < (int)_definition.ValueTooLowErrorLevel)
					{
						status = "ERROR";
						resultCode = ResultCode.ContentScanMatchCountTooLowError;
						return;
					}
				}

				if (_definition.ValueTooHighErrorLevel != null)
				{
					if (matchCount > (int)_definition.ValueTooHighErrorLevel)
					{
						status = "ERROR";
						resultCode = ResultCode.ContentScanMatchCountTooHighError;
						return;
					}
				}

				if (_definition.ValueTooLowWarningLevel != null)
				{
					if (matchCount < (int)_definition.ValueTooLowWarningLevel)
					{
						status = "WARNING";
						resultCode = ResultCode.ContentScanMatchCountTooLowWarning;
						return;
					}
				}

				if (_definition.ValueTooHighWarningLevel != null)
				{
					if (matchCount > (int)_definition.ValueTooHighWarningLevel)
					{
						status = "WARNING";
						resultCode = ResultCode.ContentScanMatchCountTooHighWarning;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Grades the resolved file count. A count below a low bound while the current status is
		/// already ERROR and the count is 0 keeps the earlier code, such as FileNotFound, instead
		/// of replacing it. For example, with FileCountTooLowErrorLevel 1 and a missing file, the
		/// result stays ERROR FileNotFound, with the configured path as the message.
		/// </summary>
		private void CheckFileCountForWarningOrError(int fileCount, string currentStatus, ResultCode currentResultCode, out string status, out ResultCode resultCode, out string errorMessage)
		{
			status = "OK";
			resultCode = ResultCode.OK;
			errorMessage = string.Empty;

			if (_definition.HasFileCountBounderiesSet)
			{
				// Check FileCount based boundaries. Based on FileCount if there is choosen for NewestFile, OldestFile or the only found file.                
				if (_definition.FileCountTooLowErrorLevel != null)
				{					
					if (fileCount < _definition.FileCountTooLowErrorLevel)
					{
						if(currentStatus == "ERROR" && fileCount == 0)
						{
							// FileCount = 0
							// This is a different situation than returned this status than an other !
							status = currentStatus;
							resultCode = currentResultCode;
							errorMessage = _definition.FilePath;
							return;
						}

						// Other case than the "lowest file count = 0" situation.
						status = "ERROR";
						resultCode = ResultCode.FileCountTooLowError;
						errorMessage = _definition.FilePath;
						return;
					}
				}

				if (_definition.FileCountTooHighErrorLevel != null)
				{
					if (fileCount > _definition.FileCountTooHighErrorLevel)
					{
						status = "ERROR";
						resultCode = ResultCode.FileCountTooHighError;
						return;
					}
				}

				if (_definition.FileCountTooLowWarningLevel != null)
				{
					if (fileCount < _definition.FileCountTooLowWarningLevel)
					{
						if (currentStatus == "ERROR" && fileCount == 0)
						{
							// FileCount = 0
							// This is a different situation than returned this status than an other !
							status = currentStatus;
							resultCode = currentResultCode;
							return;
						}
						
						// Other case than the "lowest file count = 0" situation.
						status = "WARNING";
						resultCode = ResultCode.FileCountTooLowWarning;
						return;
					}
				}

				if (_definition.FileCountTooHighWarningLevel != null)
				{
					if (fileCount > _definition.FileCountTooHighWarningLevel)
					{
						status = "WARNING";
						resultCode = ResultCode.FileCountTooHighWarning;
						return;
					}
				}
			}
			else
			{									
				// No FileCount boundaries set,  so FileCount is not taken into account to determine error and warning levels.
				status = currentStatus;
				resultCode = currentResultCode;
			}
		}

		/// <summary>
		/// Size bounds come first as an else-if chain. Age bounds are then checked unless size gave
		/// ERROR, so an age warning or error can replace a size warning.
		/// </summary>
		private void CheckFilePropertiesForWarningOrError(FileInfo fileInfo, DateTime utcNow, out string status, out ResultCode resultCode)
		{
			status = "OK";
			resultCode = ResultCode.OK;

			if (fileInfo == null)
			{
				return;
			}
			
			if (_definition.HasFileSizeBounderiesSet)
			{				 
				var fileSize = fileInfo.Length;

				if (_definition.FileSizeTooLowErrorLevel != null && fileSize < _definition.FileSizeTooLowErrorLevel)
				{
					status = "ERROR";
					resultCode = ResultCode.FileSizeTooLowError;
				}
				else if (_definition.FileSizeTooHighErrorLevel != null && fileSize > _definition.FileSizeTooHighErrorLevel)
				{
					status = "ERROR";
					resultCode = ResultCode.FileSizeTooHighError;
				}
				else if (_definition.FileSizeTooLowWarningLevel != null && fileSize < _definition.FileSizeTooLowWarningLevel)
				{
					status = "WARNING";
					resultCode = ResultCode.FileSizeTooLowWarning;
				}
				else if (_definition.FileSizeTooHighWarningLevel != null && fileSize > _definition.FileSizeTooHighWarningLevel)
				{
					status = "WARNING";
					resultCode = ResultCode.FileSizeTooHighWarning;
				}
			}

			if (_definition.HasFileUpdateTimeBounderiesSet && status != "ERROR")
			{				
				// Age bounds are measured back from utcNow. With TooOld error at 1 hour and now at
				// 12:00, a write at 10:30 is before 11:00, giving ERROR. With TooNew at 5 minutes,
				// a write at 11:58 is after 11:55, also giving ERROR.
				var fileTime = fileInfo.LastWriteTimeUtc;

				if (_definition.FileUpdateTimeTooOldErrorLevel != null)
				{
					if (fileTime < utcNow.Subtract((TimeSpan)_definition.FileUpdateTimeTooOldErrorLevel))
					{
						status = "ERROR";
						resultCode = ResultCode.FileUpdateTimeTooOldError;
						return;
					}
				}

				if (_definition.FileUpdateTimeTooNewErrorLevel != null)
				{
					if (fileTime > utcNow.Subtract((TimeSpan)_definition.FileUpdateTimeTooNewErrorLevel))
					{
						status = "ERROR";
						resultCode = ResultCode.FileUpdateTimeTooNewError;
						return;
					}
				}

				if (_definition.FileUpdateTimeTooOldWarningLevel != null)
				{
					if (fileTime < utcNow.Subtract((TimeSpan)_definition.FileUpdateTimeTooOldWarningLevel))
					{
						status = "WARNING";
						resultCode = ResultCode.FileUpdateTimeTooOldWarning;
						return;
					}
				}

				if (_definition.FileUpdateTimeTooNewWarningLevel != null)
				{
					if (fileTime > utcNow.Subtract((TimeSpan)_definition.FileUpdateTimeTooNewWarningLevel))
					{
						status = "WARNING";
						resultCode = ResultCode.FileUpdateTimeTooNewWarning;
						return;
					}
				}
			}			
		}

		#endregion Check For WARNING/ERROR status

		/// <summary>
		/// Resolves the configured path after placeholder expansion against utcNow. It returns the
		/// number of files found and, when one file is chosen, that file.
		/// </summary>
		private int GetFileInfo(string filePath, DateTime utcNow, out FileInfo fileInfo)
		{		
			int fileCount = 0;			
			fileInfo = null;
			var decoratedFilePath = DecorateString(filePath, utcNow);

			if (FileUtils.HasWildCards(decoratedFilePath))
			{
				var directoryPart = Path.GetDirectoryName(decoratedFilePath);

				var directoryInfo = new DirectoryInfo(directoryPart);

				if (directoryInfo.Exists)
				{					
					var filePattern = Path.GetFileName(decoratedFilePath); // filepath with wildcards
					
					// Only the file-name part may hold wildcards; the directory part must exist as
					// written.
					var files = directoryInfo.GetFiles(filePattern);					

					switch (_definition.FileWatcherSelectOperation)
					{
						// Plain counting mode: every match is counted and no single file is
						// chosen, so no properties or content are checked later.
						case FileWatcherSelectOperationEnum.None:							
							fileCount = files.Length;
							break;											
						case FileWatcherSelectOperationEnum.NewestFile:
							{								
								// Ordered by local LastWriteTime. When there are no matches,
								// fileInfo is null and the count stays 0, with no error set here.
								fileInfo = (from f in files orderby f.LastWriteTime descending select f).FirstOrDefault(); // the newest file					
							}
							break;				
						case FileWatcherSelectOperationEnum.OldestFile:						
							{
								fileInfo = (from f in files orderby f.LastWriteTime ascending select f).FirstOrDefault(); // the oldest file
							}
							break;						
					}
										
					if (fileInfo != null && fileInfo.Exists )
					{						
						fileCount = 1; // only 1 file returned
					}
				}
				else
				{
					SetErrorResult(ResultCode.DirectoryDoesNotExists, 0, directoryPart);					
				}
			}
			else
			{				
				// Without wildcards, fileInfo is set even when the file is missing. The count of 0
				// is what stops later checks.
				fileInfo = new FileInfo(decoratedFilePath);

				if (fileInfo.Exists)
				{
					fileCount = 1; // only 1 file returned
				}
				else
				{					
					fileCount = 0;
					SetErrorResult(ResultCode.FileNotFound, 0, fileInfo.FullName);
				}
			}
								
			return fileCount;
		}

		internal string DecorateString(string valueToDecorate, DateTime utcNow)
		{
			var parser = new DecoratedValue(utcNow);
			return parser.Parse(valueToDecorate);
		}

		/// <summary>
		/// Starts with empty file fields, then copies from the newest stored sample. FileContent
		/// and LastValue are filled only when at least one sample exists.
		/// </summary>
		private SensorSnapshot CalculateSnapshot()
		{
			var snapshot = new SensorSnapshot
			{
				ResultCode = _state.LastSensorResultCode,
				ErrorCode = _state.LastSensorErrorCode,
				ErrorMessage = _state.LastSensorErrorMessage,
				LastTime = _state.LastSampleTime
			};

			// Default values
			snapshot.FileCount = 0;
			snapshot.FileName = null;
			snapshot.FileSize = null;
			snapshot.FileLastWriteTimeUtc = NullableDateTime.Create(null);

			if (_state.Samples != null && _state.Samples.Count > 0)
			{
				var sample = _state.Samples.Last();
								
				snapshot.FileCount = sample.FileCount;
				snapshot.FileName = sample.FileName;
				snapshot.FileSize = sample.FileSize;
				snapshot.FileLastWriteTimeUtc = sample.FileLastWriteTimeUtc;
				snapshot.UtcNow = sample.UtcNow;
				snapshot.FileContent = _state.LastFileContent;
				snapshot.LastValue = sample.Value;
			}

			return snapshot;
		}


		/// <summary>
		/// Builds the device period result from state, using the last sample's file details and the
		/// total sample count.
		/// </summary>
		protected override SensorResult CalculateDevicePeriodResult(SensorState state)
		{
			var sensorResult = new SensorResult
			{
				ResultCode = state.LastSensorResultCode,
				ErrorCode = state.LastSensorErrorCode,
				ErrorMessage = state.LastSensorErrorMessage,
				LastTime = state.LastSampleTime				
			};

			// Default Values
			sensorResult.SampleCount = 0;
			sensorResult.FileCount = 0;
			sensorResult.FileName = null;
			sensorResult.FileSize = null;
			sensorResult.FileLastWriteTimeUtc = NullableDateTime.Create(null);

			if (state.Samples != null && state.Samples.Count > 0)
			{
				var sample = state.Samples.Last();

				sensorResult.SampleCount = state.Samples.Count;
				sensorResult.FileCount = sample.FileCount;
				sensorResult.FileName = sample.FileName;
				sensorResult.FileSize = sample.FileSize;
				sensorResult.FileLastWriteTimeUtc = sample.FileLastWriteTimeUtc;
				sensorResult.UtcNow = sample.UtcNow;
				sensorResult.FileContent = state.LastFileContent;

				if (_definition.FileWatcherContentOperation != FileWatcherContentOperationEnum.None)
				{
					sensorResult.LastValue = sample.Value;

					// Don't do an AVG, MIN, MAX calculation for Enum values
					if (_definition.ResultValueOperation != ResultValueOperationEnum.Enumeration)
					{
						sensorResult.Avg = SensorValueFactory.Average(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList());
						sensorResult.Min = SensorValueFactory.Min(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList());
						sensorResult.Max = SensorValueFactory.Max(_definition.ResultValueType, state.Samples.Select(s => s.Value).ToList());
					}
				}
			}

			return sensorResult;
		}

		protected override StoragePeriodResult CalculateStoragePeriodResult(IEnumerable<Sample> samples)
		{
			var sensorResult = new StoragePeriodResult();

			// Default Values
			sensorResult.FileCount = 0;

			if (_state.Samples != null)
			{
				// The average count is truncated by the cast. Counts 1, 1 and 0 average to 0.67,
				// which becomes 0.
				sensorResult.FileCount = (int)samples.Average(s => s.FileCount);

				sensorResult.Value = SensorValueFactory.Average(_definition.ResultValueType, samples.Select(s => s.Value).ToList());
			}

			return sensorResult;
		}

		/// <summary>
		/// Overwrites all four result fields together, so a later call fully replaces an earlier
		/// verdict, including clearing its message when passed empty.
		/// </summary>
		private void SetResult(string status, ResultCode result, int errorCode, string errorMessage)
		{		
			_state.LastSensorStatus = status;
			_state.LastSensorResultCode = (short)result;
			_state.LastSensorErrorCode = errorCode;
			_state.LastSensorErrorMessage = errorMessage;
		}

		private void SetErrorResult(ResultCode resultCode, int errorCode, string errorMessage)
		{
			// With IgnoreDataNotAvailable set, any error becomes UNKNOWN ErrorIgnored, keeping the
			// error code and message. Because the status is then not OK, later steps in
			// MakeFileWatcherSample still skip their work.
			if (_definition.IgnoreDataNotAvailable)
			{
				SetResult("UNKNOWN", ResultCode.ErrorIgnored, errorCode, errorMessage);
			}
			else
			{
				SetResult("ERROR", resultCode, errorCode, errorMessage);
			}
		}				
		#endregion Private methods
	}
}
