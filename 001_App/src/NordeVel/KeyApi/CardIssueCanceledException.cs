/*
 * An HttpStatusException with fixed placeholder values and status -1, raised when card issuing is
 * called off.
 */
namespace NordeVel.KeyApi
{
	using App.Credentials;
	
	internal class CardIssueCanceledException : HttpStatusException
	{
		public CardIssueCanceledException() : base("NA", "card-issue-canceled", -1)
		{
		}
	}
}
