/*
 * Checks the enrollment helpers against an in-process AccesskeyServer. It covers parsing the deep
 * link, then starting, finalizing and aborting one session, whose result the server records under
 * its challenge.
 */
using System;
using Accesskey.Utilities;
using Xunit;
using Config = Service.Configuration.Config;

namespace Tests
{
    /// <summary>The parts of the biometric enrollment that run under Mono, against the server stand-in.</summary>
    public class EnrollmentTests
    {
        [Fact]
        public void DeepLinkGivesItsChallengeAndOtherTextThrows()
        {
            // The challenge is the path segment right after bio.enrollment. A link with another
            // scheme throws a plain Exception.
            Assert.Equal("ch-7", BiometricEnrollmentUtils.GetEnrollmentChallenge("daldabexak://bio.enrollment/ch-7/more"));
            Assert.Throws<Exception>(() => BiometricEnrollmentUtils.GetEnrollmentChallenge("https://bio.enrollment/ch-7"));
        }

        [Fact]
        public void SupremaEnrollmentStartsFinalizesAndAbortsItsSession()
        {
            using (var server = new AccesskeyServer.AccesskeyServer(Stands.FreePort()))
            {
                AccesskeyServer.Registration.Register(server.AccessKeyAddress);
                Config config = Config.Load();
                config.Mode = Config.AccesskeyMode.Suprema;
                // TemplateType 2001 is the same value the command line saves as the default.
                config.SupremaConfiguration = new Config.SupremaConfig { TemplateType = 2001 };
                config.Save();

                var enrollment = new BiometricEnrollment("daldabexak://bio.enrollment/ch-8", BiometricEnrollment.BiometricThirdParty.Suprema);
                Assert.NotNull(enrollment.SupremaApi);
                Assert.True(enrollment.InitializeEnrollmentSession());
                // Finalizing sends one hex template, and the server then marks challenge ch-8 as
                // fulfilled.
                Assert.True(enrollment.FinalizeEnrollment(new[] { "0A0B0C" }));
                Assert.Equal("fulfilled", server.Enrollments["ch-8"]);
                Assert.True(enrollment.AbortEnrollment());
                // A second abort returns false, so a session can be aborted only once.
                Assert.False(enrollment.AbortEnrollment());

                // A token the server does not know makes the next session fail to start.
                config.Token = "not-registered";
                config.Save();
                Assert.False(new BiometricEnrollment("daldabexak://bio.enrollment/ch-9", BiometricEnrollment.BiometricThirdParty.Suprema).InitializeEnrollmentSession());
            }
        }
    }
}
