/*
 * Carries one event posted to the worker; Type drives handling, and the other fields hold that
 * type's payload.
 */
namespace Codec
{
	public class AppEvent
	{
		public Category Type;
		public string Code;
		public string Token;
		public bool Confirmed;
		public string Data;
		public string Extra;
		public string Text;
		public System.DateTime Timestamp;
		public bool IsHandled;
		
		public AppEvent(Category type)
		{
			this.Type = type;
		}
	}
}
