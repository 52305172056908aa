/*
 * Tests ZenlaNiaApi enrollment, identification, verification, deletion and alias search with the
 * Standard proxy type. WebKeyTestBase gives each test a private folder and points WEBKEY_STORE at
 * a persons file inside it. A test chooses the presented finger by pointing WEBKEY_FINGER at a
 * file. Enrollment and Authentication instances share that store, so a change made through one is
 * seen by the other.
 */
using System;
using System.IO;
using System.Linq;
using ZenlaNia;
using Xunit;
using Environment = ZenlaNia.ZenlaNiaApi.DaldaBexWorkingEnvironment;

namespace Tests
{
    /// <summary>A person store and fingers of its own for each test, on the stand-in WEB-key library.</summary>
    public abstract class WebKeyTestBase : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "webkey-tests-" + Guid.NewGuid().ToString("N"));

        protected WebKeyTestBase()
        {
            Directory.CreateDirectory(Dir);
            System.Environment.SetEnvironmentVariable("WEBKEY_STORE", Path.Combine(Dir, "persons.txt"));
        }

        /// <summary>
        /// Virtual so a subclass can release its own resources first. Both variables are cleared
        /// before the folder is deleted.
        /// </summary>
        public virtual void Dispose()
        {
            System.Environment.SetEnvironmentVariable("WEBKEY_STORE", null);
            System.Environment.SetEnvironmentVariable("WEBKEY_FINGER", null);
            Directory.Delete(Dir, true);
        }

        protected void PlaceFinger(string name)
        {
            string path = Path.Combine(Dir, name);
            // The content depends only on the name, so placing the same name again presents the
            // same finger.
            File.WriteAllText(path, "ridges of " + name);
            System.Environment.SetEnvironmentVariable("WEBKEY_FINGER", path);
        }
    }

    /// <summary>ZenlaNiaApi's jobs on the stand-in WEB-key library, Standard proxy type.</summary>
    public class ZenlaNiaApiTests : WebKeyTestBase
    {
        [Fact]
        public void EnrolledFingerIsIdentifiedVerifiedAndGoneAfterDelete()
        {
            var enrollment = new ZenlaNiaApi(Environment.Enrollment);
            PlaceFinger("alice");
            Assert.Equal(ZenlaNiaStatusCode.Success, enrollment.Enroll("alice", 5000));
            PlaceFinger("bob");
            Assert.Equal(ZenlaNiaStatusCode.Success, enrollment.Enroll("bob", 5000));

            var service = new ZenlaNiaApi(Environment.Authentication, new ZenlaNia.Configuration.Config());
            // Alice's finger is presented again, so Identify must find her, and Verify must accept
            // her id while rejecting bob's.
            PlaceFinger("alice");
            ZenlaNiaIdentificationResponse identified = service.Identify(5000);
            Assert.Equal(ZenlaNiaStatusCode.Success, identified.StatusCode);
            Assert.Equal("alice", identified.ZenlaNiaID);
            Assert.Equal(ZenlaNiaStatusCode.Success, service.Verify("alice", 5000));
            Assert.Equal(ZenlaNiaStatusCode.Fail, service.Verify("bob", 5000));

            // Deleting through the enrollment instance makes the same finger unknown to the
            // authentication instance, which then gives PersonNotFound rather than Fail.
            Assert.Equal(ZenlaNiaStatusCode.Success, enrollment.DeleteUser("alice", 5000));
            Assert.Equal(ZenlaNiaStatusCode.PersonNotFound, service.Identify(5000).StatusCode);
        }

        [Fact]
        public void AddUserSucceedsOnceAndEachAliasSearchListsOnlyPersonsSharingItsFinger()
        {
            var enrollment = new ZenlaNiaApi(Environment.Enrollment);
            Assert.Equal(ZenlaNiaStatusCode.Success, enrollment.AddUser("carol", "", ZenlaNiaApi.AliasOptions.NoAlias, 5000));
            // A second AddUser of an existing id fails, so ids stay unique in the store.
            Assert.Equal(ZenlaNiaStatusCode.Fail, enrollment.AddUser("carol", "", ZenlaNiaApi.AliasOptions.NoAlias, 5000));

            // Carol and dave both enroll this one finger, so an alias search made with it present
            // must list exactly those two. The ids are sorted before comparing because their order
            // is not asserted.
            PlaceFinger("shared");
            Assert.Equal(ZenlaNiaStatusCode.Success, enrollment.Enroll("carol", 5000));
            Assert.Equal(ZenlaNiaStatusCode.Success, enrollment.Enroll("dave", 5000));
            ZenlaNiaAliasSearchResponse aliases = enrollment.AliasSearch(5000);
            Assert.Equal(ZenlaNiaStatusCode.Success, aliases.StatusCode);
            Assert.Equal(new[] { "carol", "dave" }, aliases.ZenlaNiaAliasDataList.Select(a => a.ID).OrderBy(id => id));

            // Erin enrolls a new finger, and the next search lists only erin, since the search
            // keys on the finger now placed.
            PlaceFinger("other");
            Assert.Equal(ZenlaNiaStatusCode.Success, enrollment.Enroll("erin", 5000));
            Assert.Equal(new[] { "erin" }, enrollment.AliasSearch(5000).ZenlaNiaAliasDataList.Select(a => a.ID));
        }

        [Fact]
        public void UnavailableReaderFailsWithinTheTimeout()
        {
            var service = new ZenlaNiaApi(Environment.Authentication, new ZenlaNia.Configuration.Config());
            // Clearing WEBKEY_FINGER leaves no finger to read. Identify must fail, and must do so
            // within 3.5 seconds, half a second past its 3000 ms timeout.
            System.Environment.SetEnvironmentVariable("WEBKEY_FINGER", null);
            var started = DateTime.Now;
            Assert.Equal(ZenlaNiaStatusCode.Fail, service.Identify(3000).StatusCode);
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(3.5));
        }
    }
}
