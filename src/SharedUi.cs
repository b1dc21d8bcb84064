/*
 * Builds HTML pieces for an event page and parses values posted back from them. Instance builders
 * name each control from an optional prefix, a control kind, sUnique and UID, so several copies of
 * one control on a page post back under distinct names. Each builder appends to the StringBuilder
 * it is given, or to a new one when that is null, and returns it so calls can be chained. Static
 * helpers build a text-edit dialog form, write a TimeSpan as short text, and split a posted
 * time-span value back into a TimeSpan.
 */
using System;
using System.Linq;
using System.Text;

namespace AlbeRix {
    public class SharedUi : Hspi.PageBuilder {

        /// <summary>
        /// Together with UID this forms the end of every control name built here: prefix "",
        /// sUnique "X" and UID 5 give "CountValueX_ID5".
        /// </summary>
        protected string sUnique;
        protected long UID;

        /// <summary>
        /// The base gets "Events" as its page name, and the count and time-span controls below are
        /// built for that same page.
        /// </summary>
        protected SharedUi(string sUnique, long uid) : base("Events")
        {
            this.sUnique = sUnique;
            this.UID = uid;
        }

        /// <summary>
        /// Returns a form holding a dialog with an Ok button, a hidden 'data' field that carries
        /// hiddenData back on post, optional message markup, and a 'text' field.
        /// </summary>
        public static string BuildEditTextDialog(string pageName, string label, string message, 
            string text = "", string hiddenData = "",
            bool modal = true, bool multiLine = false, bool useBlockUI = false)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Scheduler.PageBuilderAndMenu.clsPageBuilder.FormStart("editnamedialog", "editname", "post", ""));
            sb.Append(Scheduler.clsJQuery.AddDialog("dyndialogedit", "", 0, true, pageName, "", label, "Ok", -1, -1, modal, false, useBlockUI));
            // hiddenData is HTML-encoded so that quotes or angle brackets in it stay inside the
            // value attribute.
            sb.Append("<input name='data' value='" + System.Net.WebUtility.HtmlEncode(hiddenData) + "' type='hidden'>");
            if (!string.IsNullOrEmpty(message))
            {
                // message goes in without encoding, so it may carry markup of its own.
                sb.Append(message);
            }
            // A single-line input by default; multiLine switches to an 8-row, 40-column textarea.
            if (!multiLine)
            {
                sb.Append("<br><input name='text' value='" + System.Net.WebUtility.HtmlEncode(text) + "'>");
            } else {
                sb.Append("<br><textarea name='text' rows='8' cols='40'>" + System.Net.WebUtility.HtmlEncode(text) + "</textarea>");
            }
            sb.Append(Scheduler.PageBuilderAndMenu.clsPageBuilder.FormEnd());

