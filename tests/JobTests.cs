/*
 * These are end-to-end tests of the suggestions timer job. Each test builds a TestFarm, links
 * profiles as colleagues and adds items, and every added item queues a work item. RunJobs then
 * activates both features and executes the jobs, and the asserts read the events left in profile
 * feeds. The tests cover who receives an event, which items are skipped, how a claims login is
 * decoded, how the preview in Link2.Value is encoded, linked and cut, and how events are written
 * across batches.
 */
using System.Linq;
using Microsoft.Office.Server.ActivityFeed;
using Xunit;

namespace OBBEZA.Suggestions.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Filler repeats a 24-character sentence ten times, giving 240 characters, which is longer
        /// than the 150-character preview.
        /// </summary>
        private static readonly string Filler = string.Concat(Enumerable.Repeat("Lunch could run longer. ", 10));

        [Fact]
        public void ApprovedItemsReachEveryColleagueOfTheirAuthorAndNobodyElse()
        {
            TestFarm farm = new TestFarm();
            // Colleagues are one-way: ana's list holds bo and cy, so they receive ana's items
            // while ana and dan receive none.
            farm.Colleagues(@"contoso\ana", @"contoso\bo", @"contoso\cy");
            farm.Colleagues(@"contoso\dan");
            farm.Add(@"contoso\ana", "Longer lunch", "<p>Fridays &amp; more</p>");
            farm.Add(@"contoso\ana", "Bike racks");

            farm.RunJobs();

            foreach (string colleague in new[] { @"contoso\bo", @"contoso\cy" })
            {
                // Events arrive in the order the items were added, and each event's Link2 names
                // the item.
                Assert.Equal(new[] { "Longer lunch", "Bike racks" }, farm.Feed(colleague).Select(e => e.Link2.Name));
                ActivityEvent first = farm.Feed(colleague)[0];
                Assert.Equal(colleague, first.Owner.Name);
                Assert.Equal(@"contoso\ana", first.Publisher.Name);
                Assert.Equal("Suggestions", first.Link.Name);
                Assert.Equal("http://intranet/Lists/Suggestions/AllItems.aspx", first.Link.Href);
                Assert.Equal("http://intranet/Lists/Suggestions/DispForm.aspx?ID=1", first.Link2.Href);
                // The body's <p> tags are removed from the preview, but the &amp; entity is kept
                // exactly as written.
                Assert.Equal("Fridays &amp; more", first.Link2.Value);
            }
            Assert.Empty(farm.Feed(@"contoso\ana"));
            Assert.Empty(farm.Feed(@"contoso\dan"));
            // Every work item is deleted once it has been processed.
            Assert.Empty(farm.WebApp.ContentDatabases[0].WorkItems);
        }

        [Fact]
        public void PendingAndSystemAccountItemsAreSkippedAndTheirWorkItemsDeleted()
        {
            TestFarm farm = new TestFarm();
            farm.Colleagues(@"contoso\ana", @"contoso\bo");
            // The system account is given bo as a colleague so that bo would receive its item; the
            // event is missing only because the job skips that author.
            farm.Colleagues(@"SHAREPOINT\system", @"contoso\bo");
            farm.Add(@"contoso\ana", "Pending", approved: false);
            farm.Add(@"SHAREPOINT\system", "By the system");
            farm.Add(@"contoso\ana", "Approved");

            farm.RunJobs();

            // Single shows that only the approved item reached bo, and neither the pending item
            // nor the system account's item did.
            Assert.Equal("Approved", farm.Feed(@"contoso\bo").Single().Link2.Name);
            Assert.Empty(farm.WebApp.ContentDatabases[0].WorkItems);
        }

        [Fact]
        public void ClaimsLoginIsDecodedToTheAccount()
        {
            TestFarm farm = new TestFarm();
            farm.Colleagues(@"contoso\ana", @"contoso\bo");
            // The author field holds the encoded claim, and the stub's DecodeClaim keeps the text
            // after the last bar, which is contoso\ana.
            farm.Add(@"i:0#.w|contoso\ana", "Claims");

            farm.RunJobs();

            Assert.Equal(@"contoso\ana", farm.Feed(@"contoso\bo").Single().Publisher.Name);
        }

        [Fact]
        public void PreviewEncodesTextLinksAddressesAndKeepsACrossingAddressWhole()
        {
            // Entities already in the body are not encoded a second time, and the address becomes
            // an anchor whose href and text are both the encoded address.
            Assert.Equal("Tea &lt;hot&gt; &amp; <a href='http://x.com/?a=1&amp;b=2'>http://x.com/?a=1&amp;b=2</a> now",
                new TestFarm().Preview("Tea &lt;hot&gt; &amp; http://x.com/?a=1&amp;b=2 now"));

            // The 139 filler characters plus a space put the 23-character address at offset 140,
            // so it runs past 150; it is kept whole and then followed by "...".
            string crossing = Filler.Substring(0, 139) + " www.example.com/suggest";
            Assert.Equal(Filler.Substring(0, 139) + " <a href='www.example.com/suggest'>www.example.com/suggest</a>...",
                new TestFarm().Preview(crossing + " and more text after it"));
        }

        [Fact]
        public void PreviewCutsLongBodiesWithEarlyOrRepeatedAddressesAt150()
        {
            // The 20-character prefix plus early.Substring(20, 130) make exactly 150 characters of
            // plain text, so the anchor markup does not count toward the cut.
            string early = "See www.example.com " + Filler;
            Assert.Equal("See <a href='www.example.com'>www.example.com</a> " + early.Substring(20, 130) + "...",
                new TestFarm().Preview(early));

            // The text is 23 + 1 + 115 + 1 + 23 = 163 characters; both copies of the address are
            // linked, and the second one, starting at offset 140, is kept whole.
            string repeated = "www.example.com/suggest " + Filler.Substring(0, 115) + " www.example.com/suggest";
            Assert.Equal("<a href='www.example.com/suggest'>www.example.com/suggest</a> " + Filler.Substring(0, 115)
                + " <a href='www.example.com/suggest'>www.example.com/suggest</a>...",
                new TestFarm().Preview(repeated + " and more text after it"));
        }

        [Fact]
        public void MoreEventsThanOneBatchAreAllWritten()
        {
            TestFarm farm = new TestFarm();
            // With twice the batch size plus one colleague, writing the events takes three
            // batches, and the last batch holds a single event.
            int colleagues = new ActivityManager().MaxEventsPerBatch * 2 + 1;
            farm.Colleagues(@"contoso\ana", Enumerable.Range(0, colleagues).Select(i => @"contoso\user" + i).ToArray());
            farm.Add(@"contoso\ana", "Many readers");

            farm.RunJobs();

            // Every colleague must receive exactly one event, so a dropped or repeated batch fails
            // the test.
            Assert.All(Enumerable.Range(0, colleagues), i => Assert.Single(farm.Feed(@"contoso\user" + i)));
        }
    }
}
