// Stand-in for the host service's consent window: asks on the console instead of in a window.
using System;
using System.Threading.Tasks;

namespace CommonLib
{
    public class UserConsent
    {
        public enum ConsentCode { ACCEPTED, NOT_ACCEPTED, TIMED_OUT, ERROR }

        private static readonly TimeSpan m_Timeout = TimeSpan.FromMinutes(1);
        private static readonly object m_Lock = new object();
        private static Task<string> m_PendingRead;
        private static TaskCompletionSource<bool> m_Closed = new TaskCompletionSource<bool>();

        public ConsentCode FidoEula()
        {
            return Ask("Do you accept the FIDO end user licence agreement?");
        }

        public ConsentCode GetUserConsent(string domain)
        {
            return Ask($"Allow {domain} to identify this device with the silent authenticator?");
        }

        /// <summary>
        /// Ends a prompt that is waiting, as NOT_ACCEPTED.
        /// </summary>
        public static void ForceClose()
        {
            lock (m_Lock)
            {
                m_Closed.TrySetResult(true);
            }
        }

        private static ConsentCode Ask(string question)
        {
            Task<string> read;
            Task closed;
            lock (m_Lock)
            {
                m_Closed = new TaskCompletionSource<bool>();
                // A line read for a prompt that was closed answers the next prompt.
                if (m_PendingRead == null)
                {
                    var input = Console.In;
                    m_PendingRead = Task.Run(() => input.ReadLine());
                }
                read = m_PendingRead;
                closed = m_Closed.Task;
            }
            Console.WriteLine(question + " [y/n]");

            int answered = Task.WaitAny(new Task[] { read, closed }, m_Timeout);
            if (answered != 0)
            {
                return answered == 1 ? ConsentCode.NOT_ACCEPTED : ConsentCode.TIMED_OUT;
            }
            lock (m_Lock)
            {
                m_PendingRead = null;
            }
            switch (read.Result?.Trim().ToLowerInvariant())
            {
                case null: return ConsentCode.TIMED_OUT;
                case "y": return ConsentCode.ACCEPTED;
                case "n": return ConsentCode.NOT_ACCEPTED;
                default: return ConsentCode.ERROR;
            }
        }
    }
}
