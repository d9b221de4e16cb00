/*
 * Reads legacy license files, which are password-protected zip archives whose first entry holds
 * either a JSON LicenseInfo or a bare date string. Load opens and parses one archive.
 * GetLicenseExpirationDate adds path checks and the device binding check in Verify.
 * GetRuntimeLicenseFilePath runs that over every .mlic file in a directory and keeps the one that
 * expires last. Each of these turns failures into null rather than letting exceptions escape.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Ionic.Zip;
using Belsarel.VI.Core.Diagnosis;
using Belsarel.VI.Core.Serialization;

namespace Belsarel.VI.Core.Licensing.Legacy
{
    /// <summary>
    /// Serialized by the DataMember names, so the JSON keys are the lower-camel names given here
    /// rather than the property names.
    /// </summary>
    [DataContract]
    public class LicenseInfo
    {
        /// <summary>
        /// Password for ordinary license archives, chosen by Load(path, false).
        /// </summary>
        private static readonly string LicensePassword = "<license-password>";

        /// <summary>
        /// Password for modeling license archives, chosen by Load(path, true).
        /// </summary>
        private static readonly string ModelingLicensePassword = "<modeling-license-password>";

        [DataMember(Name = "licenseId")] public Guid? LicenseId { get; set; }

        [DataMember(Name = "deviceId")] public string DeviceId { get; set; }

        [DataMember(Name = "createDate")] public DateTime CreateDate { get; set; }

        [DataMember(Name = "startDate")] public DateTime? StartDate { get; set; }

        /// <summary>
        /// This is the only field set when the archive holds a bare date instead of JSON.
        /// </summary>
        [DataMember(Name = "expirationDate")] public DateTime ExpirationDate { get; set; }

        #region Verify

        /// <summary>
        /// Passes when the license has no DeviceId, or when it equals the current machine's device
        /// ID; dates are not checked here.
        /// </summary>
        public bool Verify()
        {
            if (!string.IsNullOrEmpty(this.DeviceId) && SystemInformation.GetDeviceId() != this.DeviceId)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Load

        public static LicenseInfo Load(string licenseFilePath, bool modelingLicense)
            => Load(licenseFilePath, modelingLicense ? ModelingLicensePassword : LicensePassword);

        public static LicenseInfo Load(string filePath, string password)
        {
            try
            {
                using (var zip = new ZipFile(filePath) {Password = password})
                {
                    // Only the first entry is read; an empty archive makes First throw, and the
                    // outer catch turns that into null.
                    var licenseFile = zip.Entries.First();
                    using (var ms = new MemoryStream())
                    {
                        licenseFile.Extract(ms);
                        // Rewinds after extraction, which leaves the position at the end; without
                        // this ReadToEnd would return an empty string.
                        ms.Position = 0;
                        using (var sr = new StreamReader(ms))
                        {
                            var contents = sr.ReadToEnd();
                            try
                            {
                                return JsonSerializer.FromJsonString<LicenseInfo>(contents);
                            }
                            catch (Exception ex)
                            {
                                // Fallback for archives whose text is not JSON: the whole text is
                                // parsed as a date in the current culture. If that parse also
                                // throws, the exception leaves this catch and the outer catch
                                // returns null.
                                return new LicenseInfo
                                {
                                    ExpirationDate = DateTime.Parse(contents, CultureInfo.CurrentCulture)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing file, wrong password, empty archive or unparseable contents all end
                // here as null.
                return null;
            }
        }

        #endregion

        #region GetLicenseExpirationDate

        public static DateTime? GetLicenseExpirationDate(string licenseFilePath, bool modelingLicense)
        {
            if (string.IsNullOrEmpty(licenseFilePath))
            {
                return null;
            }

            if (!File.Exists(licenseFilePath))
            {
                return null;
            }

            try
            {
                var info = Load(licenseFilePath, modelingLicense);
                // If Load returned null, the Verify call throws, and the catch below turns that
                // into null as well.
                return info.Verify() ? (DateTime?) info.ExpirationDate : null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        #endregion

        #region GetRuntimeLicenseFilePath

        public static string GetRuntimeLicenseFilePath(string runtimeLicenseDirectory)
        {
            var executingAssemblyDirectoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (string.IsNullOrEmpty(runtimeLicenseDirectory))
            {
                runtimeLicenseDirectory = executingAssemblyDirectoryPath;
            }

            // The extension test is an ordinal, case-sensitive comparison, so "a.MLIC" is skipped.
            var licenseFileList =
                Directory.GetFiles(runtimeLicenseDirectory).Where(file => Path.GetExtension(file) == ".mlic");

            string maxDateLicenseFilePath = null;
            if (licenseFileList != null && licenseFileList.Any())
            {
                // Only files whose expiration is later than this baseline can be chosen. Because
                // the test is strictly "<", a tie keeps the file found first: with a.mlic and
                // b.mlic expiring on the same day and enumerated in that order, a.mlic wins.
                var maxDate = new DateTime(1900, 1, 1);
                foreach (var mlic in licenseFileList)
                {
                    // Always read with the non-modeling password, so modeling archives fail to
                    // load and are skipped.
                    var date = GetLicenseExpirationDate(mlic, false);
                    if (date.HasValue && maxDate < date.Value)
                    {
                        maxDate = date.Value;
                        maxDateLicenseFilePath = mlic;
                    }
                }
            }

            // Null when the directory has no .mlic file or none of them loads and verifies.
            return maxDateLicenseFilePath;
        }

        #endregion
    }
}
