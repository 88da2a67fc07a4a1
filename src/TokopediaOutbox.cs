/*
 * Sends a campaign to its recipients one at a time on a background loop. AddMessage only enqueues
 * one job per contact. Run, started by the constructor, takes the jobs in order, waits a random
 * delay, then runs the job, which sends every non-empty text and then every file through the
 * assigned delegates. An exception in one job is logged, and the loop carries on with the next.
 */
using System.Collections.Concurrent;
using ChatManagerShared;
using ObsalinWebsocketThings.Tokopedia;
using Serilog;

namespace ChatSellerTokopediaCom
{
    /// <summary>
    /// Campaign queue of one account: each recipient's texts and files are sent in turn, a random
    /// number of seconds between intervalMin and intervalMax apart.
    /// </summary>
    public class TokopediaOutbox
    {
        public Action<long, string, long, long, long, string, long, string, string, string, bool> sendMessageText;
        public Func<long, string, string, long, long, long, string, long, Task> sendMessageImage;
        public Func<string, string, string, string, Account, string, string, long, bool, string, string, string, Task> rabbitAccount;

        private readonly Account account;
        private readonly int intervalMin;
        private readonly int intervalMax;
        private readonly BlockingCollection<Func<Task>> queue = new BlockingCollection<Func<Task>>();

        public TokopediaOutbox(Account account, int intervalMin, int intervalMax)
        {
            this.account = account;
            this.intervalMin = intervalMin;
            // Raised to intervalMin if smaller, so the delay range is never empty: 5 and 2 become
            // 5 and 5.
            this.intervalMax = Math.Max(intervalMin, intervalMax);
            Task.Run(Run);
        }

        public void AddMessage(List<IdNama> kontak, List<string> messages, List<ObsalinFile> files, bool lookup, long toId, long campaignId, long resultId, long processBy)
        {
            foreach (var k in kontak)
            {
                queue.Add(async () =>
                {
                    // Texts go before files. If k.Id is not numeric, long.Parse throws, the rest
                    // of that contact's job is skipped, and Run logs it at step 2.
                    foreach (var text in messages.Where(m => !string.IsNullOrEmpty(m)))
                        sendMessageText(long.Parse(k.Id), text, campaignId, resultId, processBy, "0", campaignId, k.Nama, $"{toId}", "", lookup);
                    foreach (var file in files)
                        await sendMessageImage(long.Parse(k.Id), file.Filename, file.Caption, campaignId, resultId, processBy, "0", campaignId);
                });
            }
        }

        private async Task Run()
        {
            foreach (var send in queue.GetConsumingEnumerable())
            {
                int Step = 0;
                try
                {
                    Step = 1;
                    // The upper bound of Random.Next is exclusive, hence the +1: with 3 and 5 the
                    // wait is 3, 4 or 5 seconds. The wait comes before every job, the first one
                    // included.
                    await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(intervalMin, intervalMax + 1)));
                    Step = 2;
                    await send();
                }
                catch (Exception ex)
                {
                    Log.Error($"Outbox {account.Name} step {Step}: {ex.Message}");
                }
            }
        }
    }
}
