/*
 * Static helpers shared by the plugin code. They pack two ints into one long id and unpack it,
 * copy and (optionally gzip-compressed) serialize objects with BinaryFormatter, and write
 * level-filtered messages to the HomeSeer log. Most logging overloads resolve an effective level
 * and pass to the private WriteLog, while exception logging also appends the message and stack
 * trace to a text file. Serialize and Deserialize report failures through WriteExceptionLog and
 * return null or default instead of throwing.
 */
using HomeSeerAPI;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace AlbeRix
{
    public class Utilities
    {
        public static long MakeUniqueId(IPlugInAPI.strTrigActInfo strTrigActInfo)
        {
            return MakeUniqueId(strTrigActInfo.evRef, strTrigActInfo.UID);
        }

        /// <summary>
        /// Puts left in the high 32 bits and right in the low 32 bits. Casting right to uint stops
        /// sign extension: left=3, right=-1 gives 0x00000003FFFFFFFF, whereas a long cast would set
        /// every high bit and overwrite left.
        /// </summary>
        public static long MakeUniqueId(int left, int right)
        {
            return (((long)left) << 32) | ((uint)right);
        }

        /// <summary>
        /// Reverses MakeUniqueId. The unchecked int casts restore negative halves, so
        /// 0x00000003FFFFFFFF yields left=3 and right=-1.
        /// </summary>
        public static void ElementsFromId(long id, out int left, out int right)
        {
            left = (int)((id >> 32) & 0xFFFFFFFF);
            right = (int)(id & 0xFFFFFFFF);
        }

        /// <summary>
        /// Copies obj by serializing it to memory and reading it back, so every object in the graph
        /// must be serializable. Unlike Serialize, exceptions here reach the caller.
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(ms, obj);
                ms.Position = 0;

                return (T)formatter.Deserialize(ms);
            }
        }

        /// <summary>
        /// Returns the serialized bytes, or null after logging if serialization fails. Bytes
        /// written with gzipResults=true must be read back with gzippedData=true.
        /// </summary>
        public static byte[] Serialize<T>(AlbeRixPluginBase plugin, T obj, bool gzipResults = false)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    if (gzipResults)
                    {
                        // The GZipStream must be disposed before ToArray so the last compressed
                        // block and trailer reach ms. MemoryStream.ToArray still works after the
                        // gzip stream closes it.
                        using (var gz = new GZipStream(ms, CompressionMode.Compress))
                        {
                            var formatter = new BinaryFormatter();
                            formatter.Serialize(gz, obj);
                        }

                        return ms.ToArray();
                    }
                    else
                    {
                        var formatter = new BinaryFormatter();
                        formatter.Serialize(ms, obj);

                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteExceptionLog(plugin, ex, "Exception serializing data");
            }

            return null;
        }

        /// <summary>
        /// Null data returns default(T) without logging. A failed read, such as a wrong gzippedData
        /// flag or a type mismatch in the cast, is logged and also returns default(T).
        /// </summary>
        public static T Deserialize<T>(AlbeRixPluginBase plugin, byte[] data, bool gzippedData = false)
        {
            if (data == null)
                return default(T);

            try
            {
                using (var ms = new MemoryStream(data))
                {
                    if (gzippedData)
                    {
                        using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                        {
                            var formatter = new BinaryFormatter();
                            return (T)formatter.Deserialize(gz);
                        }
                    }
                    else
                    {
                        var formatter = new BinaryFormatter();
                        return (T)formatter.Deserialize(ms);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteExceptionLog(plugin, ex, "Exception deserializing data");
            }

            return default(T);
        }

        public static string SafeString(string o)
        {
            return o ?? string.Empty;
        }

        /// <summary>
        /// Passes plugin.LogLevel, so the Inherit resolution in the full overload still applies.
        /// </summary>
        public static void WriteDebugLog(AlbeRixPluginBase plugin, string format, params object[] args)
        {
            WriteDebugLog(plugin, plugin.LogLevel, format, args);
        }

        /// <summary>
        /// Inherit resolves to the plugin's level, and to Info if the plugin also inherits. The
        /// message is written only when that level is at or below Debug in the enum's order. The
        /// other Write*Log overloads follow the same pattern with their own threshold.
        /// </summary>
        public static void WriteDebugLog(AlbeRixPluginBase plugin, AlbeRixPluginBase.LogLevels logLevel, string format, params object[] args)
        {
            if (logLevel == AlbeRixPluginBase.LogLevels.Inherit)
                logLevel = plugin.LogLevel == AlbeRixPluginBase.LogLevels.Inherit ? AlbeRixPluginBase.LogLevels.Info : plugin.LogLevel;

            if (logLevel > AlbeRixPluginBase.LogLevels.Debug)
                return;

            WriteLog(plugin, "Debug", format, args);
        }

        public static void WriteInfoLog(AlbeRixPluginBase plugin, string format, params object[] args)
        {
            WriteInfoLog(plugin, plugin.LogLevel, format, args);
        }

        public static void WriteInfoLog(AlbeRixPluginBase plugin, AlbeRixPluginBase.LogLevels logLevel, string format, params object[] args)
        {
            if (logLevel == AlbeRixPluginBase.LogLevels.Inherit)
                logLevel = plugin.LogLevel == AlbeRixPluginBase.LogLevels.Inherit ? AlbeRixPluginBase.LogLevels.Info : plugin.LogLevel;

            if (logLevel > AlbeRixPluginBase.LogLevels.Info)
                return;

            // A null state makes WriteLog use the plugin name alone as the log source, so info
            // lines carry no tag.
            WriteLog(plugin, null, format, args);
        }

        public static void WriteWarningLog(AlbeRixPluginBase plugin, string format, params object[] args)
        {
            WriteWarningLog(plugin, plugin.LogLevel, format, args);
        }

        public static void WriteWarningLog(AlbeRixPluginBase plugin, AlbeRixPluginBase.LogLevels logLevel, string format, params object[] args)
        {
            if (logLevel == AlbeRixPluginBase.LogLevels.Inherit)
                logLevel = plugin.LogLevel == AlbeRixPluginBase.LogLevels.Inherit ? AlbeRixPluginBase.LogLevels.Info : plugin.LogLevel;

            if (logLevel > AlbeRixPluginBase.LogLevels.Warning)
                return;

            WriteLog(plugin, "Warning", format, args);
        }

        public static void WriteErrorLog(AlbeRixPluginBase plugin, string format, params object[] args)
        {
            WriteErrorLog(plugin, plugin.LogLevel, format, args);
        }

        public static void WriteErrorLog(AlbeRixPluginBase plugin, AlbeRixPluginBase.LogLevels logLevel, string format, params object[] args)
        {
            if (logLevel == AlbeRixPluginBase.LogLevels.Inherit)
                logLevel = plugin.LogLevel == AlbeRixPluginBase.LogLevels.Inherit ? AlbeRixPluginBase.LogLevels.Info : plugin.LogLevel;

            if (logLevel > AlbeRixPluginBase.LogLevels.Error)
                return;

            WriteLog(plugin, "Error", format, args);
        }

        public static void WriteExceptionLog(AlbeRixPluginBase plugin, Exception ex, string format, params object[] args)
        {
            WriteExceptionLog(plugin, plugin.LogLevel, ex, format, args);
        }

        /// <summary>
        /// The message is filtered against the Exceptions threshold but tagged "Error". The
        /// exception details go to the file through WriteException.
        /// </summary>
        public static void WriteExceptionLog(AlbeRixPluginBase plugin, AlbeRixPluginBase.LogLevels logLevel, Exception ex, string format, params object[] args)
        {
            if (logLevel == AlbeRixPluginBase.LogLevels.Inherit)
                logLevel = plugin.LogLevel == AlbeRixPluginBase.LogLevels.Inherit ? AlbeRixPluginBase.LogLevels.Info : plugin.LogLevel;

            if (logLevel > AlbeRixPluginBase.LogLevels.Exceptions)
                return;

            WriteLog(plugin, "Error", format, args);
            WriteException(plugin, ex);
        }

        /// <summary>
        /// Skips output when HsApplication is null. Any non-empty state is appended to the source
        /// name after a space. The empty catch also swallows String.Format errors such as
        /// placeholders with no matching args.
        /// </summary>
        static private void WriteLog(AlbeRixPluginBase plugin, string state, string format, params object[] args)
        {
            try
            {
                if (plugin.HsApplication == null)
                    return;

                if (String.IsNullOrEmpty(state))
                    plugin.HsApplication.WriteLog(plugin.PluginName, String.Format(format, args));
                else
                    plugin.HsApplication.WriteLog(plugin.PluginName + " " + state, String.Format(format, args));
            }
            catch
            {
            }
        }


        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent calls append to the
        /// file one at a time.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void WriteException(AlbeRixPluginBase plugin, Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                // Only the top exception's local timestamp, message and stack trace are written;
                // inner exceptions are not included.
                sb.Append(DateTime.Now.ToString());
                sb.AppendLine();
                sb.Append(ex.Message);
                sb.AppendLine();
                sb.Append(ex.StackTrace);
                sb.AppendLine();

                // The relative path resolves against the process working directory, and spaces are
                // removed from plugin.Name to form the file name.
                File.AppendAllText(plugin.Name.Replace(" ", "") + "Exception.txt", sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the last run of digits in input, scanning from the end, and parses it into
        /// extractedNumber. A '+' or '-' just before the run is included. A null input throws at
        /// ToCharArray, and an empty one returns false.
        /// </summary>
        public static bool StringContainsNumber(string input, out int numericStart, out int numericEnd, out int extractedNumber, out bool onlyNumeric)
        {
            numericStart = 0;
            extractedNumber = 0;
            onlyNumeric = false;
            numericEnd = -1;
            var inputChars = input.ToCharArray();

            for (var i = inputChars.Length - 1; i >= 0; i--)
            {
                if (char.IsDigit(inputChars[i]))
                {
                    // Only the first digit seen from the right sets numericEnd; the earlier digits
                    // of the run just continue the loop.
                    if (numericEnd == -1)
                    {
                        numericEnd = i;
                        continue;
                    }
                }
                else if (inputChars[i] == '+' || inputChars[i] == '-')
                {
                    // A sign seen before any digit, such as a trailing "-", is ignored. Once
                    // digits are found, it marks the start of the number.
                    if (numericEnd != -1)
                    {
                        numericStart = i;
                        break;
                    }
                }
                else if (numericEnd != -1)
                {
                    // For "Zone12": '2' sets end=5, and 'e' at index 4 sets start=5, so "12" is
                    // parsed and onlyNumeric stays false.
                    numericStart = i + 1;
                    break;
                }
            }

            if (numericEnd != -1)
            {
                // If the loop ends without a break, start stays 0. For "-5", start=0 and end=1, so
                // onlyNumeric becomes true.
                if (numericStart == 0 && numericEnd == inputChars.Length - 1)
                    onlyNumeric = true;

                // An overflowing run such as "99999999999" fails TryParse and leaves
                // extractedNumber 0, yet the method still returns true.
                int.TryParse(input.Substring(numericStart, numericEnd + 1 - numericStart), out extractedNumber);

                return true;
            }

            return false;
        }
    }
}
