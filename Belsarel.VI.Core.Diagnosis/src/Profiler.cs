/*
 * Collects timing and other numeric samples under string ids, then writes them to a CSV file.
 * GenerateID builds an id of the form name, info, separator, GUID. Start records the current time
 * for an id, and End turns it into elapsed milliseconds in _data. Optional writes a
 * caller-supplied value straight into _data. Start, End, GenerateID and Dump do nothing until
 * IsValid is set, and Optional does nothing until IsValidOptional is set. Both dictionaries are
 * guarded by the single _lock object.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System;
using System.Globalization;

namespace Belsarel.VI.Core.Diagnosis
{
    /// <summary>
    /// Static, so one shared set of samples exists per process until Reset clears it.
    /// </summary>
    public static class Profiler
    {
        //这玩意并不线程安全
        private static readonly Dictionary<string, DateTime> _startNodes = new Dictionary<string, DateTime>();
        /// <summary>
        /// Finished samples keyed by full id; values come from End as elapsed milliseconds or from
        /// Optional as given.
        /// </summary>
        private static readonly Dictionary<string, double> _data = new Dictionary<string, double>();

        /// <summary>
        /// GetName cuts at the last '_', and a default Guid string contains only hex digits and
        /// hyphens, so underscores in name or info survive the cut.
        /// </summary>
        public const char Separator = '_';

        /// <summary>
        /// Defaults to off, which makes every timing call a no-op until it is switched on.
        /// </summary>
        public static bool IsValid { get; set; } = false;

        /// <summary>
        /// Example: name "PREDICT" with no info or id gives "PREDICT_" plus a new GUID, because a
        /// null info concatenates as nothing; passing the same Guid twice gives the same id.
        /// </summary>
        public static string GenerateID(string name, string info = null, Guid? id = null)
        {
            if (!IsValid)
            {
                return String.Empty;
            }
            return name + info + Separator + (id ?? Guid.NewGuid()).ToString();
        }

        public static void Start(string id)
        {
            if (!IsValid)
            {
                return;
            }
            lock (_lock)
            {
                // Dictionary.Add throws if the same id is started again before End removes it.
                _startNodes.Add(id, DateTime.Now);
            }
        }

        public static void End(string id)
        {
            if (!IsValid)
            {
                return;
            }
            lock (_lock)
            {
                // An End for an id that was never started, or was cleared by Reset, is ignored.
                if (!_startNodes.TryGetValue(id, out var val))
                {
                    return;
                }
                _startNodes.Remove(id);
                // A second End for an id already recorded (a new Start after the first End) throws
                // here, because the key is still in _data until Reset.
                _data.Add(id, (DateTime.Now - val).TotalMilliseconds);
            }
        }

        private static bool _isValidOptional = false;

        public static bool IsValidOptional { get => _isValidOptional; set => _isValidOptional = value; }

        /// <summary>
        /// Gated by IsValidOptional rather than IsValid, and shares _data with timings, so its ids
        /// must not collide with timing ids.
        /// </summary>
        public static void Optional(string id, double val)
        {
            if (!IsValidOptional)
            {
                return;
            }
            lock (_lock)
            {
                _data.Add(id, val);
            }
        }

        public static Dictionary<string, double> GetProfileData()
        {
            lock (_lock)
            {
                // Returns a copy so callers can read it without holding the lock.
                return _data.ToDictionary(x => x.Key, x => x.Value);
            }
        }

        //输出持续时间。
        public static void Dump(string directory)
        {
            if (!IsValid)
            {
                return;
            }
            //不要让外面的线程等待：赋值之后外部的event可以立即清空对其的引用。
            Dictionary<string, double> values;
            lock (_lock)
            {
                if (!_data.Any())
                {
                    return;
                }
                // Only the copy is used from here on; file work happens outside the lock.
                values = _data.ToDictionary(x => x.Key, x => x.Value);
            }
            // The timestamp to milliseconds gives each dump its own file name.
            var filename = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.CurrentCulture) + ".csv";
            var path = Path.Combine(directory, filename);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Overwrites any file of the same name and writes a UTF-8 byte order mark.
            using var sw = new StreamWriter(path, false, new UTF8Encoding(true));
            //第一行为键值，第二行为时间
            // 
            //       a       b
            //  123   3.2    111
            var dict = new Dictionary<string, List<double>>();
            // Groups samples by name, e.g. "PREDICT_g1"=10 and "PREDICT_g2"=20 become "PREDICT" ->
            // [10, 20].
            foreach (var d in values)
            {
                var str = GetName(d.Key);
                if (dict.ContainsKey(str))
                {
                    dict[str].Add(d.Value);
                }
                else
                {
                    dict.Add(str, new List<double> { d.Value });
                }
            }

            // Each name's average becomes one column, with columns sorted by average descending;
            // the example above gives 15.
            var list = dict.Select(x => new Tuple<string, double>(x.Key, x.Value.Average())).ToList().OrderByDescending(x => x.Item2)
                .ToList();
            sw.Write("ID,TimeMs,");
            foreach (var item in list)
            {
                sw.Write(item.Item1 + ",");
            }
            sw.WriteLine();

            // Safe to call First, since an empty _data returned earlier; the first raw sample
            // shares its row with the averages.
            var first = values.First();
            sw.Write(GetName(first.Key) + "," + first.Value.ToString(CultureInfo.InvariantCulture) + ",");
            foreach (var item in list)
            {
                sw.Write(item.Item2.ToString(CultureInfo.InvariantCulture) + ",");
            }
            sw.WriteLine();
            // Every remaining raw sample gets its own two-column row.
            foreach (var item in values.Skip(1))
            {
                sw.WriteLine(GetName(item.Key) + "," + item.Value.ToString(CultureInfo.InvariantCulture));
            }
        }

        //GenerateID的id：最后一个分隔符之前是名称。
        private static string GetName(string id)
        {
            // Without a separator the whole id is the name; an id such as "GPU_USAGE[a]0" added
            // without a GUID suffix becomes "GPU".
            var index = id.LastIndexOf(Separator);
            return index < 0 ? id : id.Substring(0, index);
        }

        public static async Task DumpAsync(string directory)
        {
            // Runs the synchronous Dump on the thread pool.
            await Task.Run(() => Dump(directory));
        }

        /// <summary>
        /// Not gated by IsValid; also drops pending starts, so a later End for them is ignored.
        /// </summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _startNodes.Clear();
                _data.Clear();
            }
        }

        /// <summary>
        /// A static initializer, so it is set before any method runs even though it is declared
        /// last.
        /// </summary>
        private static readonly object _lock = new object();
    }
}