            return sb.ToString();
        }

        public System.Text.StringBuilder BuildCountEdit(StringBuilder html, string currentValue, bool percentageAllowed = false,
            string prefix="")
        {
            if(html == null)
            {
                html = new System.Text.StringBuilder();
            }

            // The box type is "percentage" when percentageAllowed is set and "number" otherwise.
            var countEdit = new Scheduler.clsJQuery.jqTextBox(prefix + "CountValue" + sUnique + "_ID" + this.UID, 
                percentageAllowed ? "percentage" : "number", currentValue, "Events", 6, true);
            countEdit.width = 10;
            html.Append(countEdit.Build());

            return html;
        }

        public System.Text.StringBuilder BuildDeviceSelector(StringBuilder html, System.Collections.Specialized.NameValueCollection devices, string selectedValue, string prefix="")
        {
            if (html == null)
            {
                html = new System.Text.StringBuilder();
            }

            string name = prefix + "DeviceSelect" + sUnique + "_ID" + this.UID;

            html.Append( FormDropDown(name, devices, -1, 400, true, true, true, "", true, "(Select a device)", selectedValue) );
            return html;
        }

        public System.Text.StringBuilder BuildFormLabel(StringBuilder html, string label, params object[] args)
        {
            if (html == null)
            {
                html = new System.Text.StringBuilder();
            }

            // The key comes from the hash of the unformatted label, so the same label template
            // with different args gives the same key.
            string key = label.GetHashCode().ToString() + sUnique + "_ID" + this.UID;

            // label is a format string, so any literal braces in it must be doubled even when no
            // args are given.
            html.Append(FormLabel(key, string.Format(label, args), true));
            return html;
        }

        public System.Text.StringBuilder BuildTimeSpanEdit(StringBuilder html, TimeSpan timeSpan, bool showDays = true, bool showSeconds = true,
            string prefix="")
        {
            if (html == null)
            {
                html = new System.Text.StringBuilder();
            }

            // The time-span picker takes its name from the prefix, sUnique and UID, and starts at
            // timeSpan.
            var timeEdit = new Scheduler.clsJQuery.jqTimeSpanPicker(prefix + "TimeSpanValue" + sUnique + "_ID" + this.UID, "", "Events", true);
            timeEdit.showDays = showDays;
            timeEdit.showSeconds = showSeconds;
            timeEdit.defaultTimeSpan = timeSpan;
            html.Append(timeEdit.Build());

            return html;
        }

        public static System.Text.StringBuilder AddTimeSpanDescription(StringBuilder html, TimeSpan timeSpan)
        {
            if (html == null)
            {
                html = new System.Text.StringBuilder();
            }

            // Once a larger unit has been written, the smaller ones are always written, even when
            // zero, so the output never skips a unit in the middle. 1 day 0 hours 5 seconds gives
            // "1d, 0h, 0m, 5s", and 5 seconds alone gives "5s". Text the caller appended earlier
            // does not count as a larger unit.
            var start = html.Length;
            if (timeSpan.Days > 0)
            {
                html.Append(timeSpan.Days);
                html.Append("d, ");
            }
            // Days, Hours and Minutes are components, not totals, so 90 minutes prints as "1h,
            // 30m, 0s".
            if (html.Length > start || (timeSpan.Hours > 0))
            {
                html.Append(timeSpan.Hours);
                html.Append("h, ");
            }
            if (html.Length > start || (timeSpan.Minutes > 0))
            {
                html.Append(timeSpan.Minutes);
                html.Append("m, ");
            }
            html.Append(timeSpan.Seconds);
            html.Append("s");

            return html;
        }

        /// <summary>
        /// Same parse, but modified is discarded and negative components are turned positive.
        /// </summary>
        public static bool ParseTimeSpanControl(string postValue, out TimeSpan timeSpan)
        {
            return ParseTimeSpanControlEx(postValue, out timeSpan, out bool _);
        }

        /// <summary>
        /// Expects days, hours, minutes and seconds separated by ':' or '.', such as "1.02:30:45"
        /// or "1:2:30:45"; returns false only when there are not four fields.
        /// </summary>
        public static bool ParseTimeSpanControlEx(string postValue, out TimeSpan timeSpan, out bool modified, 
            bool allowNegativeTimeSpan = false)
        {
            modified = false;
            char[] delimiters = { ':', '.' };
            // The limit of four keeps any further delimiters in the seconds text, so "0:0:1:2.5"
            // gets seconds "2.5", which does not parse and becomes 0.
            string[] parts = postValue.Split(delimiters, 4);
            if (parts.Length == 4)
            {
                int days = 0;
                int hours = 0;
                int minutes = 0;
                int seconds = 0;
                // A field that does not parse leaves its value 0 without failing the parse, so
                // "x:2:3:4" gives 0 days, 2h 3m 4s.
                int.TryParse(parts[0], out days);
                int.TryParse(parts[1], out hours);
                int.TryParse(parts[2], out minutes);
                int.TryParse(parts[3], out seconds);
                // Hours clamp to ±23 and minutes and seconds to ±59; days are not clamped. For
                // example, "0:30:75:10" gives 23h 59m 10s with modified true.
                int clampedHours = Math.Max(Math.Min(hours, 23), -23);
                int clampedMinutes = Math.Max(Math.Min(minutes, 59), -59);
                int clampedSeconds = Math.Max(Math.Min(seconds, 59), -59);
                
                if (hours != clampedHours || minutes != clampedMinutes || seconds != clampedSeconds)
                {
                    modified = true;
                }

                if (!allowNegativeTimeSpan)
                {
                    // Each component is made positive separately, so "0:-1:30:0" gives 1h 30m
                    // here, while the signed branch gives -1h + 30m = -30m.
                    timeSpan = new TimeSpan(Math.Abs(days), Math.Abs(clampedHours), Math.Abs(clampedMinutes), Math.Abs(clampedSeconds));
                }
                else
                {
                    timeSpan = new TimeSpan(days, clampedHours, clampedMinutes, clampedSeconds);
                }
                return true;
            }
            // With fewer than four fields the result is a zero TimeSpan and false, and modified
            // stays false.
            timeSpan = new TimeSpan();
            return false;
        }
    }

}
