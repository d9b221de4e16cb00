/*
 * Exercises LicenseManager and the legacy LicenseInfo on a Unix host, each test in its own new
 * temp folder. It covers refused server calls, loading from empty or unreadable folders, a
 * deactivation written and read back, offline activation strings, device-bound checks that throw,
 * and password-protected zip licences. LicenseManager keeps the loaded licence in static state, so
 * each test loads a folder before relying on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Belsarel.VI.Core.Licensing;
using Belsarel.VI.Core.Licensing.Legacy;
using Ionic.Zip;
using Xunit;

namespace Security.Tests
{
    public class LicensingTests
    {
        private static string NewDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), "licensing-" + Guid.NewGuid());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// LoadFile gets both licence file names. The tests write the first as an unreadable legacy
        /// file and expect DeactivateFile to write the second.
        /// </summary>
        private static void LoadFrom(string directory)
        {
            LicenseManager.LoadFile(directory, LicenseManager.AppLicenseFileName, LicenseManager.AppLicenseFileName2);
        }

        [Fact]
        public async Task ServerCallsReachTheirEndpointsAndAreRefusedWithoutWritingAFile()
        {
            var directory = NewDirectory();
            LoadFrom(directory);
            var savePath = Path.Combine(directory, "saved.malic2");
            // Each call is paired with the endpoint its request must reach; the remote variants
            // share the Reload and Unload endpoints.
            var calls = new (Func<Task<HttpResponseMessage>> Call, string Endpoint)[]
            {
                (() => LicenseManager.OnlineActivate(new License()), LicenseEndpoint.OnlineActivate),
                (() => LicenseManager.OnlineActivate(new License(), savePath), LicenseEndpoint.OnlineActivate),
                (() => LicenseManager.OnlineDeactivate(new License()), LicenseEndpoint.OnlineDeactivate),
                (() => LicenseManager.RequestCreate(new License()), LicenseEndpoint.RequestCreate),
                (() => LicenseManager.Reload(new License()), LicenseEndpoint.Reload),
                (() => LicenseManager.RemoteReload(new License(), 42, savePath), LicenseEndpoint.Reload),
                (() => LicenseManager.Unload(new License()), LicenseEndpoint.Unload),
                (() => LicenseManager.RemoteUnload(new License(), 42), LicenseEndpoint.Unload),
            };

            // Endpoints are built on the server address found in BELSAREL_LICENSE_SERVER.
            Assert.StartsWith(Environment.GetEnvironmentVariable("BELSAREL_LICENSE_SERVER"), LicenseEndpoint.Reload);
            foreach (var (call, endpoint) in calls)
            {
                var response = await call();

                // Every call is expected to return a 403 Forbidden response rather than throw.
                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
                Assert.Equal(new Uri(endpoint), response.RequestMessage.RequestUri);
            }
            // No call wrote a file, including the ones given savePath.
            Assert.Empty(Directory.GetFiles(directory));
        }

        [Fact]
        public void LoadFileOnAFolderWithoutLicenceGivesEmptySku()
        {
            LoadFrom(NewDirectory());

            Assert.Equal(Skus.Empty, LicenseManager.SKU);
            // The licence folder is LocalApplicationData joined with a fixed folder name and the
            // app name.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belsarel", "Example"),
                LicenseManager.GetLicenseDirectoryPath("Example"));
        }

        private static string UnreadableLegacyDirectory()
        {
            var directory = NewDirectory();
            File.WriteAllText(Path.Combine(directory, LicenseManager.AppLicenseFileName), "not a zip");
            return directory;
        }

        [Fact]
        public void LoadFileWithUnreadableLegacyFileLeavesAnEmptyLicence()
        {
            LoadFrom(UnreadableLegacyDirectory());

            Assert.Equal(Skus.Empty, LicenseManager.SKU);
            // A file that is not a zip leaves SKU Empty and Status Pending, without throwing.
            Assert.Equal(Statuses.Pending, LicenseManager.Status);
        }

        [Fact]
        public void DeactivateFileWritesALicenceFileThatReloadFileAndLoadFileReadBack()
        {
            var directory = NewDirectory();
            LoadFrom(directory);

            // Writes the AppLicenseFileName2 file into the folder that was loaded last.
            LicenseManager.DeactivateFile();
            // Loading another folder replaces the state, so the status checked next comes from the
            // file alone.
            LoadFrom(UnreadableLegacyDirectory());

            Assert.True(LicenseManager.ReloadFile(Path.Combine(directory, LicenseManager.AppLicenseFileName2)));
            Assert.Equal(Statuses.Deactivated, LicenseManager.Status);
            // A missing file gives false.
            Assert.False(LicenseManager.ReloadFile(Path.Combine(directory, "absent.malic2")));

            LoadFrom(UnreadableLegacyDirectory());
            // Loading the first folder again restores Deactivated from the file written there.
            LoadFrom(directory);

            Assert.Equal(Statuses.Deactivated, LicenseManager.Status);
        }

        [Fact]
        public void OfflineActivateAcceptsOnlyWellFormedResponsesAndSavesOnlyActivations()
        {
            var directory = NewDirectory();
            LoadFrom(directory);
            // The accepted format is the JSON bytes, each XORed with 0x2a, then Base64-encoded
            // with + as -, / as _ and = as @.
            var json = Encoding.ASCII.GetBytes("{\"Note\":\"memo\",\"SKU\":1}");
            var response = Convert.ToBase64String(json.Select(b => (byte)(b ^ 0x2a)).ToArray())
                .Replace("+", "-").Replace("/", "_").Replace("=", "@");

            // Text not in that form gives false.
            Assert.False(LicenseManager.OfflineActivate("not base64!"));
            Assert.True(LicenseManager.OfflineActivate(response));
            // The response is accepted, yet nothing is saved and SKU stays Empty.
            Assert.Empty(Directory.GetFiles(directory));
            Assert.Equal(Skus.Empty, LicenseManager.SKU);
        }

        [Fact]
        public void DeviceBoundChecksStopOnLinux()
        {
            LoadFrom(NewDirectory());

            // Device-bound calls throw PlatformNotSupportedException on this host.
            Assert.Throws<PlatformNotSupportedException>(() => LicenseManager.Validate());
            Assert.Throws<PlatformNotSupportedException>(() => License.CreateLocalRequest());
            Assert.Throws<PlatformNotSupportedException>(() => new LicenseInfo { DeviceId = "device" }.Verify());
        }

        /// <summary>
        /// Builds a password-protected zip holding one entry named license with the given text.
        /// </summary>
        private static string Zip(string directory, string body, string password)
        {
            var path = Path.Combine(directory, Guid.NewGuid() + ".mlic");
            using (var zip = new ZipFile())
            {
                zip.Password = password;
                zip.AddEntry("license", body);
                zip.Save(path);
            }
            return path;
        }

        [Fact]
        public void LegacyLicenseInfoLoadReadsJsonOrDateBodiesAndRejectsWrongPasswords()
        {
            var directory = NewDirectory();
            var id = Guid.NewGuid();

            // A JSON body fills LicenseId and ExpirationDate; a body holding only a date fills
            // ExpirationDate and leaves LicenseId null.
            var json = LicenseInfo.Load(Zip(directory, "{\"licenseId\":\"" + id + "\",\"expirationDate\":\"2030-05-06T00:00:00\"}", "pw"), "pw");
            var date = LicenseInfo.Load(Zip(directory, new DateTime(2031, 2, 3).ToString(), "pw"), "pw");

            Assert.Equal(id, json.LicenseId);
            Assert.Equal(new DateTime(2030, 5, 6), json.ExpirationDate);
            Assert.Null(date.LicenseId);
            Assert.Equal(new DateTime(2031, 2, 3), date.ExpirationDate);
            // A wrong password gives null rather than an exception.
            Assert.Null(LicenseInfo.Load(Zip(directory, "{}", "pw"), "other"));
            // No runtime licence path is found, though the folder now holds three .mlic files.
            Assert.Null(LicenseInfo.GetRuntimeLicenseFilePath(directory));
        }
    }
}
