/*
 * Parses a card scan reply whose integer "result" decides what else is read. Result 1 reads an
 * error message, 3 reads card data from the nested "ev3" object, and 2 reads nothing more. Any
 * other value, and any parse failure, becomes a UserFacingException with the cannot-parse message
 * after the cause is logged.
 */
namespace Codec
{
	using System;
	using App.Server;
	
	internal class CardScanResult
	{
		public const int ResultFailed = 1;
		public const int ResultSucceeded   = 2;
		public const int ResultWithData = 3;

		public int Result;
		public string CardString;
		public string ErrorMessage;
		public CreateAppRequest Card;

		public CardScanResult(string jsonString)
		{
			try
			{
				SimpleJson.JsonObject jo = (SimpleJson.JsonObject) SimpleJson.SimpleJson.DeserializeObject(jsonString);
				
				this.Result = jo.GetInt("result", false, -1);
				if (this.Result == ResultFailed)
				{
					this.ErrorMessage = jo.GetString("errmsg", false);
				}
				else if (this.Result == ResultWithData)
				{
					SimpleJson.JsonObject jo_iors = (SimpleJson.JsonObject) jo["ev3"];
					
					this.Card = new CreateAppRequest();
					this.Card.AppId = jo_iors.GetUint("appID", false);
					this.Card.AppKey = jo_iors.GetBase64("secret");
					this.Card.AppIdBytes = jo_iors.GetBase64("uid12");
					this.Card.FileSettings = jo_iors.GetBase64("metadata");
				}
				else if (this.Result != ResultSucceeded)
				{
					// This throw is inside the try, so the catch below logs it as well and
					// rethrows an exception with the same message.
					Nordevel.SupportLog.log("unsupported CardScanResponse type " + this.Result.ToString());
					throw new UserFacingException(Nordevel.I18N._T("cannotParseServerResponse"));
				}
			}
			catch (Exception ex)
			{
				Nordevel.SupportLog.log(ex);
				throw new UserFacingException(Nordevel.I18N._T("cannotParseServerResponse"));
			}
		}
	}
}
