/*
 * Mutable holder for one request's bodies, start and finish times, stopwatch and attempt count.
 */
namespace App.Server
{
    using System;
    using System.Diagnostics;

    public class RequestState
    {
        public byte[] RequestBody;

        public byte[] ResponseBody;

        public DateTime StartedAt;

        public DateTime FinishedAt;

        public Stopwatch Timer;

        public int Attempts;
    }
}
