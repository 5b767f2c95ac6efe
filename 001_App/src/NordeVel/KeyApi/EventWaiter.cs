/*
 * Blocks until the context reports an application event of the requested category and returns it.
 * Any other event goes back to the context through HandleAppEvent. Each pass polls with an
 * argument of 2000 and then calls ReadBlock(1); the loop's only exit is a match.
 */
using System;
using Codec;

namespace NordeVel.KeyApi
{
    internal class EventWaiter : IEventWaiter
    {
        private Nordevel.WorkerContext mContext;
        private RfidReader mReader;

        public EventWaiter(Nordevel.WorkerContext pContext, RfidReader pReader)
        {
            mContext = pContext;
            mReader = pReader;
        }

        public AppEvent WaitFor(Category pCategory)
        {
            while (true)
            {
                AppEvent iEvent = mContext.CheckAppEvent(2000);

                if (iEvent != null)
                {
                    if (iEvent.Type == pCategory)
                    {
                        return iEvent;
                    }

                    mContext.HandleAppEvent(iEvent);
                }

                mReader.ReadBlock(1);
            }
        }
    }
}
