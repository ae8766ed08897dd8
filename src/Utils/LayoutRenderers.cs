/*
 * Two NLog layout renderers. One writes a single request or tenant value chosen by its Item
 * parameter, drawn from Helper, with optional case change and every failure swallowed so logging
 * continues. The other writes structured key-value details of a log event. These come from a
 * key-value parameter passed with the message or, failing that, from the exception's Data
 * dictionary, with a divider entry rendered as a dashed line.
 */
using Mimerex.AssetWebService.Utils;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.LayoutRenderers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Mimerex.AssetWebService.Utils
{
    /// <summary>
    /// Used as ${mimerex-context:Item}; an unknown Item writes nothing.
    /// </summary>
    [LayoutRenderer("mimerex-context")]
    public class MimerexContextLayoutRenderer : LayoutRenderer
    {
        [RequiredParameter]
        [DefaultParameter]
        public string Item { get; set; }

        /// <summary>
        /// LowerCase wins when both flags are set.
        /// </summary>
        public bool UpperCase { get; set; }
        public bool LowerCase { get; set; }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // Any exception, including a missing HttpContext or a failed DNS lookup, empties this
            // item's output instead of breaking the log call.
            try
            {
                var result = string.Empty;

                // Matching is case-sensitive, so databasename writes nothing.
                switch (Item)
                {
                    case "DatabaseName":
                        result = Helper.GetDatabaseName();
                        break;
                    case "Organization":
                        result = Helper.GetOrganization();
                        break;
                    case "Application":
                        result = Helper.GetApplicationName();
                        break;
                    case "CurrentPersonId":
                        result = Helper.GetCurrentPersonId();
                        break;
                    case "ComputerName":
                        result = Helper.GetUserComputerName();
                        break;
                    case "IPAddress":
                        result = Helper.GetUserIPAddress();
                        break;
                    case "ConnectionString":
                        result = Helper.GetConnectionString();
                        break;
                }

                // Helpers such as GetUserIPAddress can return null outside a request; this keeps
                // the case conversions below from failing.
                result ??= string.Empty;

                if (this.LowerCase)
                {
                    result = result.ToLower();
                }
                else if (this.UpperCase)
                {
                    result = result.ToUpper();
                }

                builder.Append(result);
            }
            catch
            { }
        }
    }

    [LayoutRenderer("PropertiesRender")]
    public class PropertiesLogFormater : LayoutRenderer
    {
        public const string DividerMark = "---";

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // Takes the first parameter that is a string-to-string pair sequence, such as a
            // Dictionary<string, string>; other parameters are ignored.
            var Params = logEvent.Parameters?.FirstOrDefault(param => param is System.Collections.Generic.IEnumerable<KeyValuePair<string, string>>) as IEnumerable<KeyValuePair<string, string>>;

            if (Params != null)
            {
                AppendKVPairs(Params, builder);
                return;
            }

            // use Data Dictionary
            if (logEvent.Exception?.Data != null)
            {
                // Used only when no such parameter exists; with neither source nothing is written.
                AppendDict(logEvent.Exception.Data, builder);
                return;
            }
        }

        void AppendKVPairs(IEnumerable<KeyValuePair<string, string>> Params, StringBuilder builder)
        {
            foreach (var item in Params)
            {
                // Each entry starts on a new line, so the output begins with a line break and the
                // pairs follow the message text on their own lines.
                builder.AppendLine();
                if (item.Key == DividerMark && item.Value == DividerMark)
                {
                    builder.Append("---------------------------");
                    continue;
                }

                builder.Append(item.Key);
                builder.Append(": ");
                builder.Append(item.Value);
            }
        }

        void AppendDict(IDictionary Params, StringBuilder builder)
        {
            foreach (System.Collections.DictionaryEntry item in Params)
            {
                // A non-string key makes this cast throw InvalidCastException; the value is cast
                // only when the key equals the divider. Unlike the pair path, each line ends with
                // a newline.
                if ((string)item.Key == DividerMark && (string)item.Value == DividerMark)
                {
                    builder.Append("---------------------------");
                    builder.Append(Environment.NewLine);
                    continue;
                }

                builder.Append(item.Key);
                builder.Append(": ");
                builder.Append(item.Value);
                builder.Append(Environment.NewLine);
            }
        }

    }
}
