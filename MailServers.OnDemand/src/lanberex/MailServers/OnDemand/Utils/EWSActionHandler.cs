/*
 * Runs an EWS call under a process-wide lock and retries failed calls after a delay that each
 * instance adjusts from its own results.
 */
using System;
using System.Threading;

using lanberex.Logging;

namespace lanberex.MailServers.OnDemand.Utils
{
    public class EWSActionHandler
    {
        const int MAX_DELAY = 10000;
        const int MIN_DELAY = 0;
        const int FAIL_ADAPT = -250;
        const int SUCCESS_ADAPT = 100;

        readonly int MAX_ATTEMPTS;
        const int DEFAULT_MAX_ATTEMPTS = 3;

        /// <summary>
        /// Starts at 5000 ms. Each finished Do adds 100 on success and subtracts 250 on failure, so
        /// a new instance whose Do fails twice holds 4500. EnsureLimits clamps the delay to
        /// 0..10000 only when a retry reads it.
        /// </summary>
        int delay = 5000;
        object internalLock = new object();

        Context logger = new Context("EWSActionHandler");

        /// <summary>
        /// Will ensure a single EWS request respecting the internal lock
        /// </summary>
        /// <param name="maxAtt">The maximum number of attempts for an action</param>
        public EWSActionHandler(int maxAtt = DEFAULT_MAX_ATTEMPTS) {
            MAX_ATTEMPTS = maxAtt;
        }
        /// <summary>
        /// Static, so all instances run their calls one at a time, and a retry sleeps while it
        /// holds the lock. Monitor locks are re-entrant, so the second lock in DoAction on the same
        /// thread does not block.
        /// </summary>
        static object EWSAccessLock = new Object();

        public void Do<T>(Func<T> lambda)
        {
            try
            {
                lock (EWSAccessLock)
                {
                    DoAction<T>(lambda);
                }
            }
            catch(Exception e)
            {
                delay += FAIL_ADAPT;
                throw e;
            }
            logger.Info("Execution succeeded");
            delay += SUCCESS_ADAPT;

        }

        public void Do(Action lambda)
        {
            Do<Boolean>(delegate(){ 
                lambda(); 
                return true;
            });
        }

        /// <summary>
        /// attempt starts at 1, so with MAX_ATTEMPTS 3 the first two failures sleep and recurse and
        /// the third is rethrown. A limit of 1 or less never retries. The lambda's result is
        /// discarded.
        /// </summary>
        private void DoAction<T>(Func<T> lambda, int attempt = 1)
        {
            try
            {
                lock (EWSAccessLock)
                {
                    lambda();
                }
            }
            catch (Exception e)
            {
                if (attempt < MAX_ATTEMPTS)
                {
                    int localDelay = EnsureLimits();
                    logger.Warning("Exception: [{0}], [{1}]", e.Message, e.ToString());

                    Thread.Sleep(localDelay);
                    DoAction<T>(lambda, attempt + 1);
                }
                else
                {
                    throw e;
                }
            }
        }

        private int EnsureLimits()
        {
            int newDelay = delay;
            if (delay > MAX_DELAY)
            {
                delay = MAX_DELAY;
                newDelay = MAX_DELAY;
            }
            if (delay < MIN_DELAY)
            {
                delay = MIN_DELAY;
                newDelay = MIN_DELAY;
            }
            return newDelay;
        }
    }
}
