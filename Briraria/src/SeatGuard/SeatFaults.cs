using Briraria.Host.Contracts;

namespace SeatGuard
{
    /// <summary>
    /// Thin pass-through to Briraria.Host.Contracts, so seat fault texts and the seat note are read and
    /// written in one place.
    /// </summary>
    internal static class SeatFaults
    {
        public static string ClipboardBreach
        {
            get
            {
                string fault = StudentFault.BreachClipboard;
                return fault;
            }
        }

        public static string SwitchBreach
        {
            get
            {
                string fault = StudentFault.BreachSwitch;
                return fault;
            }
        }

        /// <summary>
        /// The note is passed on unchanged, null included.
        /// </summary>
        public static void Note(string? note)
        {
            SeatNote.Note(note);
        }

        public static void ClearNote()
        {
            SeatNote.Clear();
        }

        public static string? CurrentNote
        {
            get
            {
                return SeatNote.Current;
            }
        }
    }
}
