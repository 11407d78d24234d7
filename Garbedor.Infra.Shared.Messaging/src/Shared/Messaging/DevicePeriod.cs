/*
 * Identifies one fixed-length sampling slot by its UTC date and hour plus a slot index within that
 * hour. The slot starts Offset + Length × Period seconds after the hour and lasts Length seconds.
 * Create finds the slot that contains a time, Next and Previous step to neighbouring slots, and
 * GetStoragePeriod splits a slot into sub-intervals.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
	[DataContract]
	public class DevicePeriod
	{
		[DataMember(Name = "Y")]
		public short Year { get; set; }

		[DataMember(Name = "M")]
		public byte Month { get; set; }

		[DataMember(Name = "D")]
		public byte Day { get; set; }

		[DataMember(Name = "H")]
		public byte Hour { get; set; }

		[DataMember(Name = "P")]
		public short Period { get; set; }

		[DataMember(Name = "L")]
		public short Length { get; set; }

		[DataMember(Name = "O")]
		public short Offset { get; set; }

		public override String ToString()
		{
			return String.Format("{0} {1} L={2} O={3} P={4}", new DateTime(Year, Month, Day).ToShortDateString(), $"{Hour}:00", Length, Offset, Period);
		}

		public DateTime GetStartTimeUtc()
		{
			return new DateTime(Year, Month, Day, Hour, 0, 0, DateTimeKind.Utc).AddSeconds(Offset + Length * (Period));
		}

		/// <summary>
		/// With Hour 10, Length 300, Offset 0 and Period 2, the slot runs from 10:10 to 10:15. This
		/// end time is also the start of the next slot.
		/// </summary>
		public DateTime GetEndTimeUtc()
		{
			return new DateTime(Year, Month, Day, Hour, 0, 0, DateTimeKind.Utc).AddSeconds(Offset + Length * (Period + 1));
		}

		/// <summary>
		/// Next takes its date and hour from this slot's end. If the hour is unchanged the index
		/// goes up by one; otherwise it resets to 0. For example, Length 300 and Period 11 end at
		/// 11:00, so Next is hour 11, slot 0.
		/// </summary>
		public DevicePeriod Next
		{
			get
			{
				var endTimeUtc = this.GetEndTimeUtc();

				var samePeriodEndsHour = endTimeUtc.Hour == this.Hour;

				return new DevicePeriod
				{
					Year = (short)endTimeUtc.Year,
					Month = (byte)endTimeUtc.Month,
					Day = (byte)endTimeUtc.Day,
					Hour = (byte)endTimeUtc.Hour,
					Length = this.Length,
					Offset = this.Offset,
					Period = samePeriodEndsHour ? (short)(this.Period + 1) : (short)0,
				};
			}
		}

		public DevicePeriod Previous
		{
			get
			{
				var period = this.Period;

				var hour = this.Hour;

				DateTime date = new DateTime(Year, Month, Day);

				if (period > 0)
				{
					period--;
				}
				else
				{
					// This is integer division: Length 300 gives 12 slots per hour, so the last
					// index is 11. Hour 0 wraps to 23 on the previous day.
					period = (short)((3600/Length)-1); // get the last period of the previous Hour
					if (hour > 0)
					{
						hour--; 
					}
					else 
					{ 
						hour = 23;
						date = date.AddDays(-1);
					}
				}

				return new DevicePeriod
				{
					Year = (short)date.Year,
					Month = (byte)date.Month,
					Day = (byte)date.Day,
					Hour = hour,
					Period = period,
					Length = this.Length,
					Offset = this.Offset,
				};
			}
		}

		public static DevicePeriod Create(DateTime dateTime, Int32 sampleInterval, Int32 sampleOffset)
		{
			if (sampleInterval <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(sampleInterval), sampleInterval, "Sample interval should be larger than zero.");
			}

			var retVal = new DevicePeriod
			{
				Year = (short)dateTime.Year,
				Month = (byte)dateTime.Month,
				Day = (byte)dateTime.Day,
				Hour = (byte)dateTime.Hour,
				Period = 0,
				Length = (short)sampleInterval,
				Offset = (short)sampleOffset,
			};

			// The loop steps forward until a slot ends after dateTime. For 10:17:30 with interval
			// 300 and offset 0, slots 0 to 2 end too early, so slot 3 (10:15 to 10:20) is
			// returned. The fields of dateTime are read as-is and treated as UTC.
			while (retVal.GetEndTimeUtc() <= dateTime)
			{
				retVal = retVal.Next;
			}

			return retVal;
		}

		public int GetStoragePeriod(int storageInterval, DateTime nowUtc)
		{
			// When the storage interval is 0 it falls back to Length, so the result is then always
			// 0.
			if (storageInterval == 0)
			{
				storageInterval = this.Length;
			}

			var startTimeUtc = GetStartTimeUtc();

			int offset = (int)(nowUtc.Subtract(startTimeUtc).TotalSeconds);

			if (offset < 0)
				offset = 0;

			// The result is the number of seconds since the slot start, floored at 0, divided by
			// storageInterval and clamped to the last sub-interval. With Length 300 and interval
			// 60, 150 s gives 2 and 600 s gives 4.
			var returnValue = offset / storageInterval;

			if (returnValue >= (Length / storageInterval))
			{
				returnValue = (Length / storageInterval) - 1;
			}

			return returnValue;
		}
	}
}
