/*
 * Checks each outbox call against one row per status, built by StoreWithEveryStatus. In that row
 * the status text also serves as the id, the subject and the idempotency key. Statuses renders the
 * listing as id=status pairs, so one string shows both the listing order and which rows a call
 * changed. Each block after the first starts from a fresh store, because the calls delete or
 * requeue rows.
 */
using System;
using System.Linq;
using Xunit;

namespace ClearpostNative.Tests
{
    public sealed class OutboxTests
    {
        private static TempStore StoreWithEveryStatus()
        {
            TempStore temp = new TempStore();
            NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example");
            // created_at rises in status order, and the listing shows the newest first.
            int order = 0;
            foreach (string status in new[] { "pending", "sending", "error", "needs-review", "sent" })
            {
                temp.Sql("INSERT INTO outbox (id, account_id, recipient, subject, status, scheduled_at, idempotency_key, last_error, created_at) VALUES ($id, $a, 'bob@example.test', $id, $id, 0, $id, 'why', $order)",
                    ("$id", status), ("$a", alice.Id), ("$order", order++));
            }
            return temp;
        }

        private static string Statuses(TempStore temp)
        {
            return string.Join(",", temp.Store.LoadOutboxItems().Select(item => item.Id + "=" + item.Status));
        }

        [Fact]
        public void EachCallChangesOnlyTheRowsItShould()
        {
            using (TempStore temp = StoreWithEveryStatus())
            {
                NativeOutboxItem error = temp.Store.LoadOutboxItems().Single(item => item.Id == "error");
                Assert.Equal(("alice@example.test", "why"), (error.AccountEmail, error.LastError));
                // The sent row is left out of the listing, and the remaining rows come newest
                // first.
                Assert.Equal("needs-review=needs-review,error=error,sending=sending,pending=pending", Statuses(temp));

                error.Recipient = "carol@example.test";
                error.Subject = "Edited";
                // Saving an edited error item puts it back to pending and clears its last error.
                temp.Store.UpdateOutboxItem(error);
                NativeOutboxItem edited = temp.Store.LoadOutboxItems().Single(item => item.Id == "error");
                Assert.Equal(("pending", "carol@example.test", "Edited", ""), (edited.Status, edited.Recipient, edited.Subject, edited.LastError));

                // Requeue moves a needs-review row to pending.
                temp.Store.RequeueOutboxItem("needs-review");
                Assert.Equal("needs-review=pending,error=pending,sending=sending,pending=pending", Statuses(temp));

                // A row scheduled for tomorrow, edited in the dialog, keeps its schedule and key.
                long tomorrow = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
                temp.Sql("UPDATE outbox SET scheduled_at = $t WHERE id = 'pending'", ("$t", tomorrow));
                NativeOutboxItem scheduled = new NativeOutboxEditForm(temp.Store.LoadOutboxItems().Single(item => item.Id == "pending")).Item;
                scheduled.Subject = "Edited later";
                temp.Store.UpdateOutboxItem(scheduled);
                NativeOutboxItem kept = temp.Store.LoadOutboxItems().Single(item => item.Id == "pending");
                // The key expected is pending because each seeded row's key equals its id.
                Assert.Equal(("Edited later", tomorrow, "pending"), (kept.Subject, kept.ScheduledAt, kept.IdempotencyKey));
            }
            using (TempStore temp = StoreWithEveryStatus())
            {
                // Only the error row is requeued; the needs-review row stays as it is.
                Assert.Equal(1, temp.Store.RequeueFailedOutboxItems());
                Assert.Equal("needs-review=needs-review,error=pending,sending=sending,pending=pending", Statuses(temp));
            }
            using (TempStore temp = StoreWithEveryStatus())
            {
                // With false only the error row is deleted; with true, as below, needs-review rows
                // go too, so two are removed.
                Assert.Equal(1, temp.Store.DeleteFailedOutboxItems(false));
                Assert.Equal("needs-review=needs-review,sending=sending,pending=pending", Statuses(temp));
                // Deleting a single item by id also removes a row that is still pending.
                temp.Store.DeleteOutboxItem("pending");
                Assert.Equal("needs-review=needs-review,sending=sending", Statuses(temp));
            }
            using (TempStore temp = StoreWithEveryStatus())
            {
                Assert.Equal(2, temp.Store.DeleteFailedOutboxItems(true));
                Assert.Equal("sending=sending,pending=pending", Statuses(temp));
            }
        }
    }
}
