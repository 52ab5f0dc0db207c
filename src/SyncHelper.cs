/*
 * Converts calendar, task and contact data between a phone-side format and Outlook interop objects
 * during sync. Alarms, busy status, sensitivity, importance, task status and recurrence are
 * translated in both directions. The phone side uses strings such as "Minute" or "Target", numeric
 * recurrence codes "1" to "6" and one bit-flag word. Outlook uses reminder minutes and
 * RecurrencePattern. Other helpers normalise and hyphenate phone numbers, build column-name
 * arrays, diff or merge string dictionaries, test sync-range overlap and persist a replica Guid in
 * a "Replica.Sync" file. GetRecurrenceEndDate lazily creates a static Outlook helper and calendar
 * folder that later calls reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Evvinor.Common.DeviceServiceLib;
using Microsoft.Office.Interop.Outlook;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook;
using Evvinor.Interface.Interface;
using Evvinor.Interface.Util;

using PIMDataSchema = Evvinor.Common.DeviceServiceLib.DeviceDataService.PIMDataSchema;
using System.IO;
using Evvinor.Common.Util;

namespace Evvinor.Plugin.SyncProviderLib
{
	public class SyncHelper
	{
		/******************* Convert Alarm Setting Begin ********************/
		private static int ConvertPhoneAlarm2OutlookAlarm(string sAlarmType, int iValue)
		{
			int iMinutes = -1;
			switch (sAlarmType.ToUpper())
			{
				case "MINUTE":
					iMinutes = iValue;
					break;
				case "HOUR":
					iMinutes = iValue * 60;
					break;
				case "DAY":
					iMinutes = iValue * 60 * 24;
					break;
				case "WEEK":
					iMinutes = iValue * 60 * 24 * 7;
					break;
			}
			return iMinutes;
		}
		public static int ConvertPhoneAlarm2OutlookAlarm(CalendarItem calItem, EnumProfileAlarmTimeType alarmType)
		{
			if (calItem.AlarmType == "0")
			{
				return int.MinValue;
			}

			int iRet = int.MinValue;

			if (calItem.CalendarType == CalendarEnumType.APPOINTMENT)
			{
				if (alarmType == EnumProfileAlarmTimeType.ALARM)
				{
					// Offset from an absolute target date: start 10:00 with target 09:45 gives 15.
					// Fractional minutes are truncated toward zero by the int cast.
					TimeSpan timeSpan = calItem.StartTime - calItem.AlarmTargetDate;
					iRet = (int)timeSpan.TotalMinutes;
				}
				else if ((alarmType == EnumProfileAlarmTimeType.REMINDER) || (alarmType == EnumProfileAlarmTimeType.NOTIFICATION) || (alarmType == EnumProfileAlarmTimeType.MEMO))
				{
					// "Target" marks an absolute date. Any other value is treated as a unit name
					// by the private overload, and an unknown unit yields -1.
					if (calItem.AlarmType == "Target")
					{
						TimeSpan ts = calItem.StartTime - calItem.AlarmTargetDate;
						iRet = (int)ts.TotalMinutes;
					}
					else
					{
						iRet = ConvertPhoneAlarm2OutlookAlarm(calItem.AlarmType, calItem.AlarmMinutes);
					}
				}
				else if (alarmType == EnumProfileAlarmTimeType.SOS)
				{
					// The alarm fires at the time of day in AlarmBeforeTargetTime on the date
					// AlarmBeforeTargetValue days before the start. For example, start 3 May
					// 10:00, value 1 and time 18:00 give 2 May 18:00, which is 960 minutes.
					DateTime dtTarget = calItem.StartTime.AddDays(-calItem.AlarmBeforeTargetValue);
					DateTime dtAlarm = calItem.AlarmBeforeTargetTime;
					// Only the date of dtTarget and the hour, minute and second of dtAlarm are
					// combined; anything finer than seconds in either is dropped.
					DateTime dtResult = new DateTime(dtTarget.Year, dtTarget.Month, dtTarget.Day, dtAlarm.Hour, dtAlarm.Minute, dtAlarm.Second);
					TimeSpan tsResult = calItem.StartTime - dtResult;
					iRet = (int)tsResult.TotalMinutes;
				}
			}
			else if (calItem.CalendarType == CalendarEnumType.TODO)
			{
				// For tasks only the "Time" alarm carries an offset; every other alarm type
				// reports no alarm.
				switch (calItem.AlarmType)
				{
					case "Time":
						TimeSpan ts = calItem.StartTime - calItem.AlarmTargetDate;
						iRet = (int)ts.TotalMinutes;
						break;
					default:
						iRet = Int32.MinValue;
						break;
				}

			}

			return iRet;

		}
		/// <summary>
		/// Picks the largest unit that divides the minutes exactly: week, then day, then hour, else
		/// minute. For example 2880 gives ("Day", 2), 120 gives ("Hour", 2) and 90 gives ("Minute",
		/// 90). Zero is tested first because it divides evenly by every unit and would otherwise
		/// become ("Week", 0). The initial "None" is overwritten on every path, and the result is
		/// always true.
		/// </summary>
		private static bool ConvertOutlookAlarm2PhoneAlarm(int iMinutes, out string sType, out int iValue)
		{
			sType = "None";
			iValue = 0;
			if (iMinutes == 0)
			{
				sType = "Minute";
				iValue = iMinutes;
			}
			else if (iMinutes % (60 * 24 * 7) == 0)
			{
				sType = "Week";
				iValue = iMinutes / (60 * 24 * 7);
			}
			else if (iMinutes % (60 * 24) == 0)
			{
				sType = "Day";
				iValue = iMinutes / (60 * 24);
			}
			else if (iMinutes % (60) == 0)
			{
				sType = "Hour";
				iValue = iMinutes / (60);
			}
			else
			{
				sType = "Minute";
				iValue = iMinutes;
			}

			return true;
		}
		public static bool ConvertOutlookAlarm2PhoneAlarm(DateTime dtStart, int iAlarmMinutes, CalendarItem calItem, EnumProfileAlarmTimeType alarmType)
		{

			if (calItem.CalendarType == CalendarEnumType.APPOINTMENT)
			{
				if (alarmType == EnumProfileAlarmTimeType.ALARM)
				{
					// ALARM and MEMO store an absolute moment: start 10:00 with 15 minutes gives a
					// target of 09:45, which the reverse conversion reads back as 15.
					calItem.AlarmType = "Target";
					calItem.AlarmTargetDate = dtStart.AddMinutes(-iAlarmMinutes);
				}
				else if ((alarmType == EnumProfileAlarmTimeType.REMINDER) || (alarmType == EnumProfileAlarmTimeType.NOTIFICATION))
				{
					if (calItem.CalendarType == CalendarEnumType.APPOINTMENT)
					{
						string sType = string.Empty;
						int iValue = 0;
						// REMINDER and NOTIFICATION store a unit and count, for example 1440
						// becomes ("Day", 1); the private overload's return value is ignored
						// because it is always true.
						ConvertOutlookAlarm2PhoneAlarm(iAlarmMinutes, out sType, out iValue);
						calItem.AlarmType = sType;
						calItem.AlarmMinutes = iValue;
					}
				}
				else if (alarmType == EnumProfileAlarmTimeType.MEMO)
				{
					DateTime dtAlarm =  dtStart.AddMinutes(-iAlarmMinutes);
					calItem.AlarmType = "Target";
					calItem.AlarmTargetDate = dtAlarm;
				}
				else if (alarmType == EnumProfileAlarmTimeType.SOS)
				{
					// SOS splits the alarm moment into whole calendar days before the start plus a
					// time of day. For example, start 3 May 10:00 with 960 minutes gives 2 May
					// 18:00 and a value of 1. The reverse conversion uses only the time part of
					// AlarmBeforeTargetTime.
					DateTime dt = dtStart.AddMinutes(-iAlarmMinutes);
					calItem.AlarmType = "BeforeTarget";
					// Subtracting midnights counts date changes rather than 24-hour periods: 960
					// minutes back from 10:00 spans less than a day but crosses one date, so the
					// value is 1.
					TimeSpan ts1 = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day) - new DateTime(dt.Year, dt.Month, dt.Day);
					calItem.AlarmBeforeTargetValue = (int)ts1.TotalDays;
					calItem.AlarmBeforeTargetTime = dt;
					calItem.AlarmTargetDate = dt;
				}

			}

			else if (calItem.CalendarType == CalendarEnumType.TODO)
			{
				DateTime dtAlarm = dtStart.AddMinutes(-iAlarmMinutes);
				calItem.AlarmType = "Time";
				calItem.AlarmTargetDate = dtAlarm;
			}
			return true;
		}
		/******************* Convert Alarm Setting Done ********************/


		/******************* Convert Status Begin ********************/
		//Convert Clean Phone Status to Outlook Status
		public static OlBusyStatus ConvertStatusPhone2Outlook(string sStatus)
		{
			OlBusyStatus status = OlBusyStatus.olFree;
			switch (sStatus)
			{
				case "Tentative":
					status = OlBusyStatus.olTentative;
					break;
				case "Busy":
					status = OlBusyStatus.olBusy;
					break;
				case "OutofOffice":
					status = OlBusyStatus.olOutOfOffice;
					break;
				default:
					status = OlBusyStatus.olFree;
					break;
			}
			return status;
		}

		//Convert Outlook Status to Clean Phone Status
		public static string ConvertStatusOutlook2Phone(OlBusyStatus enStatus)
		{
			string sStatus = "Free";
			switch (enStatus)
			{
				case OlBusyStatus.olTentative:
					sStatus = "Tentative";
					break;
				case OlBusyStatus.olBusy:
					sStatus = "Busy";
					break;
				case OlBusyStatus.olOutOfOffice:
					sStatus = "OutofOffice";
					break;
				default:
					sStatus = "Free";
					break;
			}

			return sStatus;

		}

		//Convert Clean Phone Sensitive to Outlook Sensitive
		public static OlSensitivity ConvertSensitivePhone2Outlook(string sStatus)
		{
			OlSensitivity status = OlSensitivity.olNormal;
			switch (sStatus)
			{
				case "Personal":
					status = OlSensitivity.olPersonal;
					break;
				case "Private":
					status = OlSensitivity.olPrivate;
					break;
				case "Confidential":
					status = OlSensitivity.olConfidential;
					break;
				default:
					status = OlSensitivity.olNormal;
					break;
			}
			return status;
		}

		//Convert Outlook Sensitive to Clean Phone Status
		public static string ConvertSensitiveOutlook2Phone(OlSensitivity enSensitive)
		{
			string sSensitive = "Normal";
			switch (enSensitive)
			{
				case OlSensitivity.olPersonal:
					sSensitive = "Personal";
					break;
				case OlSensitivity.olPrivate:
					sSensitive = "Private";
					break;
				case OlSensitivity.olConfidential:
					sSensitive = "Confidential";
					break;
				default:
					sSensitive = "Normal";
					break;
			}
			return sSensitive;
		}

		//Convert Clean Phone Importance to Outlook Importance
		public static OlImportance ConvertImportancePhone2Outlook(PriorityEnumType enPriority)
		{
			OlImportance iImpo = OlImportance.olImportanceNormal;
			switch (enPriority)
			{
				case PriorityEnumType.High:
					iImpo = OlImportance.olImportanceHigh;
					break;
				case PriorityEnumType.Normal:
					iImpo = OlImportance.olImportanceNormal;
					break;
				case PriorityEnumType.Low:
					iImpo = OlImportance.olImportanceLow;
					break;
				default:
					iImpo = OlImportance.olImportanceNormal;
					break;
			}
			return iImpo;
		}

		//Convert Outlook Importance to Clean Phone Status
		public static PriorityEnumType ConvertImportanceOutlook2Phone(OlImportance enImportance)
		{
			PriorityEnumType enPriority = PriorityEnumType.Normal;
			switch (enImportance)
			{
				case OlImportance.olImportanceHigh:
					enPriority = PriorityEnumType.High;
					break;
				case OlImportance.olImportanceNormal:
					enPriority = PriorityEnumType.Normal;
					break;
				case OlImportance.olImportanceLow:
					enPriority = PriorityEnumType.Low;
					break;
				default:
					enPriority = PriorityEnumType.Normal;
					break;
			}
			return enPriority;
		}

		//Convert Clean Phone Status to Outlook Status
		public static OlTaskStatus ConvertTaskStatusPhone2Outlook(string sDoneStatus)
		{
			OlTaskStatus status = OlTaskStatus.olTaskComplete;
			switch (sDoneStatus)
			{
				case "Undone":
					status = OlTaskStatus.olTaskInProgress;
					break;
				case "Done":
					status = OlTaskStatus.olTaskComplete;
					break;
				case "Cancel":
					status = OlTaskStatus.olTaskComplete;
					break;
				case "Delay":
					status = OlTaskStatus.olTaskDeferred;
					break;
				default:
					status = OlTaskStatus.olTaskComplete;
					break;
			}
			return status;
		}

		//Convert Outlook Status to Clean Phone Status
		public static string ConvertTaskStatusOutlook2Phone(OlTaskStatus enTaskStatus)
		{
			string sStatus = "Done";
			switch (enTaskStatus)
			{
				case OlTaskStatus.olTaskInProgress:
					sStatus = "Undone";
					break;
				case OlTaskStatus.olTaskComplete:
					sStatus = "Done";
					break;
				case OlTaskStatus.olTaskDeferred:
					sStatus = "Delay";
					break;
				case OlTaskStatus.olTaskNotStarted:
					sStatus = "Undone";
					break;
				case OlTaskStatus.olTaskWaiting:
					sStatus = "Undone";
					break;
				default:
					sStatus = "Done";
					break;
			}

			return sStatus;

		}
		/******************* Convert Status Done ********************/

		/******************* Convert Recurrence Infomation Begin ********************/
		public static bool ConvertRecurrencePhone2Outlook(CalendarItem calendar, AppointmentItem appt)
		{
			// An empty code or "0" means no recurrence and clears the Outlook pattern; any other
			// code fills the item's pattern through the private overload. The result is always
			// true.
			if (string.IsNullOrEmpty(calendar.RecurrenceType) || (calendar.RecurrenceType == "0"))
			{
				appt.ClearRecurrencePattern();
			}
			else
			{
				RecurrencePattern pattern = appt.GetRecurrencePattern();
				ConvertRecurrencePhone2Outlook(calendar, pattern);
			}

			return true;
		}
		public static bool ConvertRecurrencePhone2Outlook(CalendarItem calendar, TaskItem task)
		{
			// Same flow as the appointment overload, applied to a task's recurrence pattern.
			if (string.IsNullOrEmpty(calendar.RecurrenceType) || (calendar.RecurrenceType == "0"))
			{
				task.ClearRecurrencePattern();
			}
			else
			{
				RecurrencePattern pattern = task.GetRecurrencePattern();
				ConvertRecurrencePhone2Outlook(calendar, pattern);
			}

			return true;
		}
		/// <summary>
		/// Phone codes are "1" daily (flag 1 means weekdays), "2" weekly with day bits, "3" monthly
		/// on StartTime's day, "4" nth weekday of the month, "5" yearly on a date and "6" nth
		/// weekday of a year. After the type-specific fields, the start date, end condition and
		/// all-day duration are applied. An unknown code skips the switch but still runs those
		/// later steps.
		/// </summary>
		private static bool ConvertRecurrencePhone2Outlook(CalendarItem calendar, RecurrencePattern pattern)
		{
			if (string.IsNullOrEmpty(calendar.RecurrenceType) || (calendar.RecurrenceType == "0"))
				return false;
			switch (calendar.RecurrenceType)
			{
				case "1":
					if (calendar.RecurrenceFlag == 1)
					{
						// A weekday-only daily series is expressed as weekly with a Monday to
						// Friday mask, because the daily type here carries only an interval.
						pattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
						pattern.Interval = calendar.RecurrenceEvery;
						pattern.DayOfWeekMask = OlDaysOfWeek.olMonday | OlDaysOfWeek.olTuesday | OlDaysOfWeek.olWednesday
							| OlDaysOfWeek.olThursday | OlDaysOfWeek.olFriday;
					}
					else
					{
						pattern.RecurrenceType = OlRecurrenceType.olRecursDaily;
						pattern.Interval = calendar.RecurrenceEvery;
					}

					break;

				case "2":
					pattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
					pattern.Interval = calendar.RecurrenceEvery;
					OlDaysOfWeek dow = ConvertRecurrenceFlagPhone2Outlook(calendar.RecurrenceFlag);
					// A flag with no day bits gives 0, and the mask is then left as Outlook
					// already had it.
					if (dow != 0)
					{
						pattern.DayOfWeekMask = dow;
					}
					break;

				case "3":
					pattern.RecurrenceType = OlRecurrenceType.olRecursMonthly;
					pattern.Interval = calendar.RecurrenceEvery;
					pattern.DayOfMonth = calendar.StartTime.Day;
					break;

				case "4":
					pattern.RecurrenceType = OlRecurrenceType.olRecursMonthNth;
					pattern.Interval = calendar.RecurrenceEvery;
					// Instance and days come from one flag: bits 0x80 to 0x800 give the week
					// number and the low seven bits give the days. For example 0x0104 means the
					// second Tuesday.
					pattern.Instance = ConvertRecurrenceInstacePhone2Outlook(calendar.RecurrenceFlag);
					pattern.DayOfWeekMask = ConvertRecurrenceFlagPhone2Outlook(calendar.RecurrenceFlag);
					break;

				case "5":
					pattern.RecurrenceType = OlRecurrenceType.olRecursYearly;
					//Bug No.50627 Error about YEARLY Recurrence type
					//yearly event convert from phone to pc with each 2year
					//이 경우에 phone에서 가져간 값을 보면 RecurrenceEvery=2인 것을 확인할 수 있고, 해당 Cal_AppointmentInfo의 Interval=12인 것을 확인할 수 있습니다.
					//Oulook API에서는 두 값 모두 month 단위로 동작하는 것을 확인 할 수 있었으며 RecurrenceType이 YEARLY일때는 interval 12를  배수로 개수하도록 되어 있습니다
					//해당 이벤트 input값의 경우는 interval이 0인 경우입니다. Output값이 0이 되면 ERROR가 발생하게 됩니다
					try
					{
						// Outlook holds yearly intervals in months, so the pattern's existing
						// Interval is multiplied by the phone's year count, for example 12 × 2 =
						// 24 for every two years. If the assignment throws, as when
						// RecurrenceEvery is 0 and the product is 0, the interval falls back to
						// 12, meaning once a year.
						pattern.Interval = pattern.Interval * calendar.RecurrenceEvery;
					}
					catch
					{
						EvvinorLogger.Log("[SYNC] 예측할 수 없는 예외 일정이 발생함 = pattern.Interval이 1->12로 변경.");
						pattern.Interval = 12;
					}

					//Bug No.74580 - [CISQ][ EVVINOR PC sync][RC_Level ] Event [2] Modify Status of recursive monthly.
					try
					{
						// If Outlook rejects the month or day from StartTime, the exception is
						// logged and the pattern keeps whatever values it already had.
						pattern.MonthOfYear = calendar.StartTime.Month;
						pattern.DayOfMonth = calendar.StartTime.Day;
					}
					catch
					{
						EvvinorLogger.Log("[SYNC] 2월 29일 반복일 경우에 생기는 문제 처리.");
					}
					break;

				case "6":
					pattern.RecurrenceType = OlRecurrenceType.olRecursYearNth;

					//Bug No.50627 Error about YEARLY Recurrence type
					//yearly event convert from phone to pc with each 2year  
					//이 경우에 phone에서 가져간 값을 보면 RecurrenceEvery=2인 것을 확인할 수 있고, 해당 Cal_AppointmentInfo의 Interval=12인 것을 확인할 수 있습니다.
					//Oulook API에서는 두 값 모두 month 단위로 동작하는 것을 확인 할 수 있었으며 RecurrenceType이 YEARLY일때는 interval 12를  배수로 개수하도록 되어 있습니다
					//해당 이벤트 input값의 경우는 interval이 0인 경우입니다. Output값이 0이 되면 ERROR가 발생하게 됩니다
					try
					{
						// Same month-based interval scaling and fallback to 12 as the
						// yearly-by-date case.
						pattern.Interval = pattern.Interval * calendar.RecurrenceEvery;
					}
					catch
					{
						EvvinorLogger.Log("[SYNC] 예측할 수 없는 예외 일정이 발생함 = pattern.Interval이 1->12로 변경.");
						pattern.Interval = 12;
					}
					// Bug No.76140 - [PC Evvinor][ RC_Level ] Event [5]2 do not save when ending condition is set as "After"
					try
					{
						pattern.MonthOfYear = calendar.StartTime.Month;
					}
					catch
					{
						EvvinorLogger.Log("[SYNC] 2월 29일 반복일 경우에 생기는 문제 처리.");
					}

					// Decoded exactly as in code "4": the instance bit chooses the week and the
					// low bits choose the weekday.
					pattern.Instance = ConvertRecurrenceInstacePhone2Outlook(calendar.RecurrenceFlag);
					pattern.DayOfWeekMask = ConvertRecurrenceFlagPhone2Outlook(calendar.RecurrenceFlag);
					break;
			}

			// The start is copied only for dates before 4501-01-01; IsScheduleIncludeRange uses
			// that same date to mean "no end".
			if (calendar.StartTime < new DateTime(4501, 1, 1))
			{
				pattern.PatternStartDate = calendar.StartTime;
			}

			// "0" sets an end date, kept below year 4500 by GetOutlookMaxDate; "1" sets an
			// occurrence count; "2" sets no end. Any other value leaves the end condition as
			// Outlook had it.
			switch (calendar.RecurrenceExpireType)
			{
				case "0":
					pattern.PatternEndDate = GetOutlookMaxDate(calendar.RecurrenceExpireDate);
					break;
				case "1":
					pattern.Occurrences = calendar.RecurrenceExpireValue;
					break;
				case "2":
					pattern.NoEndDate = true;
					break;
			}

			if (calendar.IsAllDay)
			{
				// Duration is in minutes: whole days between start and end, times 1440, plus one
				// day. Start and end on the same day gives 1440, and an end two days later gives
				// 4320.
				pattern.Duration = ((calendar.EndTime - calendar.StartTime).Days * 1440) + 1440;
			}

			return true;

		}

		/// <summary>
		/// Dates in year 4500 or later are moved to year 4499 with the same month and day, for
		/// example 4501-03-15 becomes 4499-03-15. Earlier dates are returned unchanged.
		/// </summary>
		public static DateTime GetOutlookMaxDate(DateTime _date)
		{
			if (_date.Year >= 4500)
			{
				return new DateTime(4499, _date.Month, _date.Day);
			}
			return _date;
		}

		/// <summary>
		/// All recurrence fields are reset first, so a non-recurring item or a null pattern ends
		/// with code "0" and no values left over from an earlier sync. Expire type is only ever set
		/// to "2" (no end) or "0" (end date) here, never to the occurrence-count form "1".
		/// </summary>
		public static bool ConvertRecurrenceOutlook2Phone(bool bIsRecurring, RecurrencePattern pattern, CalendarItem calendar)
		{
			calendar.RecurrenceEvery = 0;
			calendar.RecurrenceEveryDate = DateTime.MinValue;
			calendar.RecurrenceExpireDate = DateTime.MinValue;
			calendar.RecurrenceExpireType = "0";
			calendar.RecurrenceExpireValue = 0;
			calendar.RecurrenceFlag = 0;
			calendar.RecurrenceStartDate = DateTime.MinValue;
			calendar.RecurrenceType = "0";

			if ((!bIsRecurring) || (pattern == null))
			{
				calendar.RecurrenceType = "0";
			}
			else
			{
				int iInstance;
				int iFlag;
				switch (pattern.RecurrenceType)
				{
					case OlRecurrenceType.olRecursDaily:
						calendar.RecurrenceType = "1";
						// A daily pattern sets Every and Flag only when no day mask is present;
						// otherwise only the code "1" is written and Every stays 0 from the reset.
						if (pattern.DayOfWeekMask == 0)
						{
							calendar.RecurrenceEvery = pattern.Interval;
							calendar.RecurrenceFlag = 0;
						}
						break;

					case OlRecurrenceType.olRecursMonthly:
						calendar.RecurrenceType = "3";
						calendar.RecurrenceEvery = pattern.Interval;
						break;

					case OlRecurrenceType.olRecursMonthNth:
						calendar.RecurrenceType = "4";
						calendar.RecurrenceEvery = pattern.Interval;
						iInstance = ConvertRecurrenceInstaceOutlook2Phone(pattern.Instance);
						iFlag = ConvertRecurrenceFlagOutlook2Phone(pattern.DayOfWeekMask);
						calendar.RecurrenceFlag = iInstance | iFlag;
						break;

					case OlRecurrenceType.olRecursWeekly:
						// A weekly pattern with Interval 0 and some days set is read back as the
						// phone weekday-daily form: code "1", Every 1, Flag 1.
						if ((pattern.Interval == 0) && (pattern.DayOfWeekMask != 0))
						{
							calendar.RecurrenceType = "1";
							calendar.RecurrenceEvery = 1;
							calendar.RecurrenceFlag = 1;//MON ~FRI
						}
						else
						{
							calendar.RecurrenceType = "2";
							calendar.RecurrenceEvery = pattern.Interval;
							calendar.RecurrenceFlag = ConvertRecurrenceFlagOutlook2Phone(pattern.DayOfWeekMask);
						}
						break;

					case OlRecurrenceType.olRecursYearly:
						calendar.RecurrenceType = "5";
						// Months are converted back to years by integer division, so 24 gives 2.
						calendar.RecurrenceEvery = pattern.Interval / 12;
						break;

					case OlRecurrenceType.olRecursYearNth:
						calendar.RecurrenceType = "6";
						calendar.RecurrenceEvery = pattern.Interval / 12;
						iInstance = ConvertRecurrenceInstaceOutlook2Phone(pattern.Instance);
						iFlag = ConvertRecurrenceFlagOutlook2Phone(pattern.DayOfWeekMask);
						calendar.RecurrenceFlag = iInstance | iFlag;
						break;
				}

				calendar.RecurrenceStartDate = pattern.PatternStartDate;
				if (pattern.NoEndDate)
				{
					calendar.RecurrenceExpireType = "2";
				}
				else
				{
					calendar.RecurrenceExpireType = "0";
					calendar.RecurrenceExpireDate = pattern.PatternEndDate;
				}
			}

			return true;
		}

		/// <summary>
		/// Each day gets one bit in week order, from Sunday 0x01 to Saturday 0x40. For example
		/// Monday, Wednesday and Friday give 0x02 | 0x08 | 0x20 = 0x2A. Higher bits are left free
		/// for the instance value.
		/// </summary>
		private static int ConvertRecurrenceFlagOutlook2Phone(OlDaysOfWeek enMask)
		{
			int iFlag = 0;
			if ((enMask & OlDaysOfWeek.olSunday) == OlDaysOfWeek.olSunday)
				iFlag |= 0x0001;
			if ((enMask & OlDaysOfWeek.olMonday) == OlDaysOfWeek.olMonday)
				iFlag |= 0x0002;
			if ((enMask & OlDaysOfWeek.olTuesday) == OlDaysOfWeek.olTuesday)
				iFlag |= 0x0004;
			if ((enMask & OlDaysOfWeek.olWednesday) == OlDaysOfWeek.olWednesday)
				iFlag |= 0x0008;
			if ((enMask & OlDaysOfWeek.olThursday) == OlDaysOfWeek.olThursday)
				iFlag |= 0x0010;
			if ((enMask & OlDaysOfWeek.olFriday) == OlDaysOfWeek.olFriday)
				iFlag |= 0x0020;
			if ((enMask & OlDaysOfWeek.olSaturday) == OlDaysOfWeek.olSaturday)
				iFlag |= 0x0040;

			return iFlag;
		}

		/// <summary>
		/// Only the low seven bits are read, so a combined instance-and-day flag can be passed in
		/// directly. A flag with no day bits returns 0.
		/// </summary>
		private static OlDaysOfWeek ConvertRecurrenceFlagPhone2Outlook(int iMask)
		{
			OlDaysOfWeek enMask = 0;
			if ((iMask & 0x0001) == 0x0001)
				enMask |= OlDaysOfWeek.olSunday;
			if ((iMask & 0x0002) == 0x0002)
				enMask |= OlDaysOfWeek.olMonday;
			if ((iMask & 0x0004) == 0x0004)
				enMask |= OlDaysOfWeek.olTuesday;
			if ((iMask & 0x0008) == 0x0008)
				enMask |= OlDaysOfWeek.olWednesday;
			if ((iMask & 0x0010) == 0x0010)
				enMask |= OlDaysOfWeek.olThursday;
			if ((iMask & 0x0020) == 0x0020)
				enMask |= OlDaysOfWeek.olFriday;
			if ((iMask & 0x0040) == 0x0040)
				enMask |= OlDaysOfWeek.olSaturday;
			return enMask;
		}

		/// <summary>
		/// Instance n from 1 to 5 becomes 0x80 shifted left n-1 times: 1 gives 0x80, 3 gives 0x200,
		/// 5 gives 0x800. Values outside 2 to 5, including 0, also give 0x80.
		/// </summary>
		private static int ConvertRecurrenceInstaceOutlook2Phone(int iInstance)
		{
			int iRt = 0x0080;
			if ((iInstance > 1) && (iInstance <= 5))
				iRt <<= (iInstance - 1);
			return iRt;
		}

		/// <summary>
		/// The lowest instance bit that is set decides the result, and a flag with none of 0x80 to
		/// 0x800 gives 0.
		/// </summary>
		private static int ConvertRecurrenceInstacePhone2Outlook(int iFlag)
		{
			int iInstance = 0;
			if ((iFlag & 0x0080) == 0x0080)
				iInstance = 1;
			else if ((iFlag & 0x0100) == 0x0100)
				iInstance = 2;
			else if ((iFlag & 0x0200) == 0x0200)
				iInstance = 3;
			else if ((iFlag & 0x0400) == 0x0400)
				iInstance = 4;
			else if ((iFlag & 0x0800) == 0x0800)
				iInstance = 5;
			return iInstance;
		}
		/******************* Convert Recurrence Infomation Done ********************/


		public static string MakeAccountString2FolderName(string sAccount)
		{
			string sFolder = string.Empty;
			//first : remove characters
			sFolder = sAccount.Replace("@", "_");
			sFolder = sFolder.Replace(";", "_");
			sFolder = sFolder.Replace(":", "_");
			sFolder = sFolder.Replace("\\", "_");
			sFolder = sFolder.Replace("*", "_");

			return sFolder;
		}

		public static void DebugPrint(string msg, SYNC_TYPE type)
		{
			try
			{
				// The true argument captures file and line information, which appears only when
				// symbol files are available; otherwise the line is 0 and the file name comes back
				// empty.
				System.Diagnostics.StackTrace stackTrack = new System.Diagnostics.StackTrace(true);
				// Frame 0 is this method and frame 1 is its direct caller, so index 2 reports the
				// caller's caller. If the stack is shallower, GetFrame returns null and the catch
				// block logs the resulting exception.
				System.Diagnostics.StackFrame stackframe = stackTrack.GetFrame(2);  //상위 콜 스택 정보 접근
				int lineno = stackframe.GetFileLineNumber();
				string funcName = stackframe.GetMethod().Name;
				//스택 프레임 접근
				string FileName = GetFileName(stackframe.GetFileName());
				EvvinorLogger.Log("[SYNC_" + type.ToString() + "] " + string.Format("<{0} / {1} / {2}> ", FileName, funcName, lineno) + msg);     //긴 파일의 경우 라인 정보가 필요한 예제
			}
			catch (System.Exception e)
			{
				EvvinorLogger.Log("[SYNC] DebugPrint error : " + e.ToString());
			}
		}

		public static string GetFileName(string path)
		{
			try
			{
				if ((path != null) && (path != ""))
				{
					// Keeps the text after the last backslash. A path with no backslash is
					// returned whole, because LastIndexOf gives -1 and the substring then starts
					// at 0.
					return path.Substring(path.LastIndexOf("\\") + 1);
				}
				else
				{
					return "";
				}
			}
			catch
			{
				return "";
			}

		}

		/// <summary>
		/// Turns comma-separated column definitions into bare names, preceded by "ID" and "SUID".
		/// For example "NAME TEXT,\r\n AGE INT" gives {"ID","SUID","NAME","AGE"}. Null input
		/// returns null, and the array is always two longer than the number of comma-separated
		/// entries.
		/// </summary>
		public static string[] MakeSchemaArray(string schema)
		{
			if (schema == null)
				return null;

			string[] arr = null;

			char[] separator = new char[] { ',' };
			//(문자열)\r == 그냥 data(string)안에 \r 또는 \n 또는 \r\n이 들어간다
			//(문자열)\t == 그냥 data(string)안에 \t
			//하지만 C#으로 된 string \r은 \r도 명령어로 먹지만 vs2010에서 진행하는 operation으로 \r 는 \r 자체가 data(string)이 된다
			schema = schema.Replace(",\r\n", ",");
			schema = schema.Replace(", \r\n", ",");
			schema = schema.Replace(",\r\r\n", ",");
			schema = schema.Replace(", \r\r\n", ",");
			schema = schema.Replace(",\t\r\n", ",");
			schema = schema.Replace(", \t\r\n", ",");
			// The replacement order matters: comma line-break forms are collapsed before tabs
			// become spaces and before a single space after each comma is dropped.
			schema = schema.Replace("\t", " ");

			//2013.10.08 remove~SELECT~, ~SELECT 2014.05.19 no space in ", ,type,signUp,instanceTaskType", 
			schema = schema.Replace(", ", ",");
			schema = schema.Replace("\r", "");
			schema = schema.TrimStart(new char[] { ' ' });
			string strSpace = " ";
			// The first pass replaces a single space with itself; each later pass collapses a run
			// of one more space, up to 20, into one space.
			for (int i = 0; i < 20; i++)
			{
				schema = schema.Replace(strSpace, " ");
				strSpace += " ";
			}

			string[] arr1 = schema.Split(separator);
			arr = new string[arr1.Length + 2];
			int n = 0;
			arr.SetValue("ID", n++);
			arr.SetValue("SUID", n++);
			foreach (string elem in arr1)
			{
				string[] arr2 = elem.Split(' ');
				// Keeps the text before the first space as the column name. An entry with no space
				// is kept whole, and an empty entry, such as one after a trailing comma, becomes
				// "".
				arr.SetValue(arr2[0], n++);
			}
			return arr;
		}

		public static string NormalizePhoneNumber(string sTelNumber)
		{
			if (string.IsNullOrEmpty(sTelNumber))
			{
				return string.Empty;
			}


			string sNew = sTelNumber;
			//white space
			sNew = System.Text.RegularExpressions.Regex.Replace(sNew, @"\s", "");

			return sNew;
		}

		public static string NormalizePhoneNumber(string sTelNumber, bool Chk)
		{
			if (Chk)
			{
				if (string.IsNullOrEmpty(sTelNumber))
				{
					return string.Empty;
				}
				else
				{
					string sNew = sTelNumber;
					// With Chk set, only digits, '+', '*' and '#' remain, so "(02) 123-4567"
					// becomes "021234567"; .NET \d also matches decimal digits from other scripts.
					sNew = System.Text.RegularExpressions.Regex.Replace(sNew, @"[^+*#\d]", "");

					return sNew;
				}

			}
			else
			{
				return NormalizePhoneNumber(sTelNumber);
			}
		}

		public static string SimpleString(string OrgStr)
		{
			try
			{
				if ((OrgStr != null) && (OrgStr != ""))
				{
					// In the verbatim pattern, \\r, \\n and \\t match a literal backslash followed
					// by a letter, and the last \\ matches any remaining backslash. Real
					// whitespace is then removed, so the characters a\nb c give "abc". Null or
					// empty input is returned unchanged.
					string rtnStr = System.Text.RegularExpressions.Regex.Replace(OrgStr, @"\\r|\\n|\\t|\\", "");
					rtnStr = System.Text.RegularExpressions.Regex.Replace(rtnStr, @"\s", "");
					return rtnStr;
				}
				else
				{
					return OrgStr;
				}
			}
			catch
			{
				return OrgStr;
			}
		}

		public static string AddHypenNumber(string strNumber)
		{
			// The language is cached only when it is "ko-KR", so for other cultures the registry
			// is read again on every call and the number is returned unchanged.
			if (_sInstallLanguage == string.Empty)
			{
				string installLanguage = RegistryManager.LanguageCulture;
				if (!string.IsNullOrEmpty(installLanguage) && installLanguage == "ko-KR")
				{
					_sInstallLanguage = installLanguage;
				}
			}
			if (_sInstallLanguage == "ko-KR")
			{
				return SetHypenNumber(strNumber);
			}
			else
			{
				//default intenationalNumber
				return strNumber;
			}
		}

		/// <summary>
		/// Hyphenates by digit count after removing existing hyphens and any leading '+': 7 digits
		/// give 3-4, 8 give 4-4, 9 give 2-3-4, 10 give 3-3-4 or 2-4-4, and 11 give 3-4-4. For
		/// example "01012345678" gives "010-1234-5678". Empty input returns "", and null throws at
		/// Length. Digits themselves are not checked.
		/// </summary>
		public static string SetHypenNumber(string strNumber)
		{
			if (strNumber.Length == 0) return "";

			// combile with C# version of EVVINOR app.
			if (strNumber.Contains("-"))
			{
				strNumber = strNumber.Replace("-", "");
			}

			int iPos = 0, iLength = strNumber.Length;
			string strRetNumber = "";

			//international num
			if (strNumber.Substring(0, 1) == "+")
			{
				// Skipping the '+' makes both the length switch and the substring offsets count
				// digits only; the '+' is written back by each "+" format.
				iPos = 1;
				iLength--;
			}
			//check domestic or not
			switch (iLength)
			{
				case 7:
					if (iPos != 0)
					{
						strRetNumber = String.Format("+{0}-{1}", strNumber.Substring(iPos, 3), strNumber.Substring(iPos + 3, 4));
					}
					else
					{
						strRetNumber = String.Format("{0}-{1}", strNumber.Substring(iPos, 3), strNumber.Substring(iPos + 3, 4));
					}
					break;
				case 8:
					if (iPos != 0)
					{
						strRetNumber = String.Format("+{0}-{1}", strNumber.Substring(iPos, 4), strNumber.Substring(iPos + 4, 4));
					}
					else
					{
						strRetNumber = String.Format("{0}-{1}", strNumber.Substring(iPos, 4), strNumber.Substring(iPos + 4, 4));
					}
					break;
				case 9:
					if (iPos != 0)
					{
						strRetNumber = String.Format("+{0}-{1}-{2}", strNumber.Substring(iPos, 2), strNumber.Substring(iPos + 2, 3), strNumber.Substring(iPos + 5, 4));
					}
					else
					{
						strRetNumber = String.Format("{0}-{1}-{2}", strNumber.Substring(iPos, 2), strNumber.Substring(iPos + 2, 3), strNumber.Substring(iPos + 5, 4));
					}
					break;
				case 10:
					// Ten digits starting "01" split 3-3-4, as in "0111234567" to "011-123-4567".
					// Those starting "02" split 2-4-4, as in "0212345678" to "02-1234-5678". All
					// others split 3-3-4.
					if (strNumber.Substring(iPos, 2) == "01")
					{
						if (iPos != 0)
						{
							strRetNumber = String.Format("+{0}-{1}-{2}", strNumber.Substring(iPos, 3), strNumber.Substring(iPos + 3, 3), strNumber.Substring(iPos + 6, 4));
						}
						else
						{
							strRetNumber = String.Format("{0}-{1}-{2}", strNumber.Substring(iPos, 3), strNumber.Substring(iPos + 3, 3), strNumber.Substring(iPos + 6, 4));
						}
					}
					else
					{
						if (iPos != 0)
						{
							if (strNumber.Substring(iPos, 1) == "0" && strNumber.Substring(iPos + 1, 1) == "2")
							{
								strRetNumber = String.Format("+{0}-{1}-{2}", strNumber.Substring(iPos, 2), strNumber.Substring(iPos + 2, 4), strNumber.Substring(iPos + 6, 4));
							}
							else
							{
								strRetNumber = String.Format("+{0}-{1}-{2}", strNumber.Substring(iPos, 3), strNumber.Substring(iPos + 3, 3), strNumber.Substring(iPos + 6, 4));
							}
						}
						else
						{
							if (strNumber.Substring(iPos, 1) == "0" && strNumber.Substring(iPos + 1, 1) == "2")
							{
								strRetNumber = String.Format("{0}-{1}-{2}", strNumber.Substring(iPos, 2), strNumber.Substring(iPos + 2, 4), strNumber.Substring(iPos + 6, 4));
							}
							else
							{
								strRetNumber = String.Format("{0}-{1}-{2}", strNumber.Substring(iPos, 3), strNumber.Substring(iPos + 3, 3), strNumber.Substring(iPos + 6, 4));
							}
						}
					}
					break;
				case 11:
					if (iPos != 0)
					{
						strRetNumber = String.Format("+{0}-{1}-{2}", strNumber.Substring(iPos, 3), strNumber.Substring(iPos + 3, 4), strNumber.Substring(iPos + 7, 4));
					}
					else
					{
						strRetNumber = String.Format("{0}-{1}-{2}", strNumber.Substring(iPos, 3), strNumber.Substring(iPos + 3, 4), strNumber.Substring(iPos + 7, 4));
					}
					break;
				default:
					// Other lengths are returned with hyphens already removed and any '+' kept.
					strRetNumber = strNumber;
					break;
			}

			return strRetNumber;
		}

		/// <summary>
		/// Set once by GetRecurrenceEndDate after it creates outlook_helper and folder; from then
		/// on both are reused for the rest of the process.
		/// </summary>
		private static bool _IsOutlook_HelperSet = false;
		private static OutlookProvider_Helper outlook_helper;
		private static MAPIFolder folder;
		/// <summary>
		/// Stays empty until AddHypenNumber reads "ko-KR"; because it is public, setting it to
		/// "ko-KR" directly turns hyphenation on.
		/// </summary>
		public static string _sInstallLanguage = string.Empty;

		/// <summary>
		/// Used by TryGetReplicaId so deserialization resolves only System.Guid; any other type
		/// name in the stream throws SerializationException.
		/// </summary>
		private sealed class ReplicaIdBinder : System.Runtime.Serialization.SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(Guid).FullName)
					return typeof(Guid);
				throw new System.Runtime.Serialization.SerializationException("Unexpected type in replica file: " + typeName);
			}
		}

		/// <summary>
		/// Reads the Guid stored by SetReplicaId. A missing file returns Guid.Empty and false.
		/// Errors from opening or deserializing propagate, and the stream is closed in finally
		/// either way.
		/// </summary>
		public static bool TryGetReplicaId(string folderUri, out Guid replicaId)
		{
			string fileUri = Path.Combine(folderUri, "Replica.Sync");

			if (!File.Exists(fileUri))
			{
				replicaId = Guid.Empty;
				return false;
			}

			FileStream s = new FileStream(fileUri, FileMode.Open);

			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			formatter.Binder = new ReplicaIdBinder();
			try
			{
				replicaId = (Guid)formatter.Deserialize(s);
			}
			finally
			{
				s.Close();
			}
			return true;
		}

		public static void SetReplicaId(string folderUri, Guid replicaId)
		{
			//Directory should be exist - confirmed
			Directory.CreateDirectory(folderUri);

			// Directory.CreateDirectory does nothing if the folder exists. OpenOrCreate writes
			// from the start of an existing file without truncating it.
			FileStream s = new FileStream(Path.Combine(folderUri, "Replica.Sync"), FileMode.OpenOrCreate);
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			try
			{
				formatter.Serialize(s, replicaId);
			}
			finally
			{
				s.Close();
			}

		}

		/// <summary>
		/// Walks both dictionaries in step by enumeration position, so entries are paired by order,
		/// not by key. Source values that are non-empty while the paired target is empty are
		/// collected. A pair where both values are non-empty but different returns null, meaning no
		/// merge. For example source {A:"x",B:"y"} with target {A:"",B:"y"} gives {A:"x"}.
		/// </summary>
		public static Dictionary<string, string> GetMergeItemSource2Target(Dictionary<string, string> dataSource, Dictionary<string, string> dataTarget)
		{
			Dictionary<string, string> retDiff = new Dictionary<string, string>();

			var sourceEnum = dataSource.GetEnumerator();
			var targetEnum = dataTarget.GetEnumerator();

			while (sourceEnum.MoveNext())
			{
				targetEnum.MoveNext();
				if (targetEnum.Current.Value != sourceEnum.Current.Value)
				{
					//not the same value..
					if (!string.IsNullOrEmpty(sourceEnum.Current.Value))
					{
						if (string.IsNullOrEmpty(targetEnum.Current.Value))
						{
							retDiff.Add(sourceEnum.Current.Key, sourceEnum.Current.Value);
						}
						else
						{
							//not null(empty)
							//can't merge... some issue
							return null;
						}

					}
					//empty => dont need to care..
				}
			}

			//can merge..
			return retDiff;
		}

		/// <summary>
		/// Works out the item's effective end, then tests it for overlap with the sync range.
		/// Non-recurring items use EndTime. Count-limited series ("1") ask Outlook for the end
		/// date. Open-ended series ("2") use 4501-01-01 as a far-future end. Any other expire type
		/// uses RecurrenceExpireDate.
		/// </summary>
		public static bool IsScheduleIncludeRange(DateTime dtSyncRangeStart, DateTime dtSyncRangeEnd, CalendarItem calItem)
		{
			DateTime dtCalStart = calItem.StartTime;
			DateTime dtCalEnd = DateTime.MinValue;
			if (string.IsNullOrEmpty(calItem.RecurrenceType) || calItem.RecurrenceType == "0")
			{
				dtCalEnd = calItem.EndTime;
			}
			else
			{
				if (calItem.RecurrenceExpireType == "1")
				{
					dtCalEnd = GetRecurrenceEndDate(calItem);
				}
				else if (calItem.RecurrenceExpireType == "2")
				{
					dtCalEnd = new DateTime(4501, 1, 1);
				}
				else
				{
					dtCalEnd = calItem.RecurrenceExpireDate;
				}
			}

			return IsScheduleIncludeRange(dtSyncRangeStart, dtSyncRangeEnd, dtCalStart, dtCalEnd);

		}

		/// <summary>
		/// Builds a temporary appointment in the default calendar folder and applies the recurrence
		/// to it, then reads the end date Outlook derives; Save is never called. The first call
		/// creates the shared helper and folder.
		/// </summary>
		public static DateTime GetRecurrenceEndDate(CalendarItem calItem)
		{
			if (!_IsOutlook_HelperSet)
			{
				outlook_helper = new OutlookProvider_Helper();
				folder = outlook_helper.GetNS().GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
				_IsOutlook_HelperSet = true;
			}
			AppointmentItem item = (AppointmentItem)folder.Items.Add(OlItemType.olAppointmentItem);
			item.Start = calItem.StartTime;
			item.End = calItem.EndTime;
			RecurrencePattern pattern = item.GetRecurrencePattern();
			ConvertRecurrencePhone2Outlook(calItem, pattern);
			// Setting Occurrences makes Outlook compute PatternEndDate; for example, a daily
			// series starting 1 May with 5 occurrences ends 5 May.
			pattern.Occurrences = calItem.RecurrenceExpireValue;
			return pattern.PatternEndDate;
		}

		/// <summary>
		/// Bounds are inclusive. True when the start is in the range, the end is in the range, or
		/// the item spans the whole range; for a start not after the end, this equals any overlap.
		/// With a range of 1 to 31 May, an item from 20 April to 3 May is true, while 1 to 30 April
		/// is false.
		/// </summary>
		public static bool IsScheduleIncludeRange(DateTime dtSyncRangeStart, DateTime dtSyncRangeEnd, DateTime dtCalStart, DateTime dtCalEnd)
		{
			if (dtCalStart >= dtSyncRangeStart && dtCalStart <= dtSyncRangeEnd)
			{
				return true;
			}
			//2012.02.02 Bug No.48299 - [CISQ][7.1continuity][2.5to7.0O_Phone] Sync once stops when an event which is recurrent every day is met
			else if (dtCalEnd >= dtSyncRangeStart && dtCalEnd <= dtSyncRangeEnd)
			{
				return true;
			}
			else if (dtCalStart < dtSyncRangeStart && dtCalEnd > dtSyncRangeEnd)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Pairs entries by enumeration position and compares values after removing spaces, so "010
		/// 1234" and "0101234" count as equal. Null is treated as empty. Each change is reported
		/// under the new entry's key with the new value, so a cleared field appears as key to "".
		/// </summary>
		public static Dictionary<string, string> GetDataDiff(Dictionary<string, string> oldData, Dictionary<string, string> newData)
		{
			Dictionary<string, string> retDiff = new Dictionary<string, string>();

			var newEnum = newData.GetEnumerator();
			var oldEnum = oldData.GetEnumerator();

			while (newEnum.MoveNext())
			{
				oldEnum.MoveNext();

				string column = !string.IsNullOrEmpty(newEnum.Current.Key) ? newEnum.Current.Key : string.Empty;
				string valueNew = !string.IsNullOrEmpty(newEnum.Current.Value) ? newEnum.Current.Value : string.Empty;
				string valueOld = !string.IsNullOrEmpty(oldEnum.Current.Value) ? oldEnum.Current.Value : string.Empty;

				if (valueNew.Replace(" ", "") != valueOld.Replace(" ", ""))
				{
					//empty => dont need to care..
					if (string.IsNullOrEmpty(valueNew) == false || string.IsNullOrEmpty(valueOld) == false)
					{
						retDiff.Add(column, valueNew);
					}
				}
			}
			//can merge..
			return retDiff;
		}
		/// <summary>
		/// Both null and empty give "", so callers never receive null.
		/// </summary>
		public static string CheckNullString(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return "";
			}
			return value;
		}

		/// <summary>
		/// Removes every character in Path.GetInvalidFileNameChars, one occurrence per pass, with
		/// at most as many passes as the original length. For example "a/b:c" gives "abc". Null or
		/// empty input returns string.Empty.
		/// </summary>
		public static string CheckillegalCharacter(string strSource)
		{
			if (string.IsNullOrEmpty(strSource))
				return string.Empty;

			char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
			foreach (char invalidChar in invalidChars)
			{
				if (strSource.IndexOf(invalidChar) > -1)
				{
					int len = strSource.Length;
					for (int i = len - 1; i >= 0; i--)
					{
						int index = strSource.IndexOf(invalidChar);
						if (index > -1)
						{
							strSource = strSource.Remove(index, 1);
						}
					}
				}
			}
			return strSource;
		}

		/// <summary>
		/// The list is created or cleared first, so even when false is returned the caller gets an
		/// empty, non-null list. Entries are split on commas, empty ones skipped and leading spaces
		/// trimmed, so "Work, Home,,X" gives ["Work","Home","X"]. The emptiness check comes before
		/// trimming, so an entry of only spaces is added as "".
		/// </summary>
		public static bool GetCategoryArray(string sCategories, ref List<string> lstCategory)
		{
			string source = sCategories;

			if (lstCategory == null)
			{
				lstCategory = new List<string>();
			}
			else
			{
				lstCategory.Clear();
			}

			if (string.IsNullOrEmpty(sCategories))
				return false;

			string[] arrCate = source.Split(new char[] { ',' });
			for (int i = 0; i < arrCate.Length; i++)
			{
				if (!string.IsNullOrEmpty(arrCate[i]))
					lstCategory.Add(arrCate[i].TrimStart(new char[] { ' ' }));
			}

			return true;
		}

		/// <summary>
		/// Null names become empty and the two parts are joined with no separator. Under
		/// "DOMESTIC", the order is last then first when either name starts with a character
		/// GetHangulCategory accepts, otherwise first then last. Every other template uses last
		/// then first. A null profile throws when GuiTemplate is read.
		/// </summary>
		public static string MakeMataDataName(string lastName, string firstName, PhonebookProfile _pbProfile)
		{
			if (lastName == null)
			{
				lastName = string.Empty;
			}

			if (firstName == null)
			{
				firstName = string.Empty;
			}

			string sGuiTemplate = _pbProfile.GuiTemplate;

			switch (sGuiTemplate)
			{
				case "DOMESTIC": //Korea
					if (GetHangulCategory(firstName) || GetHangulCategory(lastName))
					{
						return lastName + firstName;
					}

					return firstName + lastName;
				default:
					return lastName + firstName;
			}
		}

		/// <summary>
		/// Only the first character is tested. The ranges together accept U+3040 to U+9FFF and
		/// U+AC00 to U+D7AF, so a name starting with a Latin letter gives false, and null or empty
		/// also gives false.
		/// </summary>
		public static bool GetHangulCategory(string firstName)
		{
			if (string.IsNullOrEmpty(firstName))
			{
				return false;
			}

			char igch = firstName[0];
			// Hangul jamol
			if (((igch >= '\uac00') && (igch <= '\ud7af')) || ((igch >= '\u3130') && (igch <= '\u318f')))
			{
				return true;
			}

			// Hanja
			if (((igch >= '\u4e00') && (igch <= '\u9fff')) || ((igch >= '\u30a0') && (igch <= '\u30ff')))
			{
				return true;
			}

			// Japanese Hiragana/katakana         
			if (((igch >= '\u3040') && (igch <= '\u9fff')) || ((igch >= '\u31f0') && (igch <= '\u31ff')))
			{
				return true;
			}

			return false;
		}
	}
}
