/*
 * Opens HistoryForm on the shared EventHistory store. Each test clears that store first or last,
 * so that its entries or its unreadable file do not reach other tests.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class HistoryFormTests
    {
        [Fact]
        public void ListsRecordedEntriesNewestFirstAndClearEmptiesThem()
        {
            EventHistory.Clear();
            EventHistory.Configure(true, 500);
            EventHistory.Record("Application started", "Application", "", "Tray application started.", false);
            EventHistory.Record("Event detected", "Triggers", "Lock", "Dry run; no system action performed", true);
            // The form reads from the store, so the queued records must be written before it
            // opens.
            Assert.True(EventHistory.Flush(2000));

            using (var form = new HistoryForm())
            {
                form.Show();
                var list = (ListView)form.Controls.Find("historyEntries", true).Single();
                Assert.Equal(new[] { "Event detected", "Application started" },
                             list.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text));
                // The last Record argument, true for the second entry, shows as Yes in the sixth
                // column.
                Assert.Equal("Yes", list.Items[0].SubItems[5].Text);

                // Clearing from the form empties both the list and the stored history.
                form.ClearHistory();
                Assert.Empty(list.Items);
                Assert.Empty(EventHistory.Read());
            }
        }

        [Fact]
        public void UnreadableHistoryIsShownInTheWindowNotThrown()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(EventHistory.FilePath));
            File.WriteAllText(EventHistory.FilePath, "not history");
            try
            {
                using (var form = new HistoryForm())
                {
                    form.Show();
                    var status = form.Controls.Find("historyStatus", true).Single();
                    // A file that cannot be parsed is reported in the status label instead of
                    // failing the form.
                    Assert.True(status.Visible);
                    Assert.StartsWith("History storage failed", status.Text);
                }
            }
            finally
            {
                EventHistory.Clear();
            }
        }
    }
}
