/*
 * Keeps one process-wide license record in memory and moves it between password-protected zip
 * files, an older file format and a licensing web service. LoadFile picks the file paths and fills
 * the record, preferring the newer zip file, then the legacy file, and otherwise clearing the SKU.
 * The public properties and Validate only read that shared record. The online and offline
 * activation and reload calls receive a License from the server or from a pasted response and pass
 * it to SetFile. SetFile writes the zip under a named system mutex and only then replaces the
 * record, so paths left empty fall back to the path LoadFile chose, and LoadFile has to run first.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Ionic.Zip;

using Belsarel.VI.Core.Diagnosis;
using Belsarel.VI.Core.Serialization;
using Belsarel.VI.Core.Logging;
using System.Text.RegularExpressions;

namespace Belsarel.VI.Core.Licensing
{
    public static class LicenseManager
    {
        #region Constant Fields 

        /// <summary>
        /// Extension of the zip-based app license files; AppLicenseFileName joins it to
        /// "AppLicense", giving "AppLicense.malic".
        /// </summary>
        public const string AppLicenseFileExtension = ".malic";

        public const string AppLicenseFileExtension2 = ".malic2";

        /// <summary>
        /// SetFile uses this name for the single entry inside every zip it writes, whatever file
        /// path the zip itself is saved to.
        /// </summary>
        public const string AppLicenseFileName = "AppLicense" + AppLicenseFileExtension;

        public const string AppLicenseFileName2 = "AppLicense" + AppLicenseFileExtension2;

        public const string RuntimeLicenseFileExtension = ".mlic";

        public const string RuntimeLicenseFileExtension2 = ".mlic2";

        /// <summary>
        /// .NET 런타임에서 라이센스를 확인할 때 사용되는 파일 이름입니다.
        /// </summary>
        public const string RuntimeLicenseFileName = "RuntimeLicense" + RuntimeLicenseFileExtension;

        /// <summary>
        /// .NET 런타임에서 라이센스를 확인할 때 사용되는 파일 이름입니다.
        /// </summary>
        public const string RuntimeLicenseFileName2 = "RuntimeLicense" + RuntimeLicenseFileExtension2;

        #endregion

        #region Static Fields 

        /// <summary>
        /// Set only by LoadFile: for modeling licenses it is the given file in the data directory,
        /// otherwise the runtime path from the legacy reader. It is read only on LoadFile's
        /// fallback branch.
        /// </summary>
        private static string legacyLicenseFilePath;

        /// <summary>
        /// Path of the current zip license file, set by LoadFile only when the data directory is
        /// non-empty; otherwise it keeps its earlier value, which may be null. ReloadFile and
        /// SetFile use it when no path is passed.
        /// </summary>
        private static string licenseFilePath2;

        /// <summary>
        /// Ionic Zip 라이브러리의 암호화를 위해 사용하는 암호 문자열입니다.
        /// </summary>
        private static readonly string zipPassword = "폝։ՐվրᎴΑ۞᜴ょヶYтᏃNↈ૦┝ყЁした௪ᅭそᅁЫ⌟ↃૢᅬᓑΩᇬषそዦ ̒Ꮆ౫ลಲᓾૢᓺႵРऀᔒ۞ჇᑳଢᅅᲅἬ௦ᒍʲᓬఒൔ˥ԔᓬեЮЏ؞՞ᅯо׿ЀኃCய႑Ӑᔹ֐ӸᓞಠᴝኛāऀᾀգɀṉёNwᓲᓰᓼᓤᓚǾᐵᒊᔹѾᒓѢᑍᒍㅹऽㄧ゚ぎぎぎぎԡቇ܍ᓤཐᐾᓗ㌫て㔷じ㐷と㍽ཕ།㌧ሯ཭ㄎ㈿⌦㈨☳ᔩ⌦ዼᔷ℡ᔧሿ⌦ᑌ〉ᐺ〉ᔣ᐀ᣆᔌሖყ⌴⌴̼∰ց⌵ۅῘὧᡉ‚ς%ὶឮڎ→̨ཀ˰Ͼ᧥ᜩᡩἱऩᙩἱጩ὜ឩ࣭ዩͽϐༀ€؀⌈ĝኑሱʸԉĸఴౖ᩹Rᝅᡕᡥᡕᡘᡔᕕᡕሹᡥᡥᡘᡕᜩ᠍උဣ၍ππᴰ᠁გδψξվυղεϯΰώвοքߢᡒྠĮĮന᜽ᜄࡹถᙷԒཱা૰෾ơांྰ̐ࡆᠬḰ؂ᜀདྷѹ"; 

        /// <summary>
        /// Milliseconds SetFile waits for the shared mutex before it gives up with an exception.
        /// </summary>
        private const int MutexTimeout = 10000;

        private static Skus moduleSku = Skus.Empty;
        /// <summary>
        /// The shared record behind Code, SKU, Status, To and Type. LoadFile, ReloadFile and
        /// SetFile replace it, and DeactivateFile changes it in place. Until then it is a default
        /// License.
        /// </summary>
        private static License currentLicense = new License();

        public static Guid Code 
        {
            get { return currentLicense.Code; }
        }

        public static Skus SKU 
        {
            get { return currentLicense.SKU; } 
        }

        /// <summary>
        /// Stored separately from the loaded license; nothing in this class reads it, and loading a
        /// file does not change it.
        /// </summary>
        public static Skus ModuleSKU
        {
            get { return moduleSku; }

            set { moduleSku = value; }
        }

        public static Statuses Status 
        {
            get { return currentLicense.Status; } 
        }

        public static DateTime To { get { return currentLicense.To; } }

        public static Types Type
        {
            get { return currentLicense.Type; }
        }

        private static bool requireShutdown = false;

        /// <summary>
        /// Plain flag that this class only stores; no method here sets or reads it.
        /// </summary>
        public static bool RequireShutdown 
        { 
            get { return requireShutdown; }

            set { requireShutdown = value; }
        }

        /// <summary>
        /// Null until LoadFile has run with a non-empty data directory.
        /// </summary>
        public static string AppLicenseLicenseFilePath2
        {
            get { return licenseFilePath2; }
        }
        #endregion

        #region Static Methods 

        /// <summary>
        /// .NET 런타임에서 사용하는 라이센스 파일 경로를 구합니다. 이 경로는 로컬 애플리케이션 데이터 폴더 아래 Belsarel 폴더 내에 존재합니다.
        /// </summary>
        /// <param name="licenseDirectoryName">라이센스 파일이 위치한 폴더 이름입니다.</param>
        /// <returns>라이센스 파일 경로입니다.</returns>
        public static string GetLicenseDirectoryPath(string licenseDirectoryName)
        {
            // For example, "Foo" becomes LocalApplicationData\Belsarel\Foo. The folder is only
            // combined into a path here, not created.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belsarel", licenseDirectoryName);
        }

        /// <summary>
        /// Only one source fills the record, in this order: the zip at licenseFileName2, then the
        /// legacy file, and otherwise the SKU is cleared to Empty while the rest of the previous
        /// record stays as it was.
        /// </summary>
        public static void LoadFile(string appDataDirectoryPath, string licenseFileName, string licenseFileName2, bool modelingLicense = true)
        {
            if (modelingLicense)
            {
                legacyLicenseFilePath = Path.Combine(appDataDirectoryPath, licenseFileName);
            }
            else
            {
                // Runtime (non-modeling) licenses take their legacy path from the legacy reader
                // rather than from licenseFileName.
                legacyLicenseFilePath = Legacy.LicenseInfo.GetRuntimeLicenseFilePath(appDataDirectoryPath);
            }
            //같은 폴더에 저장이 되니 각각 어플리케이션에서 로컬폴더에 저장하는 형태로 수정
            if (!String.IsNullOrEmpty(appDataDirectoryPath))
            {
                licenseFilePath2 = Path.Combine(appDataDirectoryPath, licenseFileName2);
            }

            // File.Exists returns false for a null path, so with an empty data directory and no
            // earlier path this falls through to the legacy branch.
            if (File.Exists(licenseFilePath2))
            {
                try
                {
                    currentLicense = ReadLicenseZip(licenseFilePath2);
                }
                catch (Exception ex)
                {
                    // On a read failure the previous record is kept, and the caller gets no error.
                    LogManager.Logger.Error("라이센스 파일을 불러오는 과정에서 오류가 발생했습니다.", null, false);
                }
            }
            else if (File.Exists(legacyLicenseFilePath))
            {
                try
                {
                    // The record is replaced before the legacy load, so if Load throws, the record
                    // is a fresh License with only Type set.
                    currentLicense = new License();
                    currentLicense.Type = Types.Production;

                    var oldLic = Legacy.LicenseInfo.Load(legacyLicenseFilePath, modelingLicense);

                    // A missing legacy id becomes Guid.Empty, which Validate then reports as
                    // Invalid.
                    currentLicense.Code = oldLic.LicenseId.HasValue ? oldLic.LicenseId.Value : Guid.Empty;
                    currentLicense.To = oldLic.ExpirationDate;
                    currentLicense.Identity = oldLic.DeviceId;
                    currentLicense.Status = Statuses.Activated;
                    // The legacy format holds no SKU, so one is chosen from the modeling flag.
                    currentLicense.SKU = modelingLicense ? Skus.BelsarelTeWin : Skus.BelsarelRnWin;
                }
                catch (Exception ex)
                {
                    LogManager.Logger.Error("지원 중단된 형태의 파일을 불러오는 과정에서 문제가 발생했습니다.", null, false);
                }
            }
            else
            {
                currentLicense.SKU = Skus.Empty;
            }
        }

        /// <summary>
        /// 라이센스 정보가 저장되어 있는 파일을 다시 읽어오는 작업을 수행합니다.
        /// </summary>
        /// <param name="licenseFilePath">라이센스 파일 경로입니다.</param>
        /// <returns>
        ///   <c>true</c> 라이센스 파일을 다시 읽어오는 과정이 성공적으로 끝난 경우, <c>false</c> 라이센스 파일을 다시 읽어오는 도중 오류가 발생한 경우입니다.
        /// </returns>
        public static bool ReloadFile(string licenseFilePath = null)
        {
            // Stays false both when the file does not exist and when reading fails; in either case
            // the current record is left unchanged.
            var result = false;

            try
            {
                // With no argument this rereads the path LoadFile chose.
                var path = licenseFilePath ?? licenseFilePath2;

                if (File.Exists(path))
                {
                    currentLicense = ReadLicenseZip(path);

                    result = true;
                }
            }
            catch (Exception ex)
            {
                LogManager.Logger.Error("라이센스 파일을 다시 불러오는 과정에서 오류가 발생했습니다.", ex, false);
            }

            return result;
        }

        /// <summary>
        /// Reads only the first entry, which SetFile always names AppLicense.malic, and
        /// deserializes its text as JSON. An empty archive makes First throw, and every error is
        /// passed to the caller.
        /// </summary>
        public static License ReadLicenseZip(string filePath)
        {
            using (var zip = new ZipFile(filePath))
            {
                zip.Password = zipPassword;

                var entry = zip.Entries.First();

                using (var ms = new MemoryStream())
                {
                    entry.Extract(ms);

                    // Extract leaves the stream positioned at its end, so it is rewound before
                    // reading, or ReadToEnd would return nothing.
                    ms.Position = 0;

                    // StreamReader decodes as UTF-8 by default, which matches the UTF-8 bytes
                    // SetFile writes.
                    using (var sr = new StreamReader(ms))
                    {
                        var file = sr.ReadToEnd();

                        return Belsarel.VI.Core.Serialization.JsonSerializer.FromJsonString<License>(file);
                    }
                }
            }
        }

        /// <summary>
        /// 유효성을 검사합니다.
        /// </summary>
        /// <returns>유효성을 검사한 결과 상태</returns>
        public static FileStatuses Validate()
        {
            // Extends the expiry to the last second of its day: any time on the To date gives
            // 23:59:59 of that date. The license stays valid while that moment is still ahead of
            // now.
            var expired = currentLicense.To;
            expired = expired.Date;
            expired = expired.AddHours(23);
            expired = expired.AddMinutes(59);
            var enableFrom = expired.AddSeconds(59);

            // Now is taken as UTC plus the Korea Standard Time base offset (+9 hours), so the
            // cut-off falls at local midnight there, whatever the machine's own time zone is.
            var now = DateTime.UtcNow + TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time").BaseUtcOffset;

            var id = SystemInformation.GetDeviceId();

            // Checks run in this order: an empty Code or a status other than Activated or
            // Deactivated gives Invalid, then a device mismatch gives UnknownIdentity, and only
            // then is expiry tested. A Deactivated license with a matching device and a date still
            // ahead is reported as Valid.
            if (currentLicense.Code != Guid.Empty)
            {
                if (currentLicense.Status == Statuses.Activated || currentLicense.Status == Statuses.Deactivated)
                {
                    if (currentLicense.Identity != id)
                    {
                        return FileStatuses.UnknownIdentity;
                    }

                    if (enableFrom > now)
                    {
                        return FileStatuses.Valid;
                    }
                    else
                    {
                        return FileStatuses.Expired;
                    }
                }
            }

            return FileStatuses.Invalid;
        }

        /// <summary>
        /// 라이센스 정보를 저장합니다.
        /// </summary>
        /// <param name="licenseContent">라이센스 정보</param>
        private static void SetFile(License licenseContent, string filePath = null)
        {
            // The JSON goes into one password-protected entry held in memory; the file is written
            // only after the mutex is taken.
            var content = Serialization.JsonSerializer.ToJsonString(licenseContent);

            using (var zip = new ZipFile())
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                {
                    zip.Password = zipPassword;
                    zip.AddEntry(AppLicenseFileName, ms);

                    //Mutex 생성
                    using (var mutex = new Mutex(false, "BelsarelMalicFile"))
                    {
                        if (mutex.WaitOne(MutexTimeout, false))
                        {
                            // 10초 동안 파일 쓰기를 기다림
                            try
                            {
                                // A null or empty path means the default zip path from LoadFile.
                                if (string.IsNullOrEmpty(filePath))
                                {
                                    zip.Save(licenseFilePath2);
                                }
                                else
                                {
                                    zip.Save(filePath);
                                }
                            }
                            catch
                            {
                                // Any save error, not only a missing file, comes back as
                                // FileNotFoundException, and the original exception is not kept.
                                throw new FileNotFoundException("라이센스 파일에 접근 중, 문제가 발생하였습니다.");
                            }
                            finally
                            {
                                mutex.ReleaseMutex();
                            }
                        }
                        else
                        {
                            // Thrown when another holder keeps the mutex past MutexTimeout. The
                            // record is not updated in this case.
                            throw new FileNotFoundException("2건 이상의 작업이 동시에 요청되어 라이센스 파일에 접근할 수 없습니다. 잠시 후 다시 시도해 주시기 바랍니다.");
                        }
                    }
                }
            }

            // Reached only after a successful save, so the in-memory record never gets ahead of
            // what is on disk.
            currentLicense = licenseContent;
        }

        /// <summary>
        /// 파일에 저장되어 있는 라이센스 에 대해 정품 인증을 진행합니다.
        /// </summary>
        public static async Task<HttpResponseMessage> OnlineActivate(License localrequest, string savePath = null)
        {
            var data = Serialization.JsonSerializer.ToJsonString(localrequest);

            using (var content = new StringContent(data, Encoding.UTF8, "application/json"))
            {
                using (var client = new HttpClient())
                {
                    var result = await client.PostAsync(new Uri(LicenseEndpoint.OnlineActivate), content).ConfigureAwait(true);

                    if (result.IsSuccessStatusCode)
                    {
                        var resultString = await result.Content.ReadAsStringAsync().ConfigureAwait(true);

                        var license = Serialization.JsonSerializer.FromJsonString<License>(resultString);

                        SetFile(license, savePath);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// 파일에 저장되어 있는 라이센스 에 대해 정품 인증을 해제합니다.
        /// </summary>
        public static async Task<HttpResponseMessage> OnlineDeactivate(License localrequest)
        {
            // Always sends the current license's Code, overwriting whatever the caller put there.
            // Neither the local file nor the record is changed.
            localrequest.Code = Code;
            localrequest.Online = Onlines.Online;
            var data = Serialization.JsonSerializer.ToJsonString(localrequest);

            using (var content = new StringContent(data, Encoding.UTF8, "application/json"))
            {
                using (var client = new HttpClient())
                {
                    var result = await client.PostAsync(new Uri(LicenseEndpoint.OnlineDeactivate), content).ConfigureAwait(true);

                    return result;
                }
            }
        }

        /// <summary>
        /// Same flow as OnlineActivate, but the result is always saved to the default path.
        /// </summary>
        public static async Task<HttpResponseMessage> RequestCreate(License localrequest)
        {
            var data = Serialization.JsonSerializer.ToJsonString(localrequest);

            using (var content = new StringContent(data, Encoding.UTF8, "application/json"))
            {
                using (var client = new HttpClient())
                {
                    var result = await client.PostAsync(new Uri(LicenseEndpoint.RequestCreate), content).ConfigureAwait(true);

                    if (result.IsSuccessStatusCode)
                    {
                        var resultString = await result.Content.ReadAsStringAsync().ConfigureAwait(true);

                        var license = Serialization.JsonSerializer.FromJsonString<License>(resultString);

                        SetFile(license);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// 파일에 저장되어 있는 라이센스 에 대해 오프라인 정품 인증을 진행합니다.
        /// </summary>
        /// <param name="responseString">
        /// 오프라인 정품 인증 요청에 사용되는 응답 파일의 내용입니다. <see cref="License.GenerateOfflineActivationResponseFormat"/> 참조.
        /// </param>
        /// <returns>
        ///   <c>true</c> 오프라인 정품 인증을 요청한 결과가 성공일 경우, <c>false</c> 오프라인 정품 인증을 요청한 결과가 실패일 경우입니다.
        /// </returns>
        public static bool OfflineActivate(string responseString)
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Undoes the URL-safe substitutions ('-' to '+', '_' to '/', '@' to '=') so
                // standard Base64 decoding accepts the text.
                var responses = Convert.FromBase64String(Regex.Replace(Regex.Replace(Regex.Replace(responseString, "-", "+", RegexOptions.IgnoreCase), "_", "/", RegexOptions.IgnoreCase), "@", "=", RegexOptions.IgnoreCase));
                // Each decoded byte is XORed with 0x2a before the text is decoded.
                var bytes = responses.Select(b => (byte)(b ^ 0x2a)).ToArray();

                // Code page 949 is available on .NET Core only after the provider is registered
                // above; without that, GetEncoding throws and the method returns false.
                var result = Serialization.JsonSerializer.FromJsonString<License>(Encoding.GetEncoding(949).GetString(bytes.ToArray()));

                // Only a response whose Note carries the offline-activation marker is saved, with
                // the marker cleared first. A response that decodes but lacks the marker still
                // returns true, and nothing is saved.
                if (result.Note == "오프라인 활성화")
                {
                    result.Note = "";
                    SetFile(result);
                }

                // Errors from decoding, JSON and SetFile (including mutex timeouts) all end up in
                // the catch, so callers see only false.
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Logger.Error("오프라인 활성화를 다시 불러오는 과정에서 오류가 발생했습니다.", ex, false);

                return false;
            }
        }

        /// <summary>
        /// Changes the shared record in place and then writes it to the default path. If SetFile
        /// throws, the in-memory status is already Deactivated.
        /// </summary>
        public static void DeactivateFile()
        {
            currentLicense.Status = Statuses.Deactivated;
            SetFile(currentLicense);
        }

        /// <summary>
        /// Help > Reload 동작시 객체를 리로드 한다.
        /// </summary>
        /// <param name="localRequest"></param>
        public static async Task<HttpResponseMessage> Reload(License localRequest)
        {
            localRequest.Code = currentLicense.Code;
            localRequest.SKU = currentLicense.SKU;
            localRequest.Online = Onlines.Online;
            localRequest.LastLaunched = DateTime.UtcNow;
            localRequest.TrialApplied = currentLicense.TrialApplied;
            localRequest.ProcessID = Process.GetCurrentProcess().Id;
            var data = Serialization.JsonSerializer.ToJsonString(localRequest);

            using (var content = new StringContent(data, Encoding.UTF8, "application/json"))
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);

                    var result = await client.PostAsync(new Uri(LicenseEndpoint.Reload), content).ConfigureAwait(true);

                    if (result.IsSuccessStatusCode)
                    {
                        var resultString = await result.Content.ReadAsStringAsync().ConfigureAwait(true);

                        var license = Serialization.JsonSerializer.FromJsonString<License>(resultString);

                        SetFile(license);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Unlike Reload, this keeps the Code and SKU the caller supplied, uses the given process
        /// id, and saves to savePath, where null or empty means the default path.
        /// </summary>
        public static async Task<HttpResponseMessage> RemoteReload(License localRequest, int procId, string savePath)
        {
            localRequest.Online = Onlines.Online;
            localRequest.LastLaunched = DateTime.UtcNow;
            localRequest.ProcessID = procId;
            var data = Serialization.JsonSerializer.ToJsonString(localRequest);

            using (var content = new StringContent(data, Encoding.UTF8, "application/json"))
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);

                    var result = await client.PostAsync(new Uri(LicenseEndpoint.Reload), content).ConfigureAwait(true);

                    if (result.IsSuccessStatusCode)
                    {
                        var resultString = await result.Content.ReadAsStringAsync().ConfigureAwait(true);

                        var license = Serialization.JsonSerializer.FromJsonString<License>(resultString);

                        SetFile(license, savePath);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Tells the server this process is releasing the license. Neither the file nor the record
        /// is changed.
        /// </summary>
        public static async Task<HttpResponseMessage> Unload(License localRequest)
        {
            localRequest.Code = currentLicense.Code;
            localRequest.SKU = currentLicense.SKU;
            localRequest.Online = Onlines.Online;
            localRequest.ProcessID = Process.GetCurrentProcess().Id;
            var data = Serialization.JsonSerializer.ToJsonString(localRequest);

            using (var content = new StringContent(data, Encoding.UTF8, "application/json"))
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);

                    // Here the continuation may resume on any thread, unlike the other calls.
                    var result = await client.PostAsync(new Uri(LicenseEndpoint.Unload), content).ConfigureAwait(false);

                    return result;
                }
            }
        }

        /// <summary>
        /// Only the process id is set here, so the caller must already have filled in Code, SKU and
        /// Online.
        /// </summary>
        public static async Task<HttpResponseMessage> RemoteUnload(License localRequest, int procId)
        {
            localRequest.ProcessID = procId;
            var data = Serialization.JsonSerializer.ToJsonString(localRequest);

            using (var content = new StringContent(data, Encoding.UTF8, "application/json"))
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);

                    var result = await client.PostAsync(new Uri(LicenseEndpoint.Unload), content).ConfigureAwait(false);

                    return result;
                }
            }
        }
        #endregion
    }
}
