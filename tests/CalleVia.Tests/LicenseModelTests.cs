/*
 * Checks LicenseModel against a licensing library that stores no licence and refuses every
 * activation. The model reports unlicensed and expired, and a renewal fails with the server's
 * refusal text. The ping sees the server as alive only while a local HTTP listener answers at the
 * configured address.
 */
using System.Net;
using System.Threading.Tasks;
using CalleVia.DataModel;
using TestConfigLoader;
using Xunit;

namespace CalleVia.Tests
{
    public class LicenseModelTests
    {
        private static LicenseModel Model()
        {
            TestSupport.LoadConfiguration();
            return LicenseModel.Instance;
        }

        [Fact]
        public void NoLicenceIsGrantedAndRenewalRefuses()
        {
            LicenseModel model = Model();
            model.InitializeLicenseModel();

            Assert.False(model.IsSoftwareLicensed);
            Assert.Equal(LicenseModel.UNLICENSEDSTRING, model.LicenseId);
            // With no licence stored, the expiry text reads as expired.
            Assert.Equal("The licence has expired.", model.CheckForNearExpirationDate);
            Assert.False(model.RenewLicense("SELVENIX-0001"));
        }

        [Fact]
        public async Task ALiveLicenceServerIsPingedAndStillRefusesTheRenewal()
        {
            LicenseModel model = Model();
            using (HttpListener server = new HttpListener())
            {
                // The listener takes the configured licence server address, so the ping reaches it
                // and gets a 200.
                server.Prefixes.Add(ConfigLoader.GetInstance().GetLicenseServerLocation());
                server.Start();
                Task answer = Task.Run(() =>
                {
                    HttpListenerContext context = server.GetContext();
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                });

                model.PingLicenseSever();
                await answer;
                Assert.True(model.IsLicenseServerAlive);

                Assert.False(model.RenewLicense("SELVENIX-0001"));
                Assert.Equal(LicenseModel.UNLICENSEDSTRING, model.LicenseId);
                Assert.Contains("refused", model.GetLastFlexNetError);
            }

            // Once the listener is disposed nothing answers, so the next ping finds the server
            // down.
            model.PingLicenseSever();
            Assert.False(model.IsLicenseServerAlive);
        }
    }
}
