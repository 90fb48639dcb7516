/*
 * Holds error-handling settings (ExHandler) and helpers that turn an exception and its chain of
 * inner exceptions into one text. All three ExMessage overloads feed BuildMessage; they differ
 * only in whether type names and the outer stack trace are added.
 */
using System;
using System.Text;

namespace ZallaFen
{
    public class ExHandler
    {
        /// <summary>
        /// ExMessage only tells eExLevel1 apart from the rest, so eExLevel2 and eExLevel3 give the
        /// same text.
        /// </summary>
        public enum enuMessageLevel { eExLevel1, eExLevel2, eExLevel3 }

        public string BaseName { get; set; }
        public string DialogTitle { get; set; }
        public enuMessageLevel ErrorMessagesLevel { get; set; }
    }

    public static class ExHandlerFunctions
    {
        // Log text: the message and those of all inner exceptions, with the stack trace if asked.
        public static string ExMessage(Exception ex, bool withStackTrace)
        {
            return BuildMessage(ex, false, withStackTrace);
        }

        // Text for the error box: eExLevel1 gives the messages, higher levels add type and stack.
        public static string ExMessage(Exception ex, ExHandler.enuMessageLevel level)
        {
            bool bDetails = level != ExHandler.enuMessageLevel.eExLevel1;
            return BuildMessage(ex, bDetails, bDetails);
        }

        public static string ExMessage(this Exception ex)
        {
            return BuildMessage(ex, false, false);
        }

        private static string BuildMessage(Exception ex, bool withType, bool withStackTrace)
        {
            StringBuilder sb = new StringBuilder();
            // Walks the chain of inner exceptions. For example, an outer "A" with an inner "B"
            // gives "A", then a new line, then "--> B".
            for (Exception exX = ex; exX != null; exX = exX.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine + "--> ");
                if (withType)
                    sb.Append(exX.GetType().FullName + ": ");
                sb.Append(exX.Message);
            }
            // Only the outermost exception's stack trace is appended, and nothing is appended for
            // an exception that was never thrown.
            if (withStackTrace && ex != null && ex.StackTrace != null)
                sb.Append(Environment.NewLine + ex.StackTrace);
            return sb.ToString();
        }
    }
}
