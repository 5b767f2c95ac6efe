/*
 * Parses a JSON object string into a card's display ID, type and description.
 */
namespace Codec
{
	internal class CardInfo
	{
		public string DisplayId;
		public string Description;
		public string CardType;

		public CardInfo(string jsonString)
		{
			SimpleJson.JsonObject jo = (SimpleJson.JsonObject) SimpleJson.SimpleJson.DeserializeObject(jsonString);
			this.DisplayId = jo.GetString("displayID", false);
			this.CardType      = jo.GetString("type", false);
			this.Description = jo.GetString("description", false);
		}
	}
}
