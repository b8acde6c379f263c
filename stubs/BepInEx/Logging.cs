// Stand-in for BepInEx.Logging (ManualLogSource) and the interpolated-string log handlers of
// BepInEx.Core.Logging.Interpolation: each line goes to the console and to <BepInExRootPath>/LogOutput.log,
// which, as in BepInEx, starts empty for each run.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging
{
    /// <summary>
    /// Only Warning and Info exist here; the BepInEx enum also has Fatal, Error, Message and Debug
    /// among its flag values.
    /// </summary>
    public enum LogLevel { Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        static readonly object Gate = new();
        static string _opened;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogInfo(BepInExInfoLogInterpolatedStringHandler logHandler) => Log(LogLevel.Info, logHandler.ToString());
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogWarning(BepInExWarningLogInterpolatedStringHandler logHandler) => Log(LogLevel.Warning, logHandler.ToString());

        /// <summary>
        /// Private in this stub, whereas BepInEx's ManualLogSource offers Log(LogLevel, object) as
        /// a public method.
        /// </summary>
        void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath == null) return;
                string file = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (_opened != file)
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.WriteAllText(file, "");
                    _opened = file;
                }
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    [InterpolatedStringHandler]
    public class BepInExLogInterpolatedStringHandler
    {
        readonly StringBuilder _sb;

        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount) =>
            _sb = new StringBuilder(literalLength + formattedCount * 8);

        public void AppendLiteral(string s) => _sb.Append(s);

        public void AppendFormatted<T>(T t, int alignment = 0, string format = null) =>
            _sb.AppendFormat("{0," + alignment + (format == null ? "" : ":" + format) + "}", t);

        public override string ToString() => _sb.ToString();
    }

    [InterpolatedStringHandler]
    public class BepInExInfoLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength, formattedCount) { }
    }

    [InterpolatedStringHandler]
    public class BepInExWarningLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExWarningLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength, formattedCount) { }
    }
}
