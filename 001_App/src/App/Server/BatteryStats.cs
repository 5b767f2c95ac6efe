/*
 * Converts a JSON reply holding battery statistics into a BatteryStats object by reading integer
 * fields by key and building a date from a three-element array. The raw text is logged first. Any
 * exception raised while parsing is logged and replaced by a localized UserFacingException, so
 * callers only see that one error type.
 */
using Codec;
using Nordevel;
using SimpleJson;
using System;

namespace App.Server
{
	public class BatteryStats
	{
		public const int StatusThree = 3;

		public const int StatusTwo = 2;

		public const int StatusOne = 1;

		public int OpeningsSinceBatteryChange;

		public int OpeningsRank;

		public DateTime LastChangeDateUtc;

		public int LastChangeRank;

		public int BatteryRank;

		public int BatteryMillivolts;

		public static BatteryStats Parse(string json)
		{
			BatteryStats stats = new BatteryStats();
			// Logging comes before the try, so the reply text is recorded even when parsing later
			// fails.
			SupportLog.log(json, true, false);
			try
			{
				JsonObject root = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(json);
				stats.BatteryRank = root.GetInt("batteryRank", false, -1);
				stats.OpeningsSinceBatteryChange = root.GetInt("openingsSinceBatteryChange", false, -1);
				stats.OpeningsRank = root.GetInt("openingsRank", false, -1);
				stats.LastChangeRank = root.GetInt("lastChangeRank", false, -1);
				stats.BatteryMillivolts = root.GetInt("batteryMillivolts", false, -1);
				// The date must be an array read as year, month, day at indexes 0 to 2; a missing
				// key, a non-array value or an invalid date such as month 13 throws and ends in
				// the catch below.
				JsonArray dateParts = (JsonArray)root["lastChangeDateUTC"];
				int year = dateParts.GetInt(0);
				int month = dateParts.GetInt(1);
				int day = dateParts.GetInt(2);
				// The time of day is fixed at midnight and the kind is set to UTC, so only the
				// calendar day carries information.
				stats.LastChangeDateUtc = new DateTime(year, month, day, 0, 0, 0, 0, DateTimeKind.Utc);
				return stats;
			}
			catch (Exception ex)
			{
				SupportLog.log(ex);
				throw new UserFacingException(I18N._T("cannotParseServerResponse"));
			}
		}
	}
}
