/*
 * Defines the License entity, whose data-annotation attributes (key, required fields,
 * 256-character limits, Japanese display names and date formats) drive storage and form
 * validation. The constructor gives every date property an initial UTC value. CreateLocalRequest
 * builds an unsaved License that describes the running product and machine, for use as a local
 * license request.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Linq;
using Belsarel.VI.Core.Diagnosis;

namespace Belsarel.VI.Core.Licensing
{
    /// <summary>
    /// ライセンス
    /// </summary>
    [DisplayName("ライセンス")]
    public class License
    {
        /// <summary>
        /// Id
        /// </summary>
        [Key]
        public long Id { get; set; }

        /// <summary>
        /// ライセンスコード
        /// </summary>
        [DisplayName("ライセンスコード")]
        [Required]
        [DataType(DataType.Text)]
        public Guid Code { get; set; }

        /// <summary>
        /// SKU
        /// </summary>
        [DisplayName("SKU")]
        [Required]
        public Skus SKU { get; set; }

        /// <summary>
        /// タイプ
        /// </summary>
        [DisplayName("タイプ")]
        [Required]
        public Types Type { get; set; }

        /// <summary>
        /// ステータス
        /// </summary>
        [DisplayName("ステータス")]
        [Required]
        public Statuses Status { get; set; }

        /// <summary>
        /// 取引ID
        /// </summary>
        [DisplayName("取引ID")]
        [Required]
        [StringLength(256, ErrorMessage = "{0}は{1}文字以内で入力してください。")]
        public string DealID { get; set; }

        /// <summary>
        /// 開始日
        /// </summary>
        [DisplayName("開始日")]
        [Required]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime From { get; set; }

        /// <summary>
        /// 終了日
        /// </summary>
        [DisplayName("終了日")]
        [Required]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime To { get; set; }

        /// <summary>
        /// 識別
        /// </summary>
        [DisplayName("アイデンティティ")]
        [StringLength(256)]
        public string Identity { get; set; }

        /// <summary>
        /// トライアルトークン
        /// </summary>
        [DisplayName("トライアルトークン")]
        [DataType(DataType.Text)]
        public Guid? TrialToken { get; set; }

        /// <summary>
        /// トライアル申請日時
        /// </summary>
        [DisplayName("トライアル申請日時")]
        [DataType(DataType.DateTime)]
        public DateTime? TrialApplied { get; set; }

        /// <summary>
        /// 製品バージョン
        /// </summary>
        [DisplayName("製品バージョン")]
        [StringLength(256)]
        public string ProductVersion { get; set; }

        /// <summary>
        /// ハードウェア情報
        /// </summary>
        [DisplayName("ハードウェア情報")]
        [StringLength(256)]
        public string HW { get; set; }

        /// <summary>
        /// OS情報
        /// </summary>
        [DisplayName("OS情報")]
        [StringLength(256)]
        public string OS { get; set; }

        /// <summary>
        /// ユーザー名
        /// </summary>
        [DisplayName("ユーザー名")]
        [StringLength(256)]
        public string User { get; set; }

        /// <summary>
        /// マシン名
        /// </summary>
        [DisplayName("マシン名")]
        [StringLength(256)]
        public string Machine { get; set; }

        /// <summary>
        /// 姓
        /// </summary>
        [DisplayName("姓")]
        [StringLength(256)]
        public string FamilyName { get; set; }

        /// <summary>
        /// 名
        /// </summary>
        [DisplayName("名")]
        [StringLength(256)]
        public string GivenName { get; set; }

        /// <summary>
        /// Eメール
        /// </summary>
        [DisplayName("Eメール")]
        [StringLength(256)]
        public string Email { get; set; }

        /// <summary>
        /// 会社名・団体名
        /// </summary>
        [DisplayName("会社名・団体名")]
        [StringLength(256)]
        public string Company { get; set; }

        /// <summary>
        /// オンライン
        /// </summary>
        [DisplayName("オンライン")]
        public Onlines Online { get; set; }

        /// <summary>
        /// 最終起動日
        /// </summary>
        [DisplayName("最終起動日")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}")]
        public DateTime? LastLaunched { get; set; }

        /// <summary>
        /// 備考
        /// </summary>
        [DisplayName("備考")]
        [StringLength(256, ErrorMessage = "{0}は{1}文字以内で入力してください。")]
        public string Note { get; set; }

        /// <summary>
        /// プロセスID
        /// </summary>
        [DisplayName("プロセスID")]
        public int ProcessID { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public License()
        {
            // Every date starts at the earliest DateTime converted to UTC, so the required From
            // and To carry a placeholder until a real range is assigned.
            this.From = DateTime.MinValue.ToUniversalTime();
            this.To = DateTime.MinValue.ToUniversalTime();
            // The nullable TrialApplied and LastLaunched therefore start non-null, so a null check
            // cannot tell whether they were ever set.
            this.TrialApplied = DateTime.MinValue.ToUniversalTime();
            LastLaunched = DateTime.MinValue.ToUniversalTime();
        }

        /// <summary>
        /// ローカルライセンスリクエストを生成します
        /// </summary>
        public static License CreateLocalRequest()
        {
            var request = new License();

            // MainModule is the host executable of the current process, not this library, so the
            // SKU and version describe whichever application loaded it.
            var version = Process.GetCurrentProcess().MainModule.FileVersionInfo;
            // The lowered full path is searched, including its directories, and the Te check runs
            // first, so a path that contains both names gets the Te SKU.
            if (version.FileName.ToLower().Contains(Constants.TeFileName))
            {
                request.SKU = Skus.BelsarelTeWin;
            }
            else if (version.FileName.ToLower().Contains(Constants.RnFileName))
            {
                request.SKU = Skus.BelsarelRnWin;
            }
            else
            {
                // Any other host process yields Skus.Empty.
                request.SKU = Skus.Empty;
            }

            // This is the same device ID that LicenseInfo.Verify compares against a legacy
            // license's DeviceId.
            request.Identity = SystemInformation.GetDeviceId();
            request.ProductVersion = version.ProductVersion;

            var hw = SystemInformation.GetHardwareInformation();
            // A null or empty hardware string leaves HW null.
            if (!string.IsNullOrEmpty(hw))
            {
                // Cut to at most 256 characters to fit the StringLength(256) on HW; a
                // 300-character string keeps its first 256, and a shorter one is kept whole.
                request.HW = new string(hw.Take(256).ToArray());
            }

            // OS, user and machine come straight from the current process environment.
            request.OS = Environment.OSVersion.VersionString;
            request.User = Environment.UserName;
            request.Machine = Environment.MachineName;

            // Code, Type, Status, DealID and the contact fields keep their defaults, and From and
            // To keep the constructor's values; only the SKU and the machine-describing fields are
            // filled in.
            return request;
        }
    }
}
