using Codec;
using NordeVel.KeyApi;

namespace App.Server.Faults {
/// <summary>
/// A worker that opens its own ServerSession and answers its prompts.
/// </summary>
internal interface IServerSessionHost : IEventWaiter {
}

}
