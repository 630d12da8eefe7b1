namespace Backend.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using IONSubscriptionsHelper;
    using ValreNex.Subscriptions;
    using Xunit;

    /// <summary>
    /// One test a job (J1 to J6), then the rules that the jobs rest on.
    /// </summary>
    [Collection("server")]
    public class JobTests
    {
        /// <summary>
        /// Schedule ids that differ only in their first digit; the fixture also uses each one's
        /// string form as its job's name and job_id.
        /// </summary>
        private static readonly Guid First = new Guid("11111111-2222-3333-4444-555555555555");
        private static readonly Guid Second = new Guid("21111111-2222-3333-4444-555555555555");
        private static readonly Guid Third = new Guid("31111111-2222-3333-4444-555555555555");
        private static readonly Guid Fourth = new Guid("41111111-2222-3333-4444-555555555555");

        private readonly StandInServer server;

        public JobTests(StandInServer server)
        {
            this.server = server;
            // xUnit builds a new instance for each test but shares the fixture, so clearing here
            // drops rows left by an earlier test.
            this.server.Clear();
        }

        [Fact]
        public void ExportWritesEverySubscriptionWithItsStartTicks()
        {
            this.server.AddSubscription(1, First, true, 324000000000);
            this.server.AddSubscription(2, Second, true, null);

            Assert.Equal(0, this.server.Run("ExportSubscriptions", @"C:\subs.xml", "-silent"));

            var exported = this.server.ReadFile<ExtendedSubscriptions>(@"C:\subs.xml");
            Assert.Equal(new[] { 1, 2 }, exported.Select(s => s.Subscription.SubscriptionId));
            Assert.Equal(new[] { First, Second }, exported.Select(s => s.Subscription.Schedule.ScheduleId));
            // These are TimeSpan ticks, so 324000000000 is 9 hours; the second subscription was
            // given no schedule row, and its ticks come out as 0.
            Assert.Equal(new[] { 324000000000, 0 }, exported.Select(s => s.SubscriptionScheduleTimeSpanTicks));
            // 4 is the Frequency that AddSubscription writes into every schedule row, read back
            // through the export.
            Assert.Equal(4, exported[0].Subscription.Schedule.Frequency);
        }

        [Fact]
        public void SilentImportCreatesMissingJobsAndLeavesExistingOnes()
        {
            // First gets only a job and a one-hour schedule, with no subscription row; the import
            // then asks for First at 9 hours and Second at 10 hours.
            this.server.AddSubscription(1, First, false, 36000000000);
            this.server.WriteImportFile(@"C:\import.xml", Tuple.Create(1, First, 324000000000), Tuple.Create(2, Second, 360000000000));

            Assert.Equal(0, this.server.Run("ImportSubscriptions", @"C:\import.xml", "-silent"));

            // The job_id still equals the First string the fixture wrote, so the existing job was
            // kept, and its one-hour start is not overwritten by the imported 9 hours.
            Assert.Equal(First.ToString(), this.server.Execute("select job_id from msdb..sysjobs where name = @p0", First.ToString()));
            Assert.Equal(36000000000L, this.server.Execute("select StartTime from msdb..sysschedules where name = @p0", First.ToString()));
            Assert.Equal(1L, this.server.Execute("select count(*) from msdb..sysjobs where name = @p0", Second.ToString()));
            Assert.Equal(360000000000L, this.server.Execute("select StartTime from msdb..sysschedules where name = @p0", Second.ToString()));
        }

        [Fact]
        public void LibraryExportsWriteBothFormats()
        {
            this.server.AddSubscription(1, First, true, 324000000000);
            SubscriptionsHelper helper = new SubscriptionsHelper { FileName = Path.Combine(this.server.Folder, "extended.xml") };

            helper.ExportExtendedSubscriptions();
            Assert.Equal(324000000000, this.server.ReadFile<ExtendedSubscriptions>("extended.xml").Single().SubscriptionScheduleTimeSpanTicks);

            helper.FileName = Path.Combine(this.server.Folder, "plain.xml");
            helper.ExportSubscriptions();
            Assert.Equal(First, this.server.ReadFile<Subscription>("plain.xml").Single().Schedule.ScheduleId);

            this.server.AddSubscription(2, Second, true, null);
            // Second has a subscription row but no schedule row, and the extended export then
            // throws instead of writing a file.
            Assert.ThrowsAny<Exception>(() => helper.ExportExtendedSubscriptions());
        }

        [Fact]
        public void ReconcileHandlesTheFourCases()
        {
            this.server.AddSubscription(1, First, true, 36000000000);
            this.server.AddSubscription(2, Second, true, null);
            this.server.AddSubscription(3, Third, false, 36000000000);
            // The four subscriptions cover a row and a job, a row only, a job only, and neither;
            // each entry's ticks (1 to 4) mark the schedule row it produced.
            string file = this.server.WriteImportFile("reconcile.xml", Tuple.Create(1, First, 1L), Tuple.Create(2, Second, 2L), Tuple.Create(3, Third, 3L), Tuple.Create(4, Fourth, 4L));

            new SubscriptionsHelper().ImportExtendedSubscriptions(file);

            Guid[] ids = { First, Second, Third, Fourth };
            for (int i = 0; i < ids.Length; i++)
            {
                Assert.Equal(ids[i].ToString(), this.server.Execute("select ScheduleID from dbo.RPT_Subscription where SubscriptionID = @p0", i + 1));
                Assert.Equal(1L, this.server.Execute("select count(*) from msdb..sysjobs where name = @p0", ids[i].ToString()));
            }

            // In both: updated, its job kept. Only a job: the orphan job was deleted and made anew.
            Assert.Equal(First.ToString(), this.server.Execute("select job_id from msdb..sysjobs where name = @p0", First.ToString()));
            Assert.NotEqual(Third.ToString(), this.server.Execute("select job_id from msdb..sysjobs where name = @p0", Third.ToString()));
            // 1 + 2 + 3 + 4 = 10, so every schedule now carries its imported ticks, and the
            // one-hour rows seeded for First and Third no longer add in.
            Assert.Equal(10L, this.server.Execute("select sum(StartTime) from msdb..sysschedules"));
        }

        [Fact]
        public void IsJobExistingTellsWhetherTheJobIsThere()
        {
            // Ticks of 0 still have a value, so a job named First is added even though no
            // subscription row is.
            this.server.AddSubscription(1, First, false, 0);
            SubscriptionsHelper helper = new SubscriptionsHelper();

            Assert.True(helper.IsJobExisting(First.ToString()));
            Assert.False(helper.IsJobExisting(Second.ToString()));
        }

        [Fact]
        public void ExportExitCodes()
        {
            // With no subscriptions the export returns 1; a file name ending in .txt gives -1. Run
            // casts the exit code to a signed byte, so these negative codes compare as written.
            Assert.Equal(1, this.server.Run("ExportSubscriptions", @"C:\subs.xml", "-silent"));
            Assert.Equal(-1, this.server.Run("ExportSubscriptions", @"C:\subs.txt", "-silent"));

            this.server.AddSubscription(1, First, true, 0);
            this.server.AddSubscription(2, Guid.Empty, true, null);
            // A subscription whose schedule id is Guid.Empty and which has no schedule row gives
            // -2.
            Assert.Equal(-2, this.server.Run("ExportSubscriptions", @"C:\subs.xml", "-silent"));

            this.server.Execute("update dbo.RPT_Subscription set ScheduleID = 'not a guid' where SubscriptionID = 2");
            // A ScheduleID that does not parse as a Guid gives -3, and the event log names
            // ExportSubscriptions as the source.
            Assert.Equal(-3, this.server.Run("ExportSubscriptions", @"C:\subs.xml", "-silent"));
            Assert.Contains("Source: ExportSubscriptions", this.server.Log());
        }

        [Fact]
        public void ImportExitCodesAndAnUnreadableFile()
        {
            // A relative name gives -1, a missing file gives -4, and text that is not XML gives
            // -5.
            Assert.Equal(-1, this.server.Run("ImportSubscriptions", "import.xml", "-silent"));
            Assert.Equal(-4, this.server.Run("ImportSubscriptions", @"C:\none.xml", "-silent"));

            File.WriteAllText(Path.Combine(this.server.Folder, @"C:\bad.xml"), "not xml");
            Assert.Equal(-5, this.server.Run("ImportSubscriptions", @"C:\bad.xml", "-silent"));
            Assert.Contains("Unable to De-serialize Subscriptions Data.", this.server.Log());
            // When called directly, the library throws a plain Exception carrying the same message
            // that the program logs.
            Exception error = Assert.Throws<Exception>(() => new SubscriptionsHelper().ImportExtendedSubscriptions(Path.Combine(this.server.Folder, @"C:\bad.xml")));
            Assert.Equal("Unable to De-serialize Subscriptions Data.", error.Message);
        }

        [Fact]
        public void IsFileNameValidTakesOnlyWindowsPaths()
        {
            SubscriptionsHelper helper = new SubscriptionsHelper();

            Assert.True(helper.IsFileNameValid(@"C:\out\subs.xml"));
            Assert.True(helper.IsFileNameValid(@"\\server\subs.xml"));
            // Only rooted drive or UNC paths pass; a bare name, a Unix path and a name holding a
            // pipe character are refused.
            Assert.False(helper.IsFileNameValid("subs.xml"));
            Assert.False(helper.IsFileNameValid("/tmp/subs.xml"));
            Assert.False(helper.IsFileNameValid(@"C:\out\su|bs.xml"));
        }
    }
}
