using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace AlbeRix
{
    /// <summary>
    /// Helpers for the plugin's web pages: posted data lookup, the block-UI script and dialogs.
    /// </summary>
    public static class Web_UI_Util
    {
        /// <summary>
        /// The click script that marks the page blocked (mb_isBlocked) and blocks it while the post runs.
        /// </summary>
        public static string JsFuncStr_BlockUi()
        {
            return "mb_isBlocked = true; $.blockUI({ message: '<h2>Please wait...</h2>' });";
        }

        /// <summary>
        /// Finds the first posted key that starts with partialKey. Returns false, with a null value,
        /// when no key does.
        /// </summary>
        public static bool GetWebDataByPartialKey(NameValueCollection data, string partialKey, out string value)
        {
            foreach (string key in data)
            {
                if (key != null && key.StartsWith(partialKey, StringComparison.InvariantCulture))
                {
                    value = data.Get(key);
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// A dialog built like SharedUi.BuildEditTextDialog, whose OK posts the hidden fields
        /// "action" and "reference".
        /// </summary>
        public static string ConfirmationDialog(string pageName, string title, string message, string reference, string action)
        {
            var sb = new StringBuilder();
            sb.Append(Scheduler.PageBuilderAndMenu.clsPageBuilder.FormStart("confirmdialog", "confirm", "post", ""));
            sb.Append(Scheduler.clsJQuery.AddDialog("dyndialogedit", "", 0, true, pageName, "", title, "Ok", -1, -1, true, false, false));
            sb.Append("<input name='action' value='" + WebUtility.HtmlEncode(action) + "' type='hidden'>");
            sb.Append("<input name='reference' value='" + WebUtility.HtmlEncode(reference) + "' type='hidden'>");
            sb.Append(message);
            sb.Append(Scheduler.PageBuilderAndMenu.clsPageBuilder.FormEnd());

            return sb.ToString();
        }
    }
}
