/*
 * Keeps one IP's failed attempts as a time-ordered queue and decides whether that IP is blocked.
 * Failures are appended with the current local time, so the oldest is always at the front.
 * IsBlocked drops failures older than BruteForceGuard.DurationInMin from the front; when none
 * remain it sets the queue to null and removes its own entry from the shared table.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
namespace RALRAREX
{
    public class BruceForceIP
    {
        private class AFailure
        {
            public AFailure(string message)
            {
                this.message = message;
            }
            public string message;
            public DateTime datetime = DateTime.Now;
        }
        private ConcurrentDictionary<string, BruceForceIP> BlackList;
        private ConcurrentQueue<AFailure> ListFailures;
        public string IP { get; set; }
        public bool IsPartner { get; set; }
        /// <summary>
        /// Counts everything queued, including expired failures that IsBlocked has not pruned yet.
        /// </summary>
        public int NumOfFailures
        {
            get
            {
                if (ListFailures == null)
                { return 0; }
                else
                {
                    if (ListFailures.IsEmpty) { return 0; }
                    return ListFailures.Count;
                }
            }
        }
        public string FirstFailure => GetFailureInfo(true);
        public string LastFailure => GetFailureInfo(false);
        public bool IsBlocked
        {
            get
            {
                // Pruning and counting hold the entry's lock, so a failure that AddFailure queues at
                // the same time is not dropped with a nulled queue.
                lock (this)
                {
                    this.RemoveOldFailures();
                    if (this.ListFailures == null)
                    {
                        BruceForceIP bfIP;
                        BlackList.TryRemove(IP, out bfIP);
                        return false;
                    }
                    // Strictly greater: with Threshold 10, ten live failures do not block and eleven
                    // do.
                    return this.ListFailures.Count > (this.IsPartner ? BruteForceGuard.ThresholdForPartner : BruteForceGuard.Threshold);
                }
            }
        }
        public BruceForceIP(ConcurrentDictionary<string, BruceForceIP> BlackList, string IP, bool IsPartner)
        {
            this.BlackList = BlackList;
            this.IP = IP;
            this.IsPartner = IsPartner;
        }
        private string GetFailureInfo(bool IsFirst)
        {
            string message = "";
            if (ListFailures == null || ListFailures.IsEmpty)
            {
                return "IP " + IP + " is not blocked";
            }
            // Takes the oldest failure when IsFirst, else the newest, formatted as dd/MM/yy
            // HH:mm:ss plus its message in brackets when it has one.
            AFailure[] array = ListFailures.ToArray();
            int index = 0;
            if (!IsFirst) { index = array.Length - 1; }
            var failure = array[index];
            message = failure.datetime.ToString("dd/MM/yy HH:mm:ss");
            if (failure.message != null) { message += " [" + failure.message + "]"; };
            return message;
        }
        public void AddFailure(string message)
        {
            // A null queue means no live failures; a fresh one is created after RemoveOldFailures
            // has cleared the old one.
            lock (this)
            {
                if (ListFailures == null) { ListFailures = new ConcurrentQueue<AFailure>(); }
                ListFailures.Enqueue(new AFailure(message));
            }
        }
        private void RemoveOldFailures()
        {
            if (ListFailures == null) return;
            var found = true;
            while (!ListFailures.IsEmpty & found)
            {
                AFailure afailure;
                found = ListFailures.TryPeek(out afailure);
                if (found)
                {
                    // Stops at the first failure younger than the window; everything behind it is
                    // younger too. With 5 minutes and failures 7 and 2 minutes old, the first is
                    // dequeued and the second stays.
                    if ((DateTime.Now - afailure.datetime).TotalMinutes < BruteForceGuard.DurationInMin)
                        break;
                    found = ListFailures.TryDequeue(out afailure);
                }
            }
            if (ListFailures.IsEmpty)
            {
                ListFailures = null;
            }
        }
    }
}
