/*
 * Holds one license for the whole process and moves it between disk, the licensing server and the
 * validity check. LoadFile must run first: it sets both file paths and fills the static License
 * from the password-protected zip file if that exists, else from the older license file, else
 * marks it empty. Validate then checks that License against the running executable's path, this
 * device's id and a clock on Tokyo's base offset. The online calls post a License as JSON and, on
 * success, pass the server's reply to SaveFile, which writes the zip file and replaces the
 * in-memory License; OfflineActivate does the same from a pasted string.
 */
using Ionic.Zip;
using Belsarel.VI.Core.Diagnosis;
using Belsarel.VI.Core.Licensing.Legacy;
using Belsarel.VI.Core.Logging;
using Belsarel.VI.Core.Serialization;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Belsarel.VI.Core.Licensing
{
    public static class LicenseManager
    {
        public const string AppLicenseFileName = "AppLicense.malic";
        public const string AppLicenseFileName2 = "AppLicense.malic2";
        public const string AppLicenseFileExtension = ".malic";
        public const string AppLicenseFileExtension2 = ".malic2";
        public const string RuntimeLicenseFileName = "RuntimeLicense.mlic";
        public const string RuntimeLicenseFileName2 = "RuntimeLicense.mlic2";
        public const string RuntimeLicenseFileExtension = ".mlic";
        public const string RuntimeLicenseFileExtension2 = ".mlic2";

        /// <summary>
        /// These properties read through to the shared License, so they show whatever LoadFile,
        /// SaveFile or DeactivateFile last left there.
        /// </summary>
        public static Guid Code
        {
            get => License.Code;
        }

        public static Skus SKU
        {
            get => License.SKU;
        }

        public static Statuses Status
        {
            get => License.Status;
        }

        public static DateTime To
        {
            get => License.To;
        }

        public static Types Type
        {
            get => License.Type;
        }

        /// <summary>
        /// Starts as an empty instance so the properties can be read before LoadFile. LoadFile and
        /// SaveFile replace it, while DeactivateFile changes it in place.
        /// </summary>
        private static License License = new License();

        public static bool RequireShutdown { get; set; } = false;

        /// <summary>
        /// Only LoadFile sets these paths. SaveFile writes to LicenseFilePath2, so LoadFile must
        /// have run with a non-empty directory before any save.
        /// </summary>
        private static string LicenseFilePath;
        private static string LicenseFilePath2;

        /// <summary>
        /// The zip file is chosen over the older file when both exist. Load errors are logged and
        /// swallowed, so the caller gets no exception and should check the result with Validate.
        /// </summary>
        public static void LoadFile(string appDataDirectoryPath, string licenseFileName, string licenseFileName2, bool modelingLicense = true)
        {
            if (modelingLicense)
            {
                LicenseFilePath = Path.Combine(appDataDirectoryPath, licenseFileName);
            }
            else
            {
                // For a runtime license, LicenseInfo supplies the older file's path and
                // licenseFileName is ignored.
                LicenseFilePath = LicenseInfo.GetRuntimeLicenseFilePath(appDataDirectoryPath);
            }

            // With an empty directory, LicenseFilePath2 keeps its previous value (null on the
            // first call), so File.Exists returns false and the older file is tried.
            if (!string.IsNullOrEmpty(appDataDirectoryPath))
            {
                LicenseFilePath2 = Path.Combine(appDataDirectoryPath, licenseFileName2);
            }

            if (File.Exists(LicenseFilePath2))
            {
                try { License = LoadFile2(LicenseFilePath2); }
                catch (Exception) { LogManager.Logger.Error("licfile2 load failed"); }
            }
            else if (File.Exists(LicenseFilePath))
            {
                try
                {
                    // A fresh instance is made before parsing, so if LicenseInfo.Load throws,
                    // License is left as a new Production license with no code.
                    License = new License();
                    License.Type = Types.Production;

                    LicenseInfo LicenseInfo = LicenseInfo.Load(LicenseFilePath, modelingLicense);
                    // A missing id becomes Guid.Empty, which Validate always rejects.
                    License.Code = LicenseInfo.LicenseId.HasValue ? LicenseInfo.LicenseId.Value : Guid.Empty;
                    License.To = LicenseInfo.ExpirationDate;
                    License.Identity = LicenseInfo.DeviceId;
                    License.Status = Statuses.Activated;
                    License.SKU = modelingLicense ? Skus.Belsarel : Skus.Runtime;
                }
                catch (Exception) { LogManager.Logger.Error("licfile1 load failed"); }
            }
            else
            {
                // Only SKU is reset here; the other fields of the current License stay as they
                // were.
                License.SKU = Skus.Empty;
            }
        }

        private static readonly string LicensePassword = "omhg55jm0vp2lu2jQqm8s4123vdhjp";

        /// <summary>
        /// Opens the zip with the shared password, reads only its first entry, whatever its name,
        /// and parses that entry's text as License JSON. An empty archive makes First throw, and
        /// LoadFile catches that.
        /// </summary>
        private static License LoadFile2(string filePath)
        {
            using (ZipFile zip = new ZipFile(filePath)
            {
                Password = LicensePassword,
            })
            {
                var licenseFile = zip.Entries.First();

                using (var memStream = new MemoryStream())
                {
                    licenseFile.Extract(memStream);
                    // Extraction leaves the position at the end of the data, so it is rewound
                    // before the reader starts.
                    memStream.Position = 0;

                    using (StreamReader streamReader = new StreamReader(memStream))
                    {
                        return JsonSerializer.FromJsonString<License>(streamReader.ReadToEnd());
                    }
                }
            }
        }

        /// <summary>
        /// Returns Invalid unless all of these hold: the code is set, the SKU matches the
        /// executable's kind (or that kind is Empty), the status is Activated or Deactivated, and
        /// the stored identity equals this device's id. If they hold, only the expiry decides
        /// between Valid and Expired.
        /// </summary>
        public static FileStatuses Validate()
        {
            FileVersionInfo assemblyVersionInfo = Process.GetCurrentProcess().MainModule.FileVersionInfo;

            Skus executionSku;
            // The lowercased full path of the executable picks the expected SKU. "test" is checked
            // first, so a path containing both words counts as test.
            if (assemblyVersionInfo.FileName.ToLower(CultureInfo.CurrentCulture).Contains("test"))
            {
                executionSku = Skus.BelsarelTeWin;
            }
            else if (assemblyVersionInfo.FileName.ToLower(CultureInfo.CurrentCulture).Contains("runtime"))
            {
                executionSku = Skus.BelsarelRnWin;
            }
            else
            {
                executionSku = Skus.Empty;
            }

            // The whole last day is included: a To of 10:00 on some day becomes 23:59:59 on that
            // same day.
            DateTime to = License.To.Date;
            to = to.AddHours(23);
            to = to.AddMinutes(59);
            DateTime to2 = to.AddSeconds(59);

            // The clock is UTC plus the zone's fixed base offset, with no daylight rule, so the
            // expiry is compared as Tokyo local time.
            DateTime now = DateTime.UtcNow + TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo").BaseUtcOffset;
            string deviceId = SystemInformation.GetDeviceId();

            if (License.Code != Guid.Empty && (License.SKU == executionSku || executionSku == Skus.Empty) &&
                ((License.Status == Statuses.Activated) || (License.Status == Statuses.Deactivated)) &&
                License.Identity == deviceId)
            {
                // The test is strict, so a time exactly equal to now counts as expired.
                return to2 > now ? FileStatuses.Valid : FileStatuses.Expired;
            }

            return FileStatuses.Invalid;
        }

        /// <summary>
        /// Serializes the license into one password-protected zip entry at LicenseFilePath2.
        /// License is replaced only after Save returns, so a failed save throws and leaves the
        /// in-memory license unchanged.
        /// </summary>
        private static void SaveFile(License license)
        {
            string json = JsonSerializer.ToJsonString(license);
            using (ZipFile zip = new ZipFile())
            {
                using (var memStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    zip.Password = LicensePassword;
                    zip.AddEntry("AppLicense.malicdata", memStream);
                    zip.Save(LicenseFilePath2);
                }
            }

            License = license;
        }

        /// <summary>
        /// Posts the caller's license as JSON. On a success status, the reply body becomes the new
        /// saved License. The response is returned either way, but after a success its content has
        /// already been read once.
        /// </summary>
        public static async Task<HttpResponseMessage> OnlineActivate(License localrequest)
        {
            string json = JsonSerializer.ToJsonString(localrequest);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // ConfigureAwait(true) resumes on the captured synchronization context, if
                    // there is one, before SaveFile runs.
                    HttpResponseMessage response = await httpClient.PostAsync(new Uri(LicenseEndpoint.OnlineActivate), content).ConfigureAwait(true);
                    if (response.IsSuccessStatusCode)
                    {
                        SaveFile(JsonSerializer.FromJsonString<License>(await response.Content.ReadAsStringAsync().ConfigureAwait(true)));
                    }

                    return response;
                }
            }
        }

        /// <summary>
        /// Before posting, this replaces the caller's Code with the current license's code and sets
        /// Online. Nothing is saved here; DeactivateFile is the separate step that marks the local
        /// file.
        /// </summary>
        public static async Task<HttpResponseMessage> OnlineDeactivate(License localrequest)
        {
            localrequest.Code = Code;
            localrequest.Online = Onlines.Online;
            string json = JsonSerializer.ToJsonString(localrequest);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    return await httpClient.PostAsync(new Uri(LicenseEndpoint.OnlineDeactivate), content).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Same flow as OnlineActivate, with a different endpoint: a successful reply is saved as
        /// the current license.
        /// </summary>
        public static async Task<HttpResponseMessage> RequestCreate(License localrequest)
        {
            string json = JsonSerializer.ToJsonString(localrequest);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    HttpResponseMessage response = await httpClient.PostAsync(new Uri(LicenseEndpoint.RequestCreate), content).ConfigureAwait(true);
                    if (response.IsSuccessStatusCode)
                    {
                        SaveFile(JsonSerializer.FromJsonString<License>(await response.Content.ReadAsStringAsync().ConfigureAwait(true)));
                    }

                    return response;
                }
            }
        }

        /// <summary>
        /// Reverses the encoding of an offline response: it removes three fixed GUID strings,
        /// ignoring case, decodes the rest as Base64, XORs each byte with 42, reads the bytes as
        /// Shift_JIS text and parses License JSON. Any failure along the way is logged and gives
        /// false.
        /// </summary>
        public static bool OfflineActivate(string responseString)
        {
            try
            {
                byte[] unmixed = Convert.FromBase64String(Regex.Replace(Regex.Replace(Regex.Replace(responseString, "9121399e-3a8a-4de2-80d1-26c714e03509", "", RegexOptions.IgnoreCase), "9a293291-2adf-4c1a-b067-354caac977ed", "", RegexOptions.IgnoreCase), "48ca67c9-da26-4a2a-a388-846d8c477de1", "", RegexOptions.IgnoreCase));
                byte[] unobfuscated = unmixed.Select(x => (byte)(x ^ 42)).ToArray();
                License request = JsonSerializer.FromJsonString<License>(Encoding.GetEncoding("shift_jis").GetString(unobfuscated));
                if (request.Note == "")
                {
                    request.Note = "";
                    SaveFile(request);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogManager.Logger.Error("Failed to do offline activate with response string.", ex);
                return false;
            }
        }

        /// <summary>
        /// Validate still accepts the Deactivated status, so after this the file stays Valid until
        /// it expires.
        /// </summary>
        public static void DeactivateFile()
        {
            License.Status = Statuses.Deactivated;
            SaveFile(License);
        }

        /// <summary>
        /// Copies the code, SKU and trial flag from the current license into the request, stamps
        /// LastLaunched with UTC now, and posts with a 30-second timeout; a timeout comes back as
        /// an exception from PostAsync, not as a response. A successful reply is saved as the new
        /// license.
        /// </summary>
        public static async Task<HttpResponseMessage> Reload(License localrequest)
        {
            localrequest.Code = License.Code;
            localrequest.SKU = License.SKU;
            localrequest.Online = Onlines.Online;
            localrequest.LastLaunched = DateTime.UtcNow;
            localrequest.TrialApplied = License.TrialApplied;

            string json = JsonSerializer.ToJsonString(localrequest);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                using (HttpClient httpClient = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(30),
                })
                {
                    HttpResponseMessage response = await httpClient.PostAsync(new Uri(LicenseEndpoint.Reload), content).ConfigureAwait(true);
                    if (response.IsSuccessStatusCode)
                    {
                        SaveFile(JsonSerializer.FromJsonString<License>(await response.Content.ReadAsStringAsync().ConfigureAwait(true)));
                    }

                    return response;
                }
            }
        }
    }
}
