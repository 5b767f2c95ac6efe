using Codec;
using Nordevel;
using SimpleJson;
using System;
using System.Collections.Generic;

namespace App.Server
{
	/// <summary>
	/// The lock service's plan for a battery lock: the names of the lock calls to carry out, in
	/// order, from a JSON reply {"steps": [...]}.
	/// </summary>
	public class ConfigPlan
	{
		public List<string> Steps = new List<string>();

		public static ConfigPlan Parse(string json)
		{
			ConfigPlan plan = new ConfigPlan();
			SupportLog.log(json, true, false);
			try
			{
				JsonObject root = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(json);
				foreach (object step in (JsonArray)root["steps"])
				{
					plan.Steps.Add((string)step);
				}
				return plan;
			}
			catch (Exception ex)
			{
				SupportLog.log(ex);
				throw new UserFacingException(I18N._T("cannotParseServerResponse"));
			}
		}
	}
}
